/*
 * Collects string constants for application name values, one per client kind, so every caller
 * shares a single spelling.
 */
namespace LensControlService.Interfaces.ClientContext;

public static class AppName
{
    public const string Mtr = "MTR_APP";
    
    public const string Zoom = "ZOOM_APP";

    public const string PcRoom = "PCROOM_APP";
    
    public const string LensDesktop = "OZ_APP";
}
