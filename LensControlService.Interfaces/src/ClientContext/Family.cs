/*
 * Defines two family label constants; unlike the other constant sets, both values contain spaces
 * and mixed case.
 */
namespace LensControlService.Interfaces.ClientContext;

public static class Family
{
    public const string RoomPc = "Room PC Family";

    public const string LensApp = "Lens App Family";
}
