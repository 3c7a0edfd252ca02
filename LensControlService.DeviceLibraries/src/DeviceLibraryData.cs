using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// A device as one notification of the library describes it: one connection (BusDeviceId) of a
/// device. The Parent* fields are filled in from the parent's own notification.
/// </summary>
public class DeviceNotificationData
{
    public string BusDeviceId { get; init; } = string.Empty;
    public string ParentBusDeviceId { get; init; } = string.Empty;
    public DeviceConnection Connection { get; init; }
    public DeviceConnection Enumerator { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Vid { get; init; }
    public int Pid { get; init; }
    public int HeadsetPid { get; init; }
    public DeviceState State { get; init; }
    public MultiComponentState? MultiComponentState { get; init; }
    public DeviceDfuProtocol DfuProtocol { get; init; }
    public string Library { get; init; } = string.Empty;
    public string Interface { get; init; } = string.Empty;
    public string HandledBy { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public DeviceType DeviceType { get; init; }
    public bool IsAbleToBePrimaryForCallControl { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
    public bool HasChargeCase { get; init; }
    public DeviceEncryption DeviceEncryption { get; init; }
    public string RecoveryArchivePath { get; init; } = string.Empty;
    public int ParentVid { get; set; }
    public int ParentPid { get; set; }
    public string ParentSerialNumber { get; set; } = string.Empty;
    public DeviceConnection ParentConnection { get; set; }
}

/// <summary>
/// A request to change a setting of the device at Path. SkipVerification turns off the read-back
/// that some device types need.
/// </summary>
public record DeviceSettingRequestData
{
    public string Path { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public object? SettingValue { get; init; }
    public IEnumerable<BusListSettingsValueCompound>? SettingValueCompound { get; init; }
    public bool AutoMode { get; init; }
    public DeviceType DeviceType { get; init; }
    public bool SkipVerification { get; init; }
}

/// <summary> A setting of the device at Path changed. </summary>
public class SettingChangeEventData
{
    public string Path { get; init; } = string.Empty;
    public Setting Setting { get; init; } = new();
}

/// <summary>
/// The device properties the library reads from its generic settings.
/// </summary>
public enum DeviceProperty
{
    FirmwareVersion,
    FirmwareComponentsVersions,
    ProductId,
    VendorId,
    ProductName,
    ManufacturerName,
    SerialNumberGenes,
    SerialNumberTattoo,
    BuildCode,
    VersionNumber,
    BladeRunnerAddress,
    ParentId,
    DeviceState,
    DeviceType,

    // The devices part asks for these names; the library maps only the ones above, so these are
    // the same properties under the other names.
    SerialNumber = SerialNumberGenes,
    DeviceManufacturerName = ManufacturerName,
    VersionNumberShort = VersionNumber,
    BuildID = BuildCode,
    Custom2 = DeviceType,
}

/// <summary> The state of a firmware update that a device runs itself. </summary>
public class DeviceManagedDFUStatus
{
    public DeviceDFUState State { get; init; }
    public string? Version { get; init; }
    public bool Success { get; init; }

    public override string ToString() => $"{State} {Version} {(Success ? "succeeded" : string.Empty)}".TrimEnd();
}

/// <summary> Acoustic event reporting settings for a device, passed to the library as they are. </summary>
public class BusAERSEventSetting
{
    public string DeviceId { get; init; } = string.Empty;
    public object? Settings { get; init; }
}

/// <summary>
/// The kinds of call-control notification; the names are the library's.
/// </summary>
public enum BusCallControlCommands
{
    softphoneMetadataInfoNotificationName,
    twaEventsNotificationName,
    acousticEventsNotificationName,
    callStateMetadataNotificationName,
    linkQualityEventsNotificationName,
    conversationEventsNotificationName,
    softphoneStateNotificationName,
}

/// <summary> The device does not support the setting. </summary>
public class SettingNotSupportedException : Exception
{
    public SettingNotSupportedException(string message)
        : base(message)
    {
    }
}
