/*
 * Launches the Valnenex Studio executable from its folder under Program Files, using an IProcess
 * resolved from the service provider. OpenValnenexStudio wraps StartNewValnenexStudio and logs
 * every exception instead of rethrowing, so callers never see a failure. StartNewValnenexStudio
 * builds the full path and throws FileNotFoundException when the file is absent. It throws
 * InvalidOperationException when Start returns false.
 */
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;

namespace ValviFen.Data
{
    public class ValnenexStudioOpener : IValnenexStudioOpener
    {
        public ILogger<ValnenexStudioOpener> Logger { get; }
        /// <summary>
        /// Used to resolve a new IProcess on each launch.
        /// </summary>
        public IServiceProvider ServiceProvider { get; }

        public ValnenexStudioOpener(ILogger<ValnenexStudioOpener> logger, IServiceProvider serviceProvider)
        {
            Logger = logger;
            ServiceProvider = serviceProvider;
        }

        public void OpenValnenexStudio()
        {
            try
            {
                if (Logger.IsEnabled(LogLevel.Information))
                {
                    Logger.LogInformation("Attempting to open Valnenex Studio...");
                }

                StartNewValnenexStudio();

                if (Logger.IsEnabled(LogLevel.Information))
                {
                    Logger.LogInformation("Valnenex Studio opened successfully");
                }
            }
            catch (FileNotFoundException ex)
            {
                // Only the message is logged here, because the full path was already logged before
                // the throw.
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError("Valnenex Studio executable not found: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Catches the InvalidOperationException from a false Start and anything thrown
                // while resolving or starting the process.
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError(ex, "Error trying to open Valnenex Studio");
                }
            }
        }

        private void StartNewValnenexStudio()
        {
            string programFilesValnenexStudioPath = HpPairConstants.GetProgramFilesValnenexStudioPath();
            string executableFileName = HpPairConstants.ValnenexStudioAppExecutable;
            // Example: Program Files\Valnenex\Valnenex Studio\Valnenex Studio.exe.
            string valnenexStudioExePath = Path.Combine(programFilesValnenexStudioPath, executableFileName);

            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Looking for Valnenex Studio at: " + valnenexStudioExePath);
            }

            // The existence check comes before resolving a process, so a missing file never
            // creates an IProcess.
            if (!File.Exists(valnenexStudioExePath))
            {
                var errorMessage = $"Valnenex Studio executable not found at: {valnenexStudioExePath}";
                
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError(errorMessage);
                }
                throw new FileNotFoundException(errorMessage, valnenexStudioExePath);
            }

            // GetRequiredService throws InvalidOperationException when IProcess is not registered,
            // and the general catch in OpenValnenexStudio logs it.
            var process = ServiceProvider.GetRequiredService<IProcess>();
            process.StartInfo.FileName = valnenexStudioExePath;
            // The working directory is the executable's own folder rather than this app's folder.
            process.StartInfo.WorkingDirectory = programFilesValnenexStudioPath;
            process.StartInfo.UseShellExecute = true;

            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Starting process: " + valnenexStudioExePath);
            }

            // A false return is turned into an exception, which the catch in OpenValnenexStudio
            // logs.
            var started = process.Start();
            
            if (!started)
            {
                throw new InvalidOperationException("Failed to start Valnenex Studio process");
            }

            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Process started successfully");
            }
        }
    }
}
