namespace ValviFen.Resources
{
    /// <summary>
    /// ResourcesManager interface
    /// </summary>
    public interface IResourcesManager
    {
        /// <summary>
        /// Device pid image file name pairs.
        /// </summary>
        public Dictionary<int, string> DevicePidImageFileNamePairs { get; }

        /// <summary>
        /// Get device image name
        /// </summary>
        /// <param name="pid">device pid</param>
        /// <returns>device image name</returns>
        public string GetDeviceImageName(int? pid);

        /// <summary>
        /// Get device image file path
        /// </summary>
        /// <param name="pid">device pid</param>
        /// <returns>file path</returns>
        public string GetDeviceImageFilePath(int? pid);

        /// <summary>
        /// Get device image file path
        /// </summary>
        /// <param name="pid">device pid</param>
        /// <returns>file path</returns>
        public string GetDeviceImageFilePath(string? pid);
    }
}
