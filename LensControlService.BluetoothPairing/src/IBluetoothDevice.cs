/*
 * Declares classic Bluetooth device lookup and device selector creation from a numeric Bluetooth
 * address.
 */
using System.Numerics;
using Windows.Devices.Bluetooth;

namespace LensControlService.BluetoothPairing
{
    public interface IBluetoothDevice
    {
        Task<BluetoothDevice> FromBluetoothAddressAsync(ulong bluetoothAddress);

        string GetDeviceSelectorFromBluetoothAddress(ulong bluetoothAddress);
    }
}
