using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Compression;

namespace LensControlService.LensMessaging.LogFiles
{
    internal class LogFileCompressor : ILogFileCompressor
    {

        /// <summary>
        /// Logger instance for logging informational, warning, and error messages.
        /// </summary>
        private readonly ILogger<LogFileCompressor> logger;

        /// <summary>
        /// File system utility class for performing file operations.
        /// </summary>
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// List of log directories to retrieve log files from.
        /// </summary>
        private readonly IEnumerable<string> logDirectories;

        /// <summary>
        /// Path to the service log directory.
        /// </summary>
        private readonly string serviceLogDirectory;

        /// <summary>
        /// Path to the installer log directory.
        /// </summary>
        private readonly string installerLogDirectory;

        /// <summary>
        /// Path to the nightly installer log directory
        /// </summary>
        private readonly string nightlyInstallerLogsDirectory;

        /// <summary>
        /// Path to the admin installer log directory
        /// </summary>
        private readonly string adminInstallerLogsPath;
        /// <summary>
        /// Gets the upgrade code for the LCS version.
        /// </summary>
        private readonly string upgradeCodeLCS;
        /// <summary>
        /// Gets the upgrade code for the Room version.
        /// </summary>
        private readonly string upgradeCodeRoom;
        /// <summary>
        /// Gets the upgrade code for the Combined version.
        /// </summary>
        private readonly string upgradeCodeCombined;

        public LogFileCompressor(ILogger<LogFileCompressor> logger, IOptions<ConstantsOptions> constantsOptions, IFileSystem fileSystem)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
            // A list so further general log folders can be added; each is searched together with
            // its direct subfolders.
            logDirectories = new List<string>
            {
                constantsOptions.Value.ProgramdataLogsPath,

            };
            serviceLogDirectory = constantsOptions.Value.ServiceLogsProgramDataPath;
            installerLogDirectory = constantsOptions.Value.InstallerLogsTempPath;
            nightlyInstallerLogsDirectory = constantsOptions.Value.NightlyInstallerLogsPath;
            adminInstallerLogsPath = constantsOptions.Value.AdminInstallerLogsPath;
            upgradeCodeLCS = constantsOptions.Value.UpgradeCodeLCS;
            upgradeCodeRoom = constantsOptions.Value.UpgradeCodeRoom;
            upgradeCodeCombined = constantsOptions.Value.UpgradeCodeCombined;
        }

        /// <summary>
        /// Compresses the latest log files into a memory stream by retrieving log files from the configured log directories.
        /// </summary>
        public MemoryStream CompressLatestLogFiles()
        {
            var memoryStream = new MemoryStream();
            var logFiles = GetAllLogFiles(logDirectories, serviceLogDirectory, installerLogDirectory, nightlyInstallerLogsDirectory, adminInstallerLogsPath, upgradeCodeLCS, upgradeCodeRoom, upgradeCodeCombined);
            // Entries are written only while the archive is open; the stream is not a complete zip
            // until this block ends.
            using (var zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                foreach (var logFile in logFiles)
                {
                    // A file can disappear between listing and zipping, so existence is checked
                    // again here.
                    if (fileSystem.FileExists(logFile))
                    {
                        // Empty files produce no entry.
                        if (!fileSystem.IsFileEmpty(logFile))
                        {
                            // Entries use the bare file name, so files with the same name from
                            // different folders become separate entries with the same name in the
                            // zip.
                            var fileName = Path.GetFileName(logFile);
                            AddFileToZip(zipArchive, logFile, fileName, serviceLogDirectory);
                        }
                        else
                        {
                            logger.LogDebug("Empty log file found for {LogDirectory}, skipped", logFile);
                        }
                    }
                    else
                    {
                        logger.LogWarning("Log path {LogDirectory} does not exist, skipped.", logFile);
                    }
                }
            }
            // The archive was opened with leaveOpen true, so disposing it above finishes the zip's
            // central directory without closing this stream; rewinding lets the caller read the
            // zip from its start.
            memoryStream.Position = 0;
            return memoryStream;
        }

