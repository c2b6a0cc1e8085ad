namespace NPapgen.Evmetix.Common.Interfaces
{
    /// <summary>
    /// Common interface for all objects that have AppInfo.
    /// </summary>
    public interface IAppInfo
    {
        /// <summary>
        /// Returns the number of AppInfo fields for this object.
        /// </summary>
        /// <returns>int: the amount of AppInfo</returns>
        int GetAppInfoCount();
        
        /// <summary>
        /// Returns the name of the AppInfo field at the index
        /// </summary>
        /// <param name="index">int: the index of the appinfo field</param>
        /// <returns>string: the name of the field</returns>
        string GetAppInfoName(int index);

        /// <summary>
        /// Removes the AppInfo field
        /// </summary>
        /// <param name="name">string: the name of the appinfo field</param>
        void RemoveAppInfo(string name);

        /// <summary>
        /// Returns the AppInfo string
        /// </summary>
        /// <param name="name">string: the name of the appinfo field</param>
        /// <returns>string: the value of the appinfo field</returns>
        string GetAppInfo(string name);

        /// <summary>
        /// Sets the AppInfo for the element
        /// </summary>
        /// <param name="name">string: the name of the appinfo field</param>
        /// <param name="value">string: the value of the appinfo field</param>
        int SetAppInfo(string name, string value);
    }
}
