namespace LensControlService.Utilities;

/// <summary>
/// How a device is connected to the host: through the device library's USB, Bluetooth or network
/// links, or as a plain audio endpoint of the system.
/// </summary>
public enum DeviceConnection
{
    Usb,
    Bluetooth,
    Ip,
    Audio,
}
