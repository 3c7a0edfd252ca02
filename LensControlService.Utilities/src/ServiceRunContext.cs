/*
 * Exposes one random GUID string per process, created when the type is first initialised.
 */
using System;

namespace LensControlService.Utilities;

public class ServiceRunContext
{
    private static readonly string serviceRunId = Guid.NewGuid().ToString();
    public static string ServiceRunId
    {
        get => serviceRunId;
    }
}
