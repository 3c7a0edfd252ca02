/*
 * Get returns disposable result objects, and the searcher itself is also disposable.
 */
using System;
using System.Collections.Generic;

namespace LensControlService.Interfaces;

public interface IManagementObjectSearcher : IDisposable
{
    IEnumerable<IManagementObject> Get();
}
