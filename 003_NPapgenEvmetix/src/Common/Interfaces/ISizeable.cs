namespace NPapgen.Evmetix.Common.Interfaces
{
	/// <summary>
	/// Any object that has a size - height and width.
	/// </summary>
    public interface ISizeable
    {
        /// <summary>
        /// Height
        /// </summary>
        /// <returns>float: the height</returns>
        float GetHeight();

        /// <summary>
        /// Width
        /// </summary>
        /// <returns>float: the width</returns>
        float GetWidth();
    }
}
