namespace LensControlService.Utilities.Device;

// Cameras whose firmware is not taken from the cloud's release channel at one firmware version.
// The firmware target for them is not in this repository, so the providers hold such a camera at
// its firmware: they return the given, empty, info, and no update is offered for it.

public static class HP960Firmware821Provider
{
    public static bool IsHp960CameraWithFirmware821(DeviceData deviceData) =>
        CameraFirmware.Is(deviceData, "960", "8.2.1");

    public static SteppedFirmwareInfo GetFirmwareInfoForHp960CameraWithFirmware821(SteppedFirmwareInfo info) => info;
}

public static class HP420Firmware2011Provider
{
    public static bool IsHp420CameraWithFirmware2011(DeviceData deviceData) =>
        CameraFirmware.Is(deviceData, "420", "2.0.11");

    public static SteppedFirmwareInfo GetFirmwareInfoForHp420CameraWithFirmware2011(SteppedFirmwareInfo info) => info;
}

public static class HP620Firmware821Provider
{
    public static bool IsHp620CameraWithFirmware821(DeviceData deviceData) =>
        CameraFirmware.Is(deviceData, "620", "8.2.1");

    public static SteppedFirmwareInfo GetFirmwareInfoForHp620CameraWithFirmware821(SteppedFirmwareInfo info) => info;
}

internal static class CameraFirmware
{
    /// <summary> A camera whose product name carries the model number, at this firmware. </summary>
    public static bool Is(DeviceData deviceData, string model, string firmwareVersion) =>
        deviceData.DeviceType is DeviceType.Camera or DeviceType.COMPUTER_CAMERA &&
        deviceData.ProductName.Contains(model, StringComparison.OrdinalIgnoreCase) &&
        VersionsHelper.TrimPrecedingLetterVFromVersionString(deviceData.FirmwareVersion) == firmwareVersion;
}
