using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DisplayManagerCore
{
    /// <summary>
    /// Picks up changes made on a device's own menu (OSD): the registered devices are polled every
    /// few seconds, and at once through SyncNow, and each changed feature is handed back to its device.
    /// </summary>
    public static class OSDSyncManager
    {
        private const int SyncIntervalMs = 2000;

        /// <summary>
        /// Keyed by GetDeviceId (the device path for cameras).
        /// </summary>
        private static readonly Dictionary<string, IFeatureSyncDevice> _devices = new();
        private static readonly Timer _timer = new(_ => SyncAll(), null, Timeout.Infinite, Timeout.Infinite);

        public static void AddDevice(IFeatureSyncDevice device)
        {
            lock (_devices)
            {
                _devices[device.GetDeviceId()] = device;
                _timer.Change(SyncIntervalMs, SyncIntervalMs);
            }
        }

        public static void RemoveDevice(string deviceId)
        {
            lock (_devices)
            {
                if (deviceId != null)
                {
                    _devices.Remove(deviceId);
                }
                if (_devices.Count == 0)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        public static void SyncNow(string deviceId)
        {
            IFeatureSyncDevice device;
            lock (_devices)
            {
                if (deviceId == null || !_devices.TryGetValue(deviceId, out device))
                {
                    return;
                }
            }
            Sync(device);
        }

        private static void SyncAll()
        {
            List<IFeatureSyncDevice> devices;
            lock (_devices)
            {
                devices = _devices.Values.ToList();
            }
            devices.ForEach(Sync);
        }

        private static void Sync(IFeatureSyncDevice device)
        {
            // One poll at a time per device, so the timer and SyncNow do not report the same change twice.
            lock (device)
            {
                try
                {
                    foreach (var feature in device.GetFeatures())
                    {
                        if (device.CheckFeatureValueForUpdate(feature, out object val))
                        {
                            device.FeatureValueChanged(feature, val);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in OSD sync of {device.GetDeviceId()}: {ex.Message}");
                }
            }
        }
    }
}
