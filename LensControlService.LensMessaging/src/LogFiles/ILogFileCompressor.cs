namespace LensControlService.LensMessaging.LogFiles
{
    /// <summary>
    /// Zips the latest service, program-data and installer logs for upload.
    /// </summary>
    internal interface ILogFileCompressor
    {
        MemoryStream CompressLatestLogFiles();
    }
}
