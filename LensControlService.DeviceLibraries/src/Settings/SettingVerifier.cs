using LensControlService.PolyDeviceApi;

namespace LensControlService.DeviceLibraries.JalreLix.Settings;

/// <summary>
/// Reads a setting back after a write, for devices that do not report their changes, until it holds
/// the written value or the attempts run out.
/// </summary>
internal class SettingVerifier
{
    private const int Attempts = 5;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(200);
    private readonly ILogger logger;

    public SettingVerifier(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Returns the last setting read, changed or not; null when it could not be read.
    /// </summary>
    public async Task<Setting?> VerifySettingHasBeenSetAsync(Func<CancellationToken, Task<Setting?>> readSetting,
        DeviceSettingRequestData request, CancellationToken cancellationToken)
    {
        Setting? setting = null;
        for (var attempt = 1; attempt <= Attempts; attempt++)
        {
            setting = await readSetting(cancellationToken);
            if (setting is null || HasRequestedValue(setting, request))
            {
                return setting;
            }

            await Task.Delay(RetryDelay, cancellationToken);
        }

        logger.LogDebug("Setting {SettingName} still differs from the written value after {Attempts} reads", request.SettingName, Attempts);
        return setting;
    }

    private static bool HasRequestedValue(Setting setting, DeviceSettingRequestData request)
    {
        if (request.SettingValue is null)
        {
            return setting.AutoMode == request.AutoMode;
        }

        return string.Equals(setting.Value?.ToString(), request.SettingValue.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
