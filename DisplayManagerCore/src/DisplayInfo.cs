namespace DisplayManagerCore
{
    /// <summary>
    /// Description of a display sent with a callback; no member is read in this library.
    /// </summary>
    public class DisplayInfo
    {
    }
}