        /// <summary>
        /// Retrieves all log files from the specified log directories and additional log files from the nightly installer logs
        /// </summary>
        /// <param name="logDirectories">The list of log directories to search.</param>
        /// <param name="serviceLogDirectory">Directory path to the latest control service log .</param>
        /// <param name="installerLogDirectory">Directory path to the latest lens installer log .</param>
        /// <param name="nightlyInstallerLogsDirectory">Directory path to the latest lens nightly account installer logs </param>
        /// <param name="adminInstallerLogsPath">Directory path to the latest lens nightly account admin installer logs </param>
        /// <param name="upgradeCodeLCS">Upgrade code for the LCS version.</param>
        /// <param name="upgradeCodeRoom">Upgrade code for the Room version.</param>
        /// <param name="upgradeCodeCombined">Upgrade code for the Combined version.</param>
        /// <returns> An <see cref="IEnumerable{T}"/> collection of matching log file names</returns>
        private IEnumerable<string> GetAllLogFiles(IEnumerable<string> logDirectories, string serviceLogDirectory, string installerLogDirectory, string nightlyInstallerLogsDirectory, string adminInstallerLogsPath, string upgradeCodeLCS, string upgradeCodeRoom, string upgradeCodeCombined)
        {
            var allLogFiles = new List<string>();
            allLogFiles.AddRange(GetOtherLogFiles(logDirectories));
            allLogFiles.AddRange(GetServiceRunLogFiles(serviceLogDirectory));
            // Installer logs are gathered on every platform except macOS.
            if (!OperatingSystem.IsMacOS())
            {
                // Each directory is searched once per upgrade code, so a log mentioning more than
                // one code is listed, and later zipped, once for each code it contains.
                allLogFiles.AddRange(GetInstallerLogs(installerLogDirectory, upgradeCodeLCS));
                allLogFiles.AddRange(GetInstallerLogs(installerLogDirectory, upgradeCodeRoom));
                allLogFiles.AddRange(GetInstallerLogs(installerLogDirectory, upgradeCodeCombined));
                allLogFiles.AddRange(GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeLCS));
                allLogFiles.AddRange(GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeRoom));
                allLogFiles.AddRange(GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeCombined));
                allLogFiles.AddRange(GetInstallerLogs(adminInstallerLogsPath, upgradeCodeLCS));
                allLogFiles.AddRange(GetInstallerLogs(adminInstallerLogsPath, upgradeCodeRoom));
                allLogFiles.AddRange(GetInstallerLogs(adminInstallerLogsPath, upgradeCodeCombined));
            }
            return allLogFiles;
        }

        /// <summary>
        /// Adds a file to the zip archive by copying the file to a temporary directory and then adding it to the archive with the specified file name.
        /// </summary>
        /// <param name="zip">The zip archive to add the file to.</param>
        /// <param name="sourceFilePath">The path of the source file to be added.</param>
        /// <param name="entryName">The name of the file in the zip archive.</param>
        /// <param name="servicelogDirectory">The directory where the files needs to be copied.</param>
        private void AddFileToZip(ZipArchive zip, string sourceFilePath, string entryName, string servicelogDirectory)
        {
            // Create a secure temporary directory
            var tempDirectory = Path.Combine(servicelogDirectory, Guid.NewGuid().ToString().Substring(0, 5));
            // The folder name takes the first five characters of a new GUID, so each added file
            // gets its own scratch folder under the service log folder.
            CreateSecureDirectory(tempDirectory);

            // Create a temporary file with a secure name.
            var tempFileName = Path.GetRandomFileName();
            var tempFilePath = Path.Combine(tempDirectory, tempFileName);

            try
            {
                // The file is copied aside first so a log still held open by a writer can be read
                // without touching the original; the copy overwrites any file of the same random
                // name.
                fileSystem.CopyFile(sourceFilePath, tempFilePath, true);
                zip.CreateEntryFromFile(tempFilePath, entryName);
            }
            catch (IOException ioException)
            {
                // Only IOException is caught, so one unreadable file is logged and skipped while
                // the rest of the archive is still built; other exceptions leave this method.
                logger.LogError(ioException, "Error while copying file");
            }
            finally
            {
                // Cleanup runs whether the copy succeeded or not, so no copies accumulate inside
                // the service log folder.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                if (Directory.Exists(tempDirectory))
                {
                    // The folder is removed only when it is empty, so a leftover entry keeps it in
                    // place rather than failing the delete.
                    if (!Directory.EnumerateFileSystemEntries(tempDirectory).Any())
                    {
                        Directory.Delete(tempDirectory);
                    }
                }
            }
        }

        /// <summary>
        /// Create the secure directory where the files are copied temparorily
        /// </summary>
        /// <param name="path">Path of the directory where the files copied temporarily</param>
        private static void CreateSecureDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Retrieves log files from the specified directories.
        /// </summary>
        /// <param name="directories">The directories in which log files are located.</param>
        /// <returns>A list of all the log files found</returns>
        private IEnumerable<string> GetOtherLogFiles(IEnumerable<string> directories)
        {
            var logFiles = new List<string>();

            foreach (var directory in directories)
            {
                if (fileSystem.DirectoryExists(directory))
                {
                    foreach (var file in GetAllFile(directory))
                    {
                        logFiles.Add(file.FullName);
                    }
                    // Only one level of subfolders is searched; deeper folders are not visited.
                    foreach (var subDirectory in fileSystem.GetDirectories(directory))
                    {
                        if (fileSystem.DirectoryExists(subDirectory))
                        {
                            foreach (var file in GetAllFile(subDirectory))
                            {
                                logFiles.Add(file.FullName);
                            }
                        }
                    }
                }
            }

            return logFiles;
        }

        /// <summary>
        /// Retrieves log files from the specified directory and orders them by last write time in descending order.
        /// </summary>
        /// <param name="directory">The directory in which to search for log files.</param>
        /// <returns>A collection of log files ordered by last write time in descending order.</returns>
        private IEnumerable<FileInfo> GetAllFile(string directory, string searchPattern = "*.*")
        {
            // Files are ordered newest first by last write time, which sets their order in the
            // archive.
            return fileSystem.GetFiles(directory, searchPattern).Select(path => new FileInfo(path)).OrderByDescending(file => file.LastWriteTime);
        }

        /// <summary>
        /// Retrieves the log files from the specified directory and returns the paths of the two most recently modified log files.
        /// </summary>
        /// <param name="directory">The directory to search for log files.</param>
        /// <returns>An enumerable collection of file paths.</returns>
        private IEnumerable<string> GetServiceRunLogFiles(string directory)
        {
            // Unlike GetInstallerLogs there is no existence check here, so GetFiles decides what
            // happens when this folder is missing.
            var fileList = fileSystem.GetFiles(directory, "*.log")
                                .Select(path => new FileInfo(path))
                                .OrderByDescending(file => file.LastWriteTime);

            // Only the two most recently written service logs are returned; an empty folder yields
            // nothing.
            return fileList.Take(2).Select(f => f.FullName);
        }

        /// <summary>
        /// Retrieves the file paths of installer logs in the specified directory that match the given search string.
        /// </summary>
        /// <param name="directory">The directory containing the installer logs.</param>
        /// <param name="searchString">The search string to match in the log files.</param>
        /// <returns>An enumerable collection of file paths of the matching installer logs.</returns>
        private IEnumerable<string> GetInstallerLogs(string directory, string searchString)
        {
            if (!Directory.Exists(directory))
            {
                return Enumerable.Empty<string>();
            }
            // The Where clause runs lazily, so files are read for matching only when the result is
            // enumerated in GetAllLogFiles.
            var fileList = fileSystem.GetFiles(directory, "*.log")
                                .Select(path => new FileInfo(path))
                                .OrderByDescending(file => file.LastWriteTime)
                                .Where(file => FileContainsString(file.FullName, searchString));

            return fileList.Select(f => f.FullName);
        }

        /// <summary>
        /// Checks if a file located at the specified file path contains a given search string.
        /// </summary>
        /// <param name="filePath">The path of the file to search in.</param>
        /// <param name="searchString">The string to search for in the file.</param>
        /// <returns>True if the file contains the search string, otherwise false.</returns>
        private bool FileContainsString(string filePath, string searchString)
        {
            try
            {
                // The whole file is read into memory and matched with an ordinal, case-sensitive
                // search.
                return fileSystem.ReadAllText(filePath).Contains(searchString);
            }
            catch (IOException ioException)
            {
                logger.LogError(ioException, "Error reading file {Filepath}", filePath);
                // A file that cannot be read counts as not matching, so it is left out rather than
                // stopping the search.
                return false;
            }
        }
    }
}
