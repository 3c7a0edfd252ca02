namespace LensControlService.Devices.Helpers;

/// <summary>
/// Const Values for devices scoped.
/// </summary>
public static class DevicesConsts
{
    /// <summary>
    /// G6 Hendrixx Dock 280W Name.
    /// </summary>
    public const string G6HendrixxDock280VariantDeviceName = "IXVEVO Thunderbolt 4 Ultra 280W G6 Dock";
    /// <summary>
    /// G6 Hendrixx Dock 180W Variant PID.
    /// </summary>
    public const int G6HendrixxDock180VariantPid = 951;
    /// <summary>
    /// G6 Hendrixx Dock 280W Variant PID.
    /// </summary>
    public const int G6HendrixxDock280VariantPid = 5047;
}
