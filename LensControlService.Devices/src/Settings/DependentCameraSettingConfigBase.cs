/*
 * Base for camera settings whose reported name depends on whether another device setting can be
 * read. Subclasses assign DependentSettingName, RenamedSettingName and DefaultCameraSettingName
 * (and OriginalCameraSettingName for list rewriting) before GetAsync runs. For cameras, GetAsync
 * probes the dependent setting: a successful read gives the renamed name and an exception gives
 * the default name. The chosen name is cached per device id and setting name in a static
 * dictionary that all instances share. Non-camera devices get a setting with the unchanged name.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;
using System.Collections.Concurrent;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the DependentCameraSettingConfigBase class
/// </summary>
internal class DependentCameraSettingConfigBase : SettingConfigBase
{
    public readonly IDeviceOperations DeviceOperations;

    protected virtual string DependentSettingName { get; set; } = string.Empty;
    protected virtual string RenamedSettingName { get; set; } = string.Empty;
    protected virtual string DefaultCameraSettingName { get; set; } = string.Empty;
    protected virtual string OriginalCameraSettingName { get; set; } = string.Empty;
    /// <summary>
    /// Static, so every subclass and device uses one map. The key pairs device id with this
    /// config's SettingName, so two configs on one device, or one config on two devices, keep
    /// separate entries.
    /// </summary>
    public static ConcurrentDictionary<(string DeviceId, string SettingName), string> DeviceIdSettingNamesMapsCache { get; } = new ();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    /// <param name="deviceOperations">The device operations service</param>
    public DependentCameraSettingConfigBase(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        SettingName = settingName;
        DeviceOperations = deviceOperations;
    }

    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        if (device.DeviceType != DeviceType.Camera)
        {
            return new Setting { Name = SettingName };
        }

        // Only the three names this method uses are checked; OriginalCameraSettingName is needed
        // only for list rewriting.
        if (string.IsNullOrWhiteSpace(DependentSettingName) || string.IsNullOrWhiteSpace(RenamedSettingName) || string.IsNullOrWhiteSpace(DefaultCameraSettingName))
        {
            throw new ArgumentNullException("You have to provide settings name to proceed");
        }

        string outputSettingName;

        // A cached name is returned without probing the device again, so a change in the dependent
        // setting's readability is not picked up for that device.
        if (DeviceIdSettingNamesMapsCache.TryGetValue((deviceId, SettingName), out string? settingName))
        {
            outputSettingName = settingName;
        }
        else
        {
            outputSettingName = GetChangedSettingName(device);
            // Two calls that run at the same time can both probe; the indexer assignment lets the
            // last writer win and does not throw.
            DeviceIdSettingNamesMapsCache[(deviceId, SettingName)] = outputSettingName;
        }

        // The name is already computed, and Task.FromResult only wraps it.
        return await Task.FromResult(new Setting { Name = outputSettingName });
    }

    /// <summary>
    /// Logic to determine the new setting name based on the presence of a dependent setting
    /// </summary>
    /// <param name="device"></param>
    /// <returns>New setting name</returns>
    private string GetChangedSettingName(IAttachedDevice device)
    {
        // Repeats the camera check from GetAsync so that this helper gives the plain name for
        // other devices on its own.
        if (device.DeviceType != DeviceType.Camera)
        {
            return SettingName;
        }

        try
        {
            // Blocks on the read and discards the value; only whether it throws matters. A faulted
            // task's .Result throws AggregateException, which the catch below handles.
            _ = DeviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, DependentSettingName).Result;
        }
        catch (Exception)
        {
            return DefaultCameraSettingName;
        }

        // Example with FactoryResetSettingConfig: if "Simple Password Value" can be read, the name
        // is "Admin Restore Defaults"; if reading it throws, the name is "Restore Defaults".
        return RenamedSettingName;

    }
}
