/*
 * Disposable query that returns management objects; each object is disposable too.
 */
using System;
using System.Collections.Generic;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher
{
    public interface IManagementObjectSearcher : IDisposable
    {
        IEnumerable<IManagementObject> Get();
    }
}
