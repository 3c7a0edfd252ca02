/*
 * Declares pairing with a device given its MAC address string and a pairing type.
 */
using System.Numerics;
using Windows.Devices.Enumeration;

namespace LensControlService.BluetoothPairing
{
    public interface IBluetoothPair
    {
        Task<DevicePairingResultStatus> PairAsync(string macAddress, string pairingType);
    }
}
