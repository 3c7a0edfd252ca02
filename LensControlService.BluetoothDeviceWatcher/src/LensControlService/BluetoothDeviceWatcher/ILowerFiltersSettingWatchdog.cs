namespace LensControlService.BluetoothDeviceWatcher
{
    /// <summary>
    /// Registered with the watcher's services; no code in the service calls a member of it.
    /// </summary>
    public interface ILowerFiltersSettingWatchdog
    {
    }

    public class LowerFiltersSettingWatchdog : ILowerFiltersSettingWatchdog
    {
    }
}
