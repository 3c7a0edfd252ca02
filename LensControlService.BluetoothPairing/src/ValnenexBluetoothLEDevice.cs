/*
 * Implements IBluetoothLEDevice by forwarding each method unchanged to the matching static method
 * of the Windows BluetoothLEDevice class, so Low Energy lookups by address or id go through an
 * interface instance.
 */
using LensControlService.BluetoothPairing;
using Windows.Devices.Bluetooth;

namespace LensControlService.BluetoothPairing
{
    public class ValnenexBluetoothLEDevice : IBluetoothLEDevice
    {
        public async Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
        }

        public string GetDeviceSelectorFromBluetoothAddress(ulong bluetoothAddress)
        {
            return BluetoothLEDevice.GetDeviceSelectorFromBluetoothAddress(bluetoothAddress);
        }

        /// <summary>
        /// Expects a device id string, for example one found by enumerating devices with a selector
        /// from GetDeviceSelectorFromBluetoothAddress.
        /// </summary>
        public async Task<BluetoothLEDevice> FromIdAsync(string id)
        {
            return await BluetoothLEDevice.FromIdAsync(id);
        }

    }
}
