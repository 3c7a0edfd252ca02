namespace LensControlService.Utilities.Device;

/// <summary>
/// The ear cushions fitted to a headset, as its "Ear Cushion Type" setting names them.
/// </summary>
public enum EarCushionType
{
    Leatherette,
    Fabric,
    Memory,
}

public static class EarCushionTypeExtensions
{
    /// <summary>
    /// Reads the setting's enum value; spaces and case are ignored, and an unknown or empty value
    /// gives null.
    /// </summary>
    public static EarCushionType? ToEarCushionType(this string? value)
    {
        return Enum.TryParse(value?.Replace(" ", string.Empty), true, out EarCushionType cushionType) ? cushionType : null;
    }
}
