using LensControlService.Executors;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

// The contracts of the DFU execution part, as its classes implement them.

/// <summary>
/// Firmware and software releases of a product from the cloud. Never throws: empty results mean
/// nothing was found.
/// </summary>
public interface IFirmwareVersionGetter
{
    Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(string lensProductId, string currentFirmwareVersion);

    Task<(List<FirmwareInfo> firmwareList, string currentFirmwareVersion)> GetAvailableFirmwareVersions(string lensProductId);

    Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion, string targetVersion, bool isDirectVersionLookup = false);
}

/// <summary>
/// What holds back silent updates: a call, a device DFU or a Lens Desktop update. One instance is
/// shared by the DFU execution and the Lens Desktop update services.
/// </summary>
public interface ISilentUpdateBlockingState
{
    /// <summary> Raised when silent updates become unblocked. </summary>
    event Action? BlockingStateChanged;

    bool IsBlocked { get; }
    bool IsInCall { get; }
    bool IsDeviceDfuInProgress { get; }
    bool IsLensDesktopUpdateInProgress { get; }

    void SetInCallStatus(bool inCallStatus);
    void SetDeviceDfuInProgress(bool inProgress);
    void SetLensDesktopUpdateInProgress(bool inProgress);
}

/// <summary> Silent-policy firmware updates of devices, as the service hands them to its tests. </summary>
public interface ISilentUpdateManager
{
}

/// <summary> Updates the installed Lens software components to their newest versions. </summary>
public interface ISoftwareComponentUpdater
{
    Task TryUpdateAllSoftwareComponentsAsync(CancellationToken cancellationToken);
}

/// <summary> The DFU executors bundled with the service, and the local firmware folder. </summary>
public interface ILocalDfuRepository
{
    /// <summary> The bundled executor's path, or null when it is not bundled. </summary>
    string? CheckGetBundledExecutor(ExecutorData executorId);

    string LocalDfuRepoRootPath { get; }
}
