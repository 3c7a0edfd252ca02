namespace LensControlService.MtrSettings.Monitor;

/// <summary>
/// The console session's user, and starting programs as that user.
/// </summary>
public interface IMtrUserSessionHelper
{
    /// <summary>
    /// Whether the console session's user is an administrator, with the session's id and user name
    /// (empty when nobody is signed in).
    /// </summary>
    bool IsActiveSessionAdmin(out int sessionId, out string username);

    /// <summary>
    /// Starts exePath with args in the session (by default the console session) as its user.
    /// </summary>
    bool RunAsActiveSessionUser(string exePath, string args, string fileName, out int processId, int sessionId = -1);
}
