namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// A Bluetooth device that asked to pair, as the pair filter driver reports it: its address
    /// (lower-case, colon-separated), its id and its Bluetooth type, each as text.
    /// </summary>
    public readonly record struct DetectedBluetoothDevice(string macAddress, string deviceId, string devBtType);
}
