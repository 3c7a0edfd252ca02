namespace LensControlService.BluetoothDeviceWatcher
{
    /// <summary>
    /// A trace of the pair filter driver's events, written while it is started.
    /// </summary>
    public interface IEtlLogger
    {
        void Start();

        void Stop();
    }
}
