/*
 * Declares process lookups by name or by id; the name lookup comes in two forms, one returning a
 * raw Process array and one returning an IProcess array.
 */
using System;
using System.Diagnostics;

namespace LensControlService.Interfaces;

public interface IStaticProcess
{
    [Obsolete("This method is obsolete, because it's not mockable in tests, please use GetMockableProcessesByName")]
    Process[] GetProcessesByName(string name);

    IProcess[] GetMockableProcessesByName(string name);

    IProcess GetProcessById(int processId);
}
