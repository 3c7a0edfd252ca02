/*
 * Disposable result object whose properties are read by name as strings.
 */
using System;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher
{
    public interface IManagementObject: IDisposable
    {
        string GetPropertyValue(string propertyName);
    }
}
