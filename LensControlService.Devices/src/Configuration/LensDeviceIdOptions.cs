namespace LensControlService.Devices.Configuration;

/// <summary>
/// How often, and after how long a first wait, the MAC address of a device is read again when it
/// has none yet; each wait doubles the previous one.
/// </summary>
public class LensDeviceIdOptions
{
    public const string OptionsSection = "LensDeviceId";

    public int LensDeviceIdRetryMax { get; set; } = 4;

    public int LensDeviceIdRetryInitialDelayMs { get; set; } = 500;
}
