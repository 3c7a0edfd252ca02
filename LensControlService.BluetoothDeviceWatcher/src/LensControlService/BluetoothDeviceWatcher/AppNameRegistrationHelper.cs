/*
 * Builds a device's registration name by joining a fixed prefix, the MAC address and the device id
 * with underscores.
 */
namespace LensControlService.BluetoothDeviceWatcher;

public static class AppNameRegistrationHelper
{
    private const string HpPairRegistrationAppPrefix = "ValviFen";
    public static string PrepareHpPairName(string macAddress, string deviceId)
    {
        return HpPairRegistrationAppPrefix + "_" + macAddress + "_" + deviceId;
    }
}
