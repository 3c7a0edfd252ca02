namespace LensControlService.Utilities;

/// <summary>
/// Firmware-update availability statuses and the warnings that block or qualify an update; sent
/// to clients in the DFU status messages. DFUWarningUtilities lists the blocking ones.
/// </summary>
public enum DFUWarning
{
    UpdateAvailable,
    LatestVersion,
    FirmwareUnknown,
    DeviceNotSupported,
    DFUAvailable,
    DFURequired,
    DFUPostponed,
    CanPostpone,
    Postponed,
    ServerPostponesExhausted,
    ModifiedByServer,
    OverridingCloudDFUSchedule,
    BatteryLowError,
    CallInProgressError,
    DeviceIncorrectState,
    DeviceNotSupportedByAnyExecutor,
    DeviceOffline,
    OperationCancelled,
    SingleEarbudError,
    MultipleDevicesError,
    DeviceShouldBeConnectedOnlyViaUSBCable,
}
