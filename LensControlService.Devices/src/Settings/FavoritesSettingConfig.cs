using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Favorites are kept by the control app, so writes are acknowledged locally and never sent to the
/// device.
/// </summary>
internal class FavoritesSettingConfig : SettingConfigBase
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public FavoritesSettingConfig(string settingName) : base(settingName) 
    { }

    /// <inheritdoc />
    public override Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // We need to return success as true since the favorites is managed by OPAL itself.
        return Task.FromResult<bool?>(true);
    }
}
