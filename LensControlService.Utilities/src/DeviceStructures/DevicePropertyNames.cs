/*
 * Text names of device properties: IP address, MAC address, and the main and Bluetooth MAC
 * addresses.
 */
namespace LensControlService.Utilities.DeviceStructures;

public static class DevicePropertyNames
{
    public static string Ipv4AddrPropName = "IP Address";
    public static string MacAddressPropName = "MAC Address";
    public static string MainMacAddressName = "Device Info Main MAC Address";
    public static string BluetoothMacAddressName = "Device Info Bluetooth MAC Address";
}
