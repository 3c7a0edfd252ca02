using System.Collections.Immutable;
using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.Utilities;

/// <summary>
/// The properties of a device, attached or historical, as the service publishes and stores them.
/// Vid and Pid are hex strings.
/// </summary>
public class DeviceData
{
    public string DeviceId { get; set; } = string.Empty;
    public string ParentDeviceId { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
    public string PrimaryConnectionBusDeviceId { get; set; } = string.Empty;
    public string UsbConnectionBusDeviceId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ManufacturerName { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string TattooSerialNumber { get; set; } = string.Empty;
    public string DisplaySerialNumber { get; set; } = string.Empty;
    public string BuildCode { get; set; } = string.Empty;
    public FirmwareComponentsVersions FirmwareComponents { get; set; } = new();
    public string FirmwareVersion { get; set; } = string.Empty;
    public bool Attached { get; set; }
    public bool DfuMode { get; set; }
    public string BladerunnerDfuProtocolType { get; set; } = string.Empty;
    public DateTime LastAttachedUtc { get; set; }
    public DeviceState State { get; set; }
    public MultiComponentState? MultiComponentState { get; set; }
    public string LensProductId { get; set; } = string.Empty;
    public DeviceDfuProtocol DfuProtocol { get; set; }
    public string Address { get; set; } = string.Empty;
    public string DeviceConnectionTypeToHostPc { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public string LensDeviceId { get; set; } = string.Empty;
    public DeviceType DeviceType { get; set; }
    public string ProductQuickStartUrl { get; set; } = string.Empty;
    public string ProductUserGuideUrl { get; set; } = string.Empty;
    public ProductImages ProductImages { get; set; } = new();
    public bool IsAbleToBePrimaryForCallControl { get; set; }
    public PeerDevices? PeerDevices { get; set; }
    public bool IsConnectedDirectlyViaUsb { get; set; }
    public string ColorCode { get; set; } = string.Empty;
    public EarbudSide? PrimaryEarbudSide { get; set; }
    public HardwareModel HardwareModel { get; set; } = new();
    public string BluetoothAddress { get; set; } = string.Empty;
    public ImmutableList<ConnectionDetails> ConnectionDetails { get; set; } = ImmutableList<ConnectionDetails>.Empty;
    public bool IsThirdPartyDevice { get; set; }
    public SupportData SupportData { get; set; } = new();
    public bool HasChargeCase { get; set; }
    public string RecoveryArchivePath { get; set; } = string.Empty;
    public bool WasActiveBeforeDetach { get; set; }
    public Device.EarCushionType? EarCushionType { get; set; }
    public bool IsLanguageChangeForbidden { get; set; }
    public DeviceEncryption DeviceEncryption { get; set; }
}

/// <summary>
/// The states of the two earbuds of a wireless audio device.
/// </summary>
public record MultiComponentState
{
    public DeviceState LeftEarbud { get; init; }
    public DeviceState RightEarbud { get; init; }
}

/// <summary>
/// How a device's firmware is updated.
/// </summary>
public enum DeviceDfuProtocol
{
    None,
    Bladerunner3,
    Bladerunner4,
    Bluetooth,
    DeviceBlueToolPecos,
    SteelDriveDfu,
}

/// <summary>
/// The steps of a firmware update that the device runs itself.
/// </summary>
public enum DeviceDFUState
{
    Unknown,
    Avail,
    Initiate,
    Installing,
    Complete,
    Completed,
}

/// <summary>
/// Whether the device's link to the host is encrypted.
/// </summary>
public enum DeviceEncryption
{
    Unknown,
    NotEncrypted,
    Encrypted,
}

public enum EarbudSide
{
    Left,
    Right,
}

/// <summary>
/// The other parts of a wireless audio device: the second earbud and the charge case.
/// </summary>
public record PeerDevices
{
    public PeerDeviceData? Earbud { get; init; }
    public PeerDeviceData? ChargeCase { get; init; }
    public EarbudSide? EarbudSide { get; init; }
}

public class PeerDeviceData
{
    public string GenesSerialNumber { get; set; } = string.Empty;
    public string TattooSerialNumber { get; set; } = string.Empty;
    public DeviceState? DeviceState { get; set; }
}

/// <summary>
/// The firmware versions of a device's components; SetId is the version of the whole set.
/// </summary>
public class FirmwareComponentsVersions
{
    public string Usb { get; set; } = string.Empty;
    public string Headset { get; set; } = string.Empty;
    public string Base { get; set; } = string.Empty;
    public string Bluetooth { get; set; } = string.Empty;
    public string Pic { get; set; } = string.Empty;
    public string Tuning { get; set; } = string.Empty;
    public string SetId { get; set; } = string.Empty;
}
