/*
 * Launches the pair app executable from the configured folder in the console user's session
 * through IProcessServices. That folder is also the working directory, the given args are passed
 * as parameters, and success is reported as a bool.
 */
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.Impersonation
{
    /// <summary>
    /// Starts the pair app in the signed-in user's session, from its install folder, with the
    /// arguments it takes: the device's Bluetooth address, its id and, optionally, its Bluetooth type.
    /// </summary>
    public class UiAppStarter
    {
        private const string HpPairAppExecutableName = "ValviFen.exe";

        private readonly ILogger<UiAppStarter> logger;
        private readonly IProcessServices processServices;
        private readonly string hpPairAppFolder;

        public UiAppStarter(ILogger<UiAppStarter> logger, IOptions<ConstantsOptions> constantsOptions, IProcessServices processServices)
        {
            this.logger = logger;
            this.processServices = processServices;
            hpPairAppFolder = constantsOptions.Value.ProgramFilesValnenexHpPairPath;
        }

        /// <summary>
        /// Returns false both when the start fails and when it throws; the exception is logged, not
        /// passed on. The args follow the executable path unquoted, so each must be free of spaces
        /// to arrive as one argument.
        /// </summary>
        public bool TryStartHpPairApp(string[] args)
        {
            try
            {
                var started = processServices.StartProcessAsCurrentUser(new StartProcessAsCurrentUserArgs
                {
                    ProcessCommandLine = Path.Combine(hpPairAppFolder, HpPairAppExecutableName),
                    ProcessWorkingDirectory = hpPairAppFolder,
                    Parameters = args,
                });
                if (!started)
                {
                    logger.LogWarning("The pair app could not be started in the user's session");
                }

                return started;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Starting the pair app failed");
                return false;
            }
        }
    }
}
