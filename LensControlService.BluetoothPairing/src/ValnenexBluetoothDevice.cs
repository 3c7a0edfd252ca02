/*
 * Implements IBluetoothDevice by passing each call unchanged to the matching static method of the
 * Windows BluetoothDevice class, so classic device lookups go through an instance behind an
 * interface.
 */
using LensControlService.BluetoothPairing;
using Windows.Devices.Bluetooth;

namespace LensControlService.BluetoothPairing
{
    public class ValnenexBluetoothDevice : IBluetoothDevice
    {
        public async Task<BluetoothDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return await BluetoothDevice.FromBluetoothAddressAsync(bluetoothAddress);
        }

        public string GetDeviceSelectorFromBluetoothAddress(ulong bluetoothAddress)
        {
            return BluetoothDevice.GetDeviceSelectorFromBluetoothAddress(bluetoothAddress);
        }
    }
}
