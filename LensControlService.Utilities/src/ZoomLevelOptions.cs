/*
 * Zoom level values as the literal strings "2x" through "5x".
 */
namespace LensControlService.Utilities;

public static class ZoomLevelOptions
{
    public static readonly string TwoX = "2x";
    public static readonly string ThreeX = "3x";
    public static readonly string FourX = "4x";
    public static readonly string FiveX = "5x";
}
