/*
 * Defines reverse-domain proxy agent identifiers that all share one prefix and differ only in the
 * last segment, the desktop one ending in base.
 */
namespace LensControlService.Interfaces.ClientContext;

public static class ProxyAgent
{
    public const string Mtr = "com.valnenex.lens.proxy.agent.lens.mtr";
    
    public const string Zoom = "com.valnenex.lens.proxy.agent.lens.zoom";

    public const string PcRoom = "com.valnenex.lens.proxy.agent.lens.pcroom";

    public const string LensDesktop = "com.valnenex.lens.proxy.agent.lens.base";
}
