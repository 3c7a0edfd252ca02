/*
 * Wraps a Windows registry key behind a disposable interface; OpenSubKey and GetSubKey return
 * further wrappers of the same type.
 */
using System;
using Microsoft.Win32;

namespace LensControlService.Interfaces.Database;

public interface IRegistryKey : IDisposable
{
    RegistryKey SystemRegistryKey { get; }
    
    /// <summary>
    /// The subkey is requested as writable unless the caller passes false.
    /// </summary>
    IRegistryKey OpenSubKey(string name, bool writable = true);

    object GetValue(string keyName);

    void SetValue(string valueName, object value, RegistryValueKind valueKind);
    
    IRegistryKey GetSubKey(Func<IRegistryKey, bool> predicate);
}
