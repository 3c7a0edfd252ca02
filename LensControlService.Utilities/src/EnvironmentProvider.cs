/*
 * Works out two environment names once, at construction: the host environment name (Production
 * when blank) and a "LensEnvironment" value read from the key-value database, which falls back to
 * the application name when blank. Both are logged, and the properties only expose the stored
 * fields.
 */
using System;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities;

public class EnvironmentProvider : Interfaces.IEnvironmentProvider
{
    public string Application
    {
        get => application;
    }

    public string Lens
    {
        get => lens;
    }

    private readonly string application = string.Empty;
    private readonly string lens = string.Empty;

    public EnvironmentProvider(ILogger<EnvironmentProvider> logger, IHostEnvironment hostEnvironment, IKeyValueDatabase database)
    {
        // If anything throws, each field keeps what was assigned before the failure; for example,
        // a failed database read leaves Application set and Lens empty.
        try {
            application = hostEnvironment.EnvironmentName;
            if (string.IsNullOrWhiteSpace(application))
            {
                application = Environments.Production;
            }

            lens = database.Read("LensEnvironment");
            if (string.IsNullOrWhiteSpace(lens))
            {
                // This fallback makes Lens equal Application whenever the database holds no usable
                // value.
                lens = application;
            }

            lens = lens.TrimEnd(); // Some phones have a trailing whitespace character in the environment
            logger.LogInformation("Application environment: {Application}", Application);
            logger.LogInformation("Lens environment: {Lens}", Lens);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while reading application environment");
        }
    }
}
