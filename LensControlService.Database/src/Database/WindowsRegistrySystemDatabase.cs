using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using Microsoft.Win32;

namespace LensControlService.Database;

/// <summary>
/// The system database on Windows: the installers' values under the product's key of the local
/// machine's registry, read through the registry tool.
/// </summary>
public class WindowsRegistrySystemDatabase : ISystemDatabase
{
    private const string ProductKey = @"SOFTWARE\Valnenex\Lens";
    private const string ComponentsKey = @"SOFTWARE\Valnenex\Lens\Components";
    private const string MtrLogPathValue = "MtrLogPath";

    private readonly IWindowsRegistryTool registryTool;

    public WindowsRegistrySystemDatabase(IWindowsRegistryTool registryTool)
    {
        this.registryTool = registryTool;
    }

    /// <summary>
    /// Each value of the components key is a component id with its installed version.
    /// </summary>
    public Dictionary<string, string> GetInstalledLensComponents()
    {
        using var key = registryTool.OpenSubKey(Registry.LocalMachine, ComponentsKey);
        return key?.SystemRegistryKey.GetValueNames()
                   .ToDictionary(name => name, name => registryTool.GetValue(key, name)?.ToString() ?? string.Empty)
               ?? new Dictionary<string, string>();
    }

    public string GetProductVersion() => ReadString("ProductVersion");

    public bool IsLensDesktopInstalledInNoDataMode() => ReadFlag("NoDataMode");

    public bool IsLensDesktopInstalledInNoUserInfoMode() => ReadFlag("NoUserInfoMode");

    /// <summary>
    /// Tells the Teams Rooms log collection where the service writes its logs.
    /// </summary>
    public void SetMtrLogPath(string path)
    {
        using var key = registryTool.OpenSubKey(Registry.LocalMachine, ProductKey);
        if (key is not null && !string.IsNullOrEmpty(path))
        {
            registryTool.SetValue(key, MtrLogPathValue, path, RegistryValueKind.String);
        }
    }

    public void RemoveMtrLogPath(string path)
    {
        using var key = registryTool.OpenSubKey(Registry.LocalMachine, ProductKey);
        if (key is not null && string.Equals(registryTool.GetValue(key, MtrLogPathValue)?.ToString(), path, StringComparison.OrdinalIgnoreCase))
        {
            key.SystemRegistryKey.DeleteValue(MtrLogPathValue, false);
        }
    }

    public string GetDeviceId() => ReadString("DeviceId");

    public string GetMachineGuid()
    {
        using var key = registryTool.OpenSubKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Cryptography");
        return key is null ? string.Empty : registryTool.GetValue(key, "MachineGuid")?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The room app the room installer was set up for; Unknown when none is written.
    /// </summary>
    public Context GetRoomContext() => Enum.TryParse<Context>(ReadString("RoomContext"), out var context) ? context : Context.Unknown;

    public bool IsLensDesktopInstalledLoginless() => ReadFlag("Loginless");

    public string GetRoomLoginlessToken() => ReadString("RoomLoginlessToken");

    private string ReadString(string valueName)
    {
        using var key = registryTool.OpenSubKey(Registry.LocalMachine, ProductKey);
        return key is null ? string.Empty : registryTool.GetValue(key, valueName)?.ToString() ?? string.Empty;
    }

    private bool ReadFlag(string valueName) => bool.TryParse(ReadString(valueName), out var flag) && flag;
}
