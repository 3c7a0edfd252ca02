/*
 * Lists product identifier strings; the lens desktop has three of them, one each for Windows,
 * Windows on ARM and Mac, where every other client has one.
 */
namespace LensControlService.Interfaces.ClientContext;

public static class Pid
{
    public const string Mtr = "MTR";
    
    public const string Zoom = "Zoom";

    public const string PcRoom = "PCRoom";
    
    public const string LensDesktopWindows = "lens-desktop-windows";
    
    public const string LensDesktopWindowsArm = "lens-desktop-windows-arm";
    
    public const string LensDesktopMac = "lens-desktop-mac";
}
