using System.Collections.Immutable;
using LensControlService.PolyDeviceApi;

namespace LensControlService.MtrSettings;

/// <summary>
/// Reads and writes the MTR settings by their bus names.
/// </summary>
public interface ISettingsManager
{
    bool ProcessMtrSettingsRequest(string settingName, object value);

    Setting GetMtrSetting(string settingName);

    IImmutableList<Setting> GetMtrSettings();
}
