/*
 * Wraps a Windows registry key behind IRegistryKey. Each wrapper owns the handle it holds and
 * closes it on Dispose, and every sub key it opens comes back as a new wrapper that the caller
 * must dispose.
 */
using LensControlService.Interfaces.Database;
using Microsoft.Win32;

namespace LensControlService.Utilities.Database;

public class RegistryKey : IRegistryKey, IDisposable
{
    public RegistryKey(Microsoft.Win32.RegistryKey registryKey)
    {
        SystemRegistryKey = registryKey;
    }

    public Microsoft.Win32.RegistryKey SystemRegistryKey { get; private set; }

    /// <summary>
    /// A missing sub key yields null rather than a wrapper.
    /// </summary>
    public IRegistryKey? OpenSubKey(string name, bool writable = true)
    {
        var subKey = SystemRegistryKey.OpenSubKey(name, writable);
        if (subKey == null)
        {
            return null;
        }

        IRegistryKey registryKey = new RegistryKey(subKey);
        return registryKey;
    }

    public object? GetValue(string keyName)
    {
        return SystemRegistryKey.GetValue(keyName);
    }

    public void SetValue(string valueName, object value, RegistryValueKind valueKind)
    {
        SystemRegistryKey.SetValue(valueName, value, valueKind);
    }

    public IRegistryKey? GetSubKey(Func<IRegistryKey, bool> predicate)
    {
        foreach (var subKeyName in SystemRegistryKey.GetSubKeyNames())
        {
            // Each candidate is opened writable only for the predicate and closed by using. The
            // match is then opened again, so the returned wrapper holds a live handle.
            using var subKey = OpenSubKey(subKeyName, true);
            if (predicate(subKey!))
            {
                return OpenSubKey(subKeyName, true);
            }
        }

        return null;
    }

    public void Dispose()
    {
        SystemRegistryKey?.Dispose();
        GC.SuppressFinalize(this);
    }
}
