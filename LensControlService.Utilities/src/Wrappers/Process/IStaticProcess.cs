/*
 * Static process lookups by name or ID. The name lookup returns either raw Process objects or
 * mockable IProcess wrappers.
 */
using System;

namespace LensControlService.Utilities.Wrappers.Process
{
    public interface IStaticProcess
    {
        [Obsolete("This method is obsolete, because it's not mockable in tests, please use GetMockableProcessesByName")]
        System.Diagnostics.Process[] GetProcessesByName(string name);

        /// <summary>
        /// Replacement for GetProcessesByName, returning wrappers so tests can supply fake
        /// processes.
        /// </summary>
        IProcess[] GetMockableProcessesByName(string name);
        IProcess GetProcessById(int processId);
    }
}
