/*
 * Launches a program in a Windows session under that session's signed-in user.
 * StartProcessAsCurrentUser builds the command line, takes the console session from IWtsMethods
 * and passes both to StartProcessInSession. That method gets the user's token, duplicates it into
 * a primary token, builds the user's environment and calls CreateProcessAsUser through
 * IImpersonationImportedMethodsHelper. Every handle and block it obtains is released before it
 * returns; only the process id leaves it.
 */
using System.Runtime.InteropServices;
using LensControlService.Utilities.Impersonation.Enums;
using LensControlService.Utilities.Impersonation.Structs;

namespace LensControlService.Utilities.Impersonation
{
    /// <summary>
    /// Starts programs in a user's session as that user, as a service running as LocalSystem can:
    /// the session user's token is duplicated into a primary token, and the program is created with
    /// it, the user's environment and the interactive desktop.
    /// </summary>
    public class ProcessServices : IProcessServices
    {
        private const uint MaximumAllowed = 0x02000000;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const string InteractiveDesktop = @"winsta0\default";

        protected readonly ILogger logger;
        protected readonly IWtsMethods wtsMethods;
        protected readonly IImpersonationImportedMethodsHelper importedMethods;

        public ProcessServices(ILogger<ProcessServices> logger, IWtsMethods wtsMethods, IImpersonationImportedMethodsHelper importedMethods)
            : this((ILogger)logger, wtsMethods, importedMethods)
        {
        }

        /// <summary>
        /// Lets a derived class pass a logger of its own category.
        /// </summary>
        protected ProcessServices(ILogger logger, IWtsMethods wtsMethods, IImpersonationImportedMethodsHelper importedMethods)
        {
            this.logger = logger;
            this.wtsMethods = wtsMethods;
            this.importedMethods = importedMethods;
        }

        /// <summary>
        /// Starts ProcessCommandLine (the program's path) with the Parameters in the console session,
        /// in ProcessWorkingDirectory; UserProcess is the started process, or null if it already ended.
        /// </summary>
        public bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args)
        {
            // Only the program path is quoted; the parameters are joined with single spaces as
            // they are, so a parameter containing a space reaches the program as two arguments.
            // For path C:\A B\x.exe and parameters ["1", "2"] the line is "C:\A B\x.exe" 1 2.
            var commandLine = string.Join(" ", new[] { "\"" + args.ProcessCommandLine + "\"" }.Concat(args.Parameters ?? []));
            if (!StartProcessInSession(wtsMethods.GetActiveConsoleSessionId(), commandLine, args.ProcessWorkingDirectory, out var processId))
            {
                return false;
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // happens if the program has already exited.
                args.UserProcess = System.Diagnostics.Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                args.UserProcess = null;
            }

            return true;
        }

        protected bool StartProcessInSession(int sessionId, string commandLine, string workingDirectory, out int processId)
        {
            processId = -1;
            // No token comes back on failure, so the return here comes before the finally block
            // that closes userToken.
            if (!wtsMethods.QueryUserToken(sessionId, out var userToken))
            {
                logger.LogError("No user token for session {SessionId} (error {Error})", sessionId, Marshal.GetLastPInvokeError());
                return false;
            }

            var primaryToken = nint.Zero;
            var environment = nint.Zero;
            try
            {
                var attributes = new SECURITY_ATTRIBUTES();
                attributes.nLength = (uint)Marshal.SizeOf(attributes);
                // The duplicate is a primary token, which CreateProcessAsUser requires, and the
                // environment is built from it so that the program gets the user's variables.
                if (!importedMethods.CallDuplicateTokenEx(userToken, MaximumAllowed, ref attributes,
                        SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, TOKEN_TYPE.TokenPrimary, ref primaryToken)
                    || !importedMethods.CallCreateEnvironmentBlock(ref environment, primaryToken, false))
                {
                    logger.LogError("Cannot take the user's token or environment for session {SessionId} (error {Error})",
                        sessionId, Marshal.GetLastPInvokeError());
                    return false;
                }

                // Names the desktop the program runs on: the interactive one of the session's
                // window station.
                var startupInfo = new STARTUPINFO { lpDesktop = InteractiveDesktop };
                startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);
                // A null application name makes Windows take the program from the first token of
                // commandLine, which is why the path is quoted. The same attributes serve both
                // process and thread, and the Unicode flag matches the block from
                // CreateEnvironmentBlock.
                if (!importedMethods.CallCreateProcessAsUser(primaryToken, null, commandLine, ref attributes, ref attributes, false,
                        CreateUnicodeEnvironment, environment, workingDirectory, ref startupInfo, out var processInformation))
                {
                    logger.LogError("Cannot start {CommandLine} in session {SessionId} (error {Error})",
                        Logging.Logger.SanitizeForLogs(commandLine), sessionId, Marshal.GetLastPInvokeError());
                    return false;
                }

                processId = (int)processInformation.dwProcessId;
                // Only the id is kept, so both returned handles are closed here; the process keeps
                // running.
                importedMethods.CallCloseHandle(processInformation.hThread);
                importedMethods.CallCloseHandle(processInformation.hProcess);
                logger.LogInformation("Started {CommandLine} in session {SessionId} as process {ProcessId}",
                    Logging.Logger.SanitizeForLogs(commandLine), sessionId, processId);
                return true;
            }
            finally
            {
                // Runs on every path after the user token was obtained; a handle that is still
                // zero means its step never succeeded.
                if (environment != nint.Zero)
                {
                    importedMethods.CallDestroyEnvironmentBlock(environment);
                }

                if (primaryToken != nint.Zero)
                {
                    importedMethods.CallCloseHandle(primaryToken);
                }

                importedMethods.CallCloseHandle(userToken);
            }
        }
    }
}
