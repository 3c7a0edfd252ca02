namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Listens to the pair filter driver and reports each device that asks to pair.
    /// </summary>
    public interface IFilterDriverNotificationListener : IDisposable
    {
        event Action<DetectedBluetoothDevice> DeviceInitiatedPairing;

        /// <summary>
        /// Listens until StopFilterDriverListener; the task ends then, or at once when the driver
        /// is not present.
        /// </summary>
        Task StartFilterDriverListener();

        void StopFilterDriverListener(CancellationToken cancellationToken);
    }
}
