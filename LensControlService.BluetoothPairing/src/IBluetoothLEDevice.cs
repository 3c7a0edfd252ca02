/*
 * Declares Bluetooth Low Energy device lookup by device id string or by numeric Bluetooth address,
 * plus selector creation.
 */
using System.Numerics;
using Windows.Devices.Bluetooth;

namespace LensControlService.BluetoothPairing
{
    public interface IBluetoothLEDevice
    {
        Task<BluetoothLEDevice> FromIdAsync(string id);

        Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress);

        string GetDeviceSelectorFromBluetoothAddress(ulong bluetoothAddress);
    }
}
