namespace LensControlService.Devices.Device;

/// <summary>
/// Reads a child setting and sets whether it is enabled or shown from its parent setting.
/// </summary>
internal static class SubSettingHelper
{
    /// <summary>
    /// The child is enabled while the parent's boolean value is true; a parent that is missing or
    /// not boolean leaves the child as read.
    /// </summary>
    public static async Task<Setting?> SetEnabledAndReturnSettingAsync(string parentSettingName, string childSettingName,
        Func<string, Task<Setting?>> getSettingFunc)
    {
        var childSetting = await getSettingFunc(childSettingName);
        if (childSetting?.Meta is null)
        {
            return childSetting;
        }

        var parentSetting = await getSettingFunc(parentSettingName);
        if (bool.TryParse(parentSetting?.Value?.ToString(), out var parentEnabled))
        {
            childSetting.Meta.Enabled = parentEnabled;
        }

        return childSetting;
    }

    /// <summary>
    /// The child is shown when isChildSettingVisibleFunc says so for the parent, which may be null.
    /// </summary>
    public static async Task<Setting?> SetVisibilityAndReturnSettingAsync(string parentSettingName, string childSettingName,
        Func<string, Task<Setting?>> getParentSettingFunc, Func<Setting?, bool> isChildSettingVisibleFunc)
    {
        var childSetting = await getParentSettingFunc(childSettingName);
        if (childSetting?.Meta is null)
        {
            return childSetting;
        }

        var parentSetting = await getParentSettingFunc(parentSettingName);
        childSetting.Meta.Visible = isChildSettingVisibleFunc(parentSetting);
        return childSetting;
    }
}
