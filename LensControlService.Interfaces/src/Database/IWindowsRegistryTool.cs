/*
 * Declares registry get, open and set helpers; OpenSubKey takes a raw RegistryKey and returns the
 * IRegistryKey wrapper that the other two methods accept.
 */
using Microsoft.Win32;

namespace LensControlService.Interfaces.Database;

public interface IWindowsRegistryTool
{
    object GetValue(IRegistryKey key, string keyName);

    IRegistryKey OpenSubKey(RegistryKey key, string keyName);

    void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind);
}
