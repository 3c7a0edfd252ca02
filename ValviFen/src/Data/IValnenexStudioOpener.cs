namespace ValviFen.Data
{
    /// <summary>
    /// Used by the pairing page to open the full app.
    /// </summary>
    public interface IValnenexStudioOpener
    {
        /// <summary>
        /// Starts a new Valnenex Studio process.
        /// </summary>
        void OpenValnenexStudio();
    }
}
