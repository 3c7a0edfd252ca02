/*
 * Maps device product ids to image paths under the web root, falling back to a placeholder image.
 * The constructor fills DevicePidImageFileNamePairs once from an embedded text resource.
 * GetDeviceImageName looks an id up there, and GetDeviceImageFilePath turns the chosen name into a
 * web-relative path after checking on disk that the file exists under the application's wwwroot
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities.Wrappers;
using IFileSystem = LensControlService.Interfaces.IFileSystem;

namespace ValviFen.Resources
{
    public class ResourcesManager : IResourcesManager
    {
        private readonly string placeholderImageFileName = "placeholder.png";
        private readonly string imagesFolderName = "images";
        private readonly string wwwrootFolderName = "wwwroot";
        private readonly string devicesFolderName = "Devices";
        /// <summary>
        /// Filled only by the constructor; for a duplicate id the first line read wins because
        /// entries are added with TryAdd.
        /// </summary>
        public Dictionary<int, string> DevicePidImageFileNamePairs { get; } = new Dictionary<int, string>();

        public ILogger<ResourcesManager> Logger { get; }
        public IFileSystem FileSystem { get; }

        public ResourcesManager(ILogger<ResourcesManager> logger, IFileSystem fileSystem)
        {
            this.Logger = logger;
            this.FileSystem = fileSystem;

            ReadPidImagePairs();
        }
        
        /// <summary>
        /// Each non-blank line must read "id,filename" with an integer first column; extra columns
        /// are ignored and lines that fail these checks are skipped. Example: "1234, abc.png" adds
        /// 1234 mapped to "abc.png" after trimming.
        /// </summary>
        private void ReadPidImagePairs()
        {
            try
            {
                string content = TextFilesResources.pidImagePairs;
                // All three newline forms are accepted so either line-ending convention parses;
                // "\r\n" is listed first so Split matches it whole instead of as two separate
                // breaks.
                string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);

                foreach (string line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        string[] columns = line.Split(",", System.StringSplitOptions.None);

                        if (columns.Length >= 2 && int.TryParse(columns[0], out int pid))
                        {
                            this.DevicePidImageFileNamePairs.TryAdd(pid, columns[1].Trim());
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                if (this.Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError($"Error reading pidImagePairs: {e}");
                }
            }
        }
                
        public string GetDeviceImageFilePath(int? pid)
        {
            if (this.Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace($"GetDeviceImageFilePath(int), received pid: {pid}");
            }

            string imageFileName = GetDeviceImageName(pid);
            return FormatResourceFilePath(imageFileName);
        }

        public string GetDeviceImageFilePath(string pid)
        {
            if (this.Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace($"GetDeviceImageFilePath(string), received pid: {pid}");
            }

            // A non-numeric or null string leaves parsedPid at 0, which is then looked up like any
            // id and yields the placeholder unless id 0 is listed.
            int.TryParse(pid, out int parsedPid);            
            string imageFileName = GetDeviceImageName(parsedPid);
            return FormatResourceFilePath(imageFileName);
        }

        public string GetDeviceImageName(int? pid)
        {
            if (this.Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace($"GetDeviceImageName(int), received pid: {pid}");
            }

            // A null id and an id missing from the map both give the placeholder name.
            if (pid != null)
            {
                string? fileNameFromPid = this.DevicePidImageFileNamePairs.GetValueOrDefault(pid.Value);
                string finalFileName = fileNameFromPid ?? this.placeholderImageFileName;
                if (this.Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace($"GetDeviceImageName(int), for pid: {pid} we got image {fileNameFromPid} and final image will be {finalFileName}");
                }
                
                return finalFileName;
            }

            if (this.Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace($"GetDeviceImageName(int), for pid: {pid}, pid has no value, so image will be placeholder");
            }

            return placeholderImageFileName;
        }

        /// <summary>
        /// Checks the file under BaseDirectory/wwwroot but returns the path relative to wwwroot,
        /// the form used as an image source. Example: "abc.png" is checked at
        /// &lt;base&gt;/wwwroot/images/Devices/abc.png and returned as images/Devices/abc.png, with
        /// separators following the platform.
        /// </summary>
        private string FormatResourceFilePath(string relativePath)
        {
            string imagePath = Path.Combine(this.imagesFolderName, this.devicesFolderName, relativePath);
            string baseDir = System.AppContext.BaseDirectory;
            string fullPath = Path.Combine(baseDir, this.wwwrootFolderName, imagePath);
                
            if (this.FileSystem.FileExists(fullPath))
            {
                if (this.Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace($"Image for {relativePath} exists in {fullPath}");
                }
                return imagePath;
            }
            else
            {
                if (this.Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError($"Image for {relativePath} doesn't exists in {fullPath}");
                }
                // The placeholder path is returned without its own existence check.
                return Path.Combine(this.imagesFolderName, this.devicesFolderName, this.placeholderImageFileName);    
            }
        }
    }
}
