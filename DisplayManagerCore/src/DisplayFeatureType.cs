namespace DisplayManagerCore
{
    /// <summary>
    /// Value kind of a feature; sent to clients in lower case.
    /// </summary>
    public enum DisplayFeatureType
    {
        Int,
        Enum,
        Bool,
        String,
        Compound,
    }
}
