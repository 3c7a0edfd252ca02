namespace ValviFen.Shared
{
    /// <summary>
    /// App lifetime manager interface
    /// </summary>
    public interface IAppLifetimeManager
    {
        /// <summary>
        /// Exit app
        /// </summary>
        public void ExitApp();
    }
}
