namespace LensControlService.Utilities.Impersonation
{
    /// <summary>
    /// The Windows terminal-services calls that find the console session and its signed-in user.
    /// </summary>
    public interface IWtsMethods
    {
        /// <summary>
        /// The session attached to the physical console, or -1 when there is none.
        /// </summary>
        int GetActiveConsoleSessionId();

        /// <summary>
        /// The primary token of the user signed in to the session; the caller closes it. False when
        /// no user is signed in or the caller lacks the privilege (only LocalSystem has it).
        /// </summary>
        bool QueryUserToken(int sessionId, out nint token);

        /// <summary>
        /// The name of the user signed in to the session, or an empty string.
        /// </summary>
        string QuerySessionUserName(int sessionId);
    }
}
