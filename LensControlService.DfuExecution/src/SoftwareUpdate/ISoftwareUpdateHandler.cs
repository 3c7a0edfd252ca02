namespace LensControlService.DfuExecution.SoftwareUpdate;

/// <summary> Downloads and installs a software component's version. </summary>
public interface ISoftwareUpdateHandler
{
    /// <summary> Throws when the version cannot be found, downloaded or installed. </summary>
    Task ExecuteSoftwareUpdateAsync(string componentId, string targetVersion, int downloadTimeoutMinutes, CancellationToken cancellationToken);
}
