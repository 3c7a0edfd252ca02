namespace DisplayManagerCore
{
    /// <summary>
    /// Kind of a callback to or from a client app; no member is named in this library.
    /// </summary>
    public enum CallBackCommand
    {
    }
}
