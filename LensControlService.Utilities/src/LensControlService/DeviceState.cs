namespace LensControlService;

/// <summary>
/// The state of a device as the device library reports it, plus the states the service adds while
/// it prepares a device for a firmware update (PreparingToDfu, DfuStuck) and the update states
/// the firmware-update parts compare against.
/// </summary>
public enum DeviceState
{
    Unknown,
    NotActivated,
    Attached,
    Detached,
    Faulted,
    Dfu,
    DfuStuck,
    PreparingToDfu,
    DfuMode,
    FirmwareUpdating,
    BootMode,
    ApplicationUpdateMode,
    RestartPending,
    Updating,
}
