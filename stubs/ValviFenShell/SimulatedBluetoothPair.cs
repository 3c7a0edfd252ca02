// Stand-in for the WinRT pairing of LensControlService.BluetoothPairing (BluetoothPair), because WinRT Bluetooth
// does not run here: a device pairs when it is among the simulated Bluetooth devices, after
// BluetoothStandIn:PairingMilliseconds; otherwise, as when the system finds no device for the address, the pairing
// fails.
using LensControlService.BluetoothPairing;
using Windows.Devices.Enumeration;

namespace ValviFen;

public sealed class SimulatedBluetoothPair(SimulatedBluetoothDevices devices, IConfiguration configuration) : IBluetoothPair
{
    public async Task<DevicePairingResultStatus> PairAsync(string macAddress, string pairingType)
    {
        await Task.Delay(configuration.GetValue("BluetoothStandIn:PairingMilliseconds", 1500));
        return devices.IsPresent(macAddress) ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.Failed;
    }
}
