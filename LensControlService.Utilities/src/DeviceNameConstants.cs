namespace LensControlService.Utilities;

/// <summary>
/// Fragments of device names that change how a device is handled; lower case, since they are
/// compared against lower-cased names.
/// </summary>
public static class DeviceNameConstants
{
    /// <summary> A device that pairs over Bluetooth Classic only. </summary>
    public const string Vfocus2 = "vfocus2";
}
