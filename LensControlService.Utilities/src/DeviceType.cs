namespace LensControlService.Utilities;

/// <summary>
/// The kind of device, as the device library names it.
/// </summary>
public enum DeviceType
{
    Unknown,
    HEADSET,
    AUDIO_WIRELESS,
    CHARGE_CASE,
    SPEAKER,
    COMPUTER_CAMERA,
    ComputerCameraReceiver,
    Camera,
    Display,
    Monitor,
    DeskPhone,
    RALLY_BAR,
    ValnenexAi,
    CarbonTalon,
    BtTowerUsbProBase,
}
