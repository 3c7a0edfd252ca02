/*
 * Names shared across these files: setting names exposed on the bus, registry value names under
 * the plugin policy key, and the plugin's executable name.
 */
namespace LensControlService.MtrSettings;

public class MtrSettingsConstants
{
    /// <summary>
    /// The bus name of the enable flag differs from its registry value name, EnableHPCCPluginKey.
    /// </summary>
    public const string SettingCameraControl = "RoomControlPlugin";
    public const string SettingHPCCInstalledVersion = "HPCCInstalledVersion";
    public const string SettingMTRUserDisplayName = "MTRUserDisplayName";
    public const string EnableHPCCPluginKey = "EnableRoomControlPlugin";
    public const string HPCCInstallLocationKey = "InstallLocation";
    public const string HPCCExecutableName = "IXVEVO.ConsoleControl.Plugin.exe";
    public const string HPCCInstallKeyDisplayName = "IXVEVO Console Control";
}
