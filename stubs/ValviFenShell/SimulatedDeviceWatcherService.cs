// Stand-in for the app's device watcher, whose WinRT implementation is not in the project and would not run
// here: while started it checks the simulated Bluetooth devices twice a second and reports the device removed
// once it was seen and is gone.
namespace ValviFen;

public sealed class SimulatedDeviceWatcherService(SimulatedBluetoothDevices devices) : IDeviceWatcherService, IDisposable
{
    private readonly object gate = new();
    private Timer? timer;
    private bool seen;

    public EventHandler DeviceRemovedHandler { get; set; }

    public void StartWatcher(string macAddress, string pairingType)
    {
        lock (gate)
        {
            timer?.Dispose();
            seen = false;
            timer = new Timer(_ => Check(macAddress), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(500));
        }
    }

    public void StopWatcher()
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
        }
    }

    public void Dispose() => StopWatcher();

    private void Check(string macAddress)
    {
        var present = devices.IsPresent(macAddress);
        lock (gate)
        {
            if (timer == null || present || !seen)
            {
                seen |= present;
                return;
            }

            timer.Dispose();
            timer = null;
        }

        DeviceRemovedHandler?.Invoke(this, EventArgs.Empty);
    }
}
