namespace NPapgen.Evmetix.Common.Interfaces
{
	/// <summary>
	/// Any object with a x, y position.
	/// </summary>
    public interface IPositionable : ISizeable
    {

        /// <summary>
        /// The Y value representing the top of the elemement
        /// </summary>
        /// <returns>float</returns>
        float GetTop();

        /// <summary>
        /// The X value representing the left of the element
        /// </summary>
        /// <returns>float</returns>
        float GetLeft();
    }
}
