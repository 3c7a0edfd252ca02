/*
 * Caches setting metadata for each device, keyed by setting name, so name lookups and metadata
 * listings avoid reloading from the device. The first call that asks for metadata without values
 * loads the list from the provider while holding that device's semaphore, then indexes each
 * setting under its own name and, for compound settings, under each child name as well. Later
 * calls read the dictionary without locking. Requests that include values skip the cache entirely.
 * ClearCache drops and disposes one device's entry, and Dispose does the same for all of them.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using LensControlService.PolyDeviceApi;

namespace LensControlService.DeviceLibraries.JalreLix.Settings;

/// <summary>
/// Thread-safe cache for settings metadata with lazy initialization and change notification support.
/// </summary>
public sealed class SettingsMetadataCache : ISettingsMetadataCache, IDisposable
{
    /// <summary>
    /// Holds one entry per device id, created on first use by GetOrCreateDeviceCache.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceSettingsCache> deviceCache = new();
    private readonly ILogger logger;
    private bool disposed;

    public SettingsMetadataCache(ILogger<SettingsMetadataCache> logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc/>
    public async Task<List<Setting>> GetSettingsMetadataByDeviceIdAsync(string deviceId, bool includeValues, IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken)
    {
        // The entry is created even when includeValues later bypasses it.
        var deviceCache = this.GetOrCreateDeviceCache(deviceId);

        // If includeValues is true, always go to source for fresh data
        if (includeValues)
        {
            // This path neither reads nor fills the cache and takes no lock.
            return await loadSettings.LoadSettingsFromDeviceAsync(deviceId, includeValues, cancellationToken);
        }

        // If cache is initialized, return cached data
        if (deviceCache.IsInitialized)
        {
            // Compound children point at their parent object, so device_distance with children
            // distance and units gives three keys but one value; Distinct collapses these, and
            // dictionary order may differ from the provider's order.
            return deviceCache.SettingNameSettingPairs.Values.Distinct().ToList();
        }

        // The wait is outside the try block, so a cancelled wait throws without reaching the
        // finally block and never releases a slot it did not acquire.
        await deviceCache.InitializationLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check pattern - another thread might have initialized while we were waiting
            if (deviceCache.IsInitialized)
            {
                return deviceCache.SettingNameSettingPairs.Values.Distinct().ToList();
            }

            this.logger.LogDebug("Loading settings metadata for device {DeviceId}", deviceId);
            var settings = await loadSettings.LoadSettingsFromDeviceAsync(deviceId, false, cancellationToken);

            // Clear existing cache
            deviceCache.SettingNameSettingPairs.Clear();

            // Pre-populate the setting name registry for faster lookups
            foreach (var setting in settings)
            {
                // TryAdd keeps the first entry, so a later setting or child with a name that is
                // already present is not indexed under that name.
                deviceCache.SettingNameSettingPairs.TryAdd(setting.Name, setting);

                // Handle compound settings - index children by their actual names
                if (setting.Meta?.Type == "compound" && setting.Meta.Compound?.Length > 0)
                {
                    foreach (var child in setting.Meta.Compound)
                    {
                        if (!string.IsNullOrEmpty(child.Name))
                        {
                            // Map child name to the parent setting object
                            deviceCache.SettingNameSettingPairs.TryAdd(child.Name, setting);
                            this.logger.LogDebug("Added compound child mapping: {ChildName} → {ParentName}", child.Name, setting.Name);
                        }
                    }
                }
            }

            // This is set only after indexing completes, so a load that throws leaves the flag
            // false and the next call retries.
            deviceCache.IsInitialized = true;
            // Captures the provider so that ContainsSettingAsync can reload this device later.
            deviceCache.LoadSettingsFunction = (id, includeVals, ct) => loadSettings.LoadSettingsFromDeviceAsync(id, includeVals, ct);
            this.logger.LogInformation("Settings metadata cache initialized for device {DeviceId} with {Count} unique settings", deviceId, settings.Count);

            // Returns the provider's list in its original order, without deduplication, unlike the
            // cached paths above.
            return settings;
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to load and cache settings metadata for device {DeviceId}", deviceId);
            // Rethrowing keeps the original stack trace, and the finally block still releases the
            // lock.
            throw;
        }
        finally
        {
            deviceCache.InitializationLock.Release();
        }
    }

    /// <summary>
    /// Returns whether the name is a key in the index, which includes compound child names when
    /// GetSettingsMetadataByDeviceIdAsync built it.
    /// </summary>
    public async Task<bool> ContainsSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
    {
        var deviceCache = this.GetOrCreateDeviceCache(deviceId);

        if (deviceCache.IsInitialized)
        {
            return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
        }

        await deviceCache.InitializationLock.WaitAsync(cancellationToken);
        try
        {
            if (deviceCache.IsInitialized)
            {
                return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
            }

            // Only initialize if we have a load function available
            if (deviceCache.LoadSettingsFunction != null)
            {
                this.logger.LogDebug("Initializing settings metadata cache for device {DeviceId} during ContainsSettingAsync", deviceId);
                var settings = await deviceCache.LoadSettingsFunction(deviceId, false, cancellationToken);

                deviceCache.SettingNameSettingPairs.Clear();
                // This path indexes only top-level names and does not add compound children.
                foreach (var setting in settings) { deviceCache.SettingNameSettingPairs.TryAdd(setting.Name, setting); }
                deviceCache.IsInitialized = true;

                this.logger.LogInformation("Settings metadata cache initialized for device {DeviceId} during ContainsSettingAsync with {Count} settings", deviceId, deviceCache.SettingNameSettingPairs.Count);
            }
            else
            {
                this.logger.LogDebug("Cannot initialize settings metadata cache for device {DeviceId} - no load function available", deviceId);
                // With no loader stored, the method answers true without checking; the finally
                // block still releases the lock.
                return true; // Optimistic fallback since we can't verify
            }

            return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to check if setting {SettingName} exists for device {DeviceId}", settingName, deviceId);
            throw;
        }
        finally
        {
            deviceCache.InitializationLock.Release();
        }
    }

    /// <inheritdoc/>
    public void ClearCache(string deviceId)
    {
        // Disposing the removed entry frees its semaphore, and the next call for this device
        // creates a fresh, uninitialized entry through GetOrAdd.
        if (this.deviceCache.TryRemove(deviceId, out var cache))
        {
            cache.Dispose();
            this.logger.LogDebug("Cleared settings metadata cache for device {DeviceId}", deviceId);
        }
    }

    private DeviceSettingsCache GetOrCreateDeviceCache(string deviceId)
    {
        // Under a race the factory may run more than once, but only one instance is stored and
        // returned to all callers.
        return this.deviceCache.GetOrAdd(deviceId, _ => new DeviceSettingsCache());
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        foreach (var cache in this.deviceCache.Values)
        {
            cache.Dispose();
        }
        this.deviceCache.Clear();

        this.disposed = true;
    }

    /// <summary>
    /// Holds one device's name index, its initialization lock, its initialization flag and its
    /// stored loader.
    /// </summary>
    private class DeviceSettingsCache : IDisposable
    {
        public ConcurrentDictionary<string, Setting> SettingNameSettingPairs { get; } = new();
        /// <summary>
        /// A count of one makes this an async mutex, so only one loader runs per device.
        /// </summary>
        public SemaphoreSlim InitializationLock { get; } = new(1, 1);
        public bool IsInitialized { get; set; }
        /// <summary>
        /// Stays null until GetSettingsMetadataByDeviceIdAsync completes its first successful load
        /// for the device.
        /// </summary>
        public Func<string, bool, CancellationToken, Task<List<Setting>>>? LoadSettingsFunction { get; set; }
        private bool disposed;

        public void Dispose()
        {
            if (!this.disposed)
            {
                this.InitializationLock.Dispose();
                this.disposed = true;
            }
        }
    }
}
