/*
 * Decodes a fixed 9-byte pairing notification into three strings: a colon-separated lowercase MAC
 * address from bytes 0 to 5, a numeric device id from bytes 6 and 7, and a type code from byte 8.
 * Each method checks the length on its own and returns an empty string for null or any other
 * length.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public static class PayloadProcessor
    {
        private const int BluetoothPairingTypeIndex = 8;
        private const int MacAddressLength = 6;
        private const int DeviceIdOffset = MacAddressLength / 2;

        public const int HpPairNotificationBufferSize = 9;

        public static string MacAddressFromPayload(byte[] data)
        {
            if (data == null || data.Length != HpPairNotificationBufferSize)
            {
                return string.Empty;
            }
            // Reversing all 9 bytes and reading 6 from index 3 picks data[5] down to data[0]. So
            // data {01,02,03,04,05,06,..} yields "06-05-04-03-02-01", with uppercase hex joined by
            // dashes.
            string macAddressCandidateString = BitConverter.ToString(data.Reverse().ToArray(), DeviceIdOffset, MacAddressLength);
            try
            {
                PhysicalAddress.Parse(macAddressCandidateString);
            }
            catch (FormatException)
            {
                return string.Empty;
            }
            // Turns "06-05-04-03-02-01" into "06:05:04:03:02:01" and lowercases hex letters, so
            // "AB" becomes "ab".
            return macAddressCandidateString.Replace('-', ':').ToLower();
        }
        public static string DeviceIdFromPayload(byte[] data)
        {
            if (data == null || data.Length != HpPairNotificationBufferSize)
            {
                return string.Empty;
            }
            // Reads bytes 6 and 7 in the machine's byte order. On little-endian hardware
            // {0x34,0x12} gives 0x1234, returned as "4660".
            return BitConverter.ToUInt16(data, MacAddressLength).ToString();
        }
        public static string DeviceBluetoothTypeFromPayload(byte[] data)
        {
            if (data == null || data.Length != HpPairNotificationBufferSize)
            {
                return string.Empty;
            }
            // Byte 8 is returned as its decimal value, 0 to 255.
            int bluetoothDeviceType = data[BluetoothPairingTypeIndex];
            return bluetoothDeviceType.ToString();
        }
    }
}
