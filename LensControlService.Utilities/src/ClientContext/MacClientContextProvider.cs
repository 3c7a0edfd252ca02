/*
 * Fixed client identity for the desktop app on Mac; every value is an initializer default, so
 * nothing is probed at run time.
 */
using LensControlService.Interfaces.ClientContext;

namespace LensControlService.Utilities.ClientContext;

public class MacClientContextProvider : IClientContextProvider
{
    public Context Context { get; init; } = Context.Mac;
    public string ProxyAgent { get; init; } = "com.valnenex.lens.proxy.agent.lens.base";
    public string AppName { get; init; } = "OZ_APP";
    public string Pid { get; init; } = "lens-desktop-mac";
    public string Family { get; init; } = "Lens App Family";
    public bool IsRoom { get; init; }
    public bool IsLensDesktop { get; init; } = true;
    public bool IncludeAllDevices { get; init; }
}
