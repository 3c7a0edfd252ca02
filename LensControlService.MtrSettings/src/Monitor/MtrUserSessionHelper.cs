using System.Security.Claims;
using System.Security.Principal;
using LensControlService.Utilities.Impersonation;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings.Monitor;

/// <summary>
/// The console session through the terminal-services calls; programs start there through the
/// user's token, as ProcessServices starts them.
/// </summary>
public class MtrUserSessionHelper : ProcessServices, IMtrUserSessionHelper
{
    private const string AdministratorsSid = "S-1-5-32-544";

    public MtrUserSessionHelper(ILogger<MtrUserSessionHelper> logger, IWtsMethods wtsMethods,
        IImpersonationImportedMethodsHelper importedMethods) : base(logger, wtsMethods, importedMethods)
    {
    }

    public bool IsActiveSessionAdmin(out int sessionId, out string username)
    {
        sessionId = wtsMethods.GetActiveConsoleSessionId();
        username = wtsMethods.QuerySessionUserName(sessionId);
        if (!wtsMethods.QueryUserToken(sessionId, out var token))
        {
            return false;
        }

        try
        {
            using var identity = new WindowsIdentity(token);
            // With UAC an administrator's session token holds the Administrators group for deny
            // only; that still counts as an administrator's session.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                   || identity.Claims.Any(claim => claim.Type == ClaimTypes.DenyOnlySid && claim.Value == AdministratorsSid);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Cannot read the roles of session {SessionId}", sessionId);
            return false;
        }
        finally
        {
            importedMethods.CallCloseHandle(token);
        }
    }

    public bool RunAsActiveSessionUser(string exePath, string args, string fileName, out int processId, int sessionId = -1)
    {
        logger.LogDebug("Starting {FileName} as the session's user", fileName);
        return StartProcessInSession(sessionId < 0 ? wtsMethods.GetActiveConsoleSessionId() : sessionId,
            "\"" + exePath + "\" " + args, Path.GetDirectoryName(exePath), out processId);
    }
}
