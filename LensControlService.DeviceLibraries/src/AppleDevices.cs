namespace LensControlService.DeviceLibraries.JalreLix;

/// <summary>
/// Phones and tablets the device library reports over Bluetooth or USB; the service ignores them.
/// </summary>
internal static class AppleDevices
{
    private const int AppleVendorId = 0x05AC;

    public static bool IsAppleDevice(int vid) => vid == AppleVendorId;
}
