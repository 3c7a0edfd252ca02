/*
 * Thin adapter over the registry wrapper. Opening a sub key wraps the given root key and opens the
 * child writable, returning null if it is absent. Value reads and writes go straight to the
 * IRegistryKey.
 */
using LensControlService.Interfaces.Database;
using Microsoft.Win32;

namespace LensControlService.Utilities.Database;

public class WindowsRegistryTool : IWindowsRegistryTool
{
    public IRegistryKey? OpenSubKey(Microsoft.Win32.RegistryKey key, string keyName)
    {
        return new RegistryKey(key).OpenSubKey(keyName, true);
    }

    public object? GetValue(IRegistryKey key, string keyName)
    {
        return key.GetValue(keyName);
    }

    public void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind)
    {
        key.SetValue(valueName, value, valueKind);
    }
}
