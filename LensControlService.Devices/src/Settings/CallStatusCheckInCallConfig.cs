using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the In-Call Status setting.
/// This is required to track in-call status for camera devices that expose the setting
/// but don't report its changes on their own, for example, Eagle.
///
/// Raises setting changed events for the "In Call Status" setting via InvokeSettingChanged.
///
/// Initiates a Task.Run call that checks the value of the “In-Call Status” setting every 3 seconds and raises setting changed events iff the value changes.
/// </summary>
// suppress this rule as the resources is managed in Dispose method.
#pragma warning disable S3881
internal class CallStatusCheckInCallConfig : SettingConfigBase
#pragma warning restore S3881
{
    // used to detect redundant calls.
    private bool disposed = false;

    private readonly ILogger<CallStatusCheckInCallConfig> logger;
    private readonly IDeviceOperations deviceOperations;
    private readonly IAttachedDevice device;

    private string? lastKnownValue;

    /// <summary>
    /// Seconds between polls; fixed at 3.
    /// </summary>
    private readonly int inCallStatusSettingReadTimeoutInSeconds;
    private Task? backgroundTask;
    private CancellationTokenSource? cancellationTokenSource;

    public CallStatusCheckInCallConfig(
        ILoggerFactory loggerFactory,
        string settingName,
        IDeviceOperations deviceOperations,
        IAttachedDevice device)
        : base(settingName)
    {
        logger = loggerFactory.CreateLogger<CallStatusCheckInCallConfig>();

        this.deviceOperations = deviceOperations;
        this.device = device;

        inCallStatusSettingReadTimeoutInSeconds = 3;
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                // Dispose managed resources
                cancellationTokenSource?.Cancel();
                // Waits for the polling loop to end so it cannot raise events after disposal; it
                // catches its own cancellation.
                backgroundTask?.Wait();
                cancellationTokenSource?.Dispose();
            }

            disposed = true;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Async method to ask for the value of the In-Call Status setting continuously and call InvokeSettingChanged if it changes.
    /// </summary>
    /// <param name="cancellationToken">The token that stops the polling.</param>
    private async Task CheckDeviceInCallStatusSettingAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Runs until cancelled; a read error is logged inside ProcessInCallStatusAsync and
            // does not end the loop.
            while (true)
            {
                // The latency in dev can be extremely variable for this setting (100ms-500ms), but we're okay with
                // relatively slow polling for this.
                await Task.Delay(TimeSpan.FromSeconds(this.inCallStatusSettingReadTimeoutInSeconds), cancellationToken);

                await ProcessInCallStatusAsync(this.device.PrimaryConnectionBusDeviceId, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("[{DeviceId}] Background task for {SettingName} was cancelled.", this.device.DeviceId, SettingName);
            }
        }
    }

    private async Task ProcessInCallStatusAsync(string deviceId, CancellationToken cancellationToken)
    {
        try
        {
            Setting setting = await deviceOperations.GetSettingAsync(
                deviceId,
                SettingName,
                cancellationToken);

            // The value is compared as a string; lastKnownValue starts null, so the first non-null
            // read always raises a change.
            var currentValue = setting.Value?.ToString();
            var previousValue = this.lastKnownValue;

            var hasSettingChanged = currentValue != previousValue;

            if (hasSettingChanged)
            {
                // Updated before the event is raised, so a handler that throws does not cause the
                // same value to be reported again.
                this.lastKnownValue = currentValue;
                InvokeSettingChanged(setting);
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{DeviceId}] Setting '{SettingName}' polled. Changed={SettingChanged}. Previous='{PreviousValue}', Current='{CurrentValue}'",
                        deviceId, SettingName, hasSettingChanged, (previousValue ?? "<null>"), currentValue ?? "<null>");
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "[{DeviceId}] Exception thrown while reading {SettingName}.", deviceId, SettingName);
            }
        }
    }

    /// <summary>
    /// Starts polling the In-Call Status setting for camera devices that have it.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Only cameras are polled; other device types never start the task.
        if (device.DeviceType != Utilities.DeviceType.Camera)
        {
            logger.LogInformation("[{DeviceId}] Device is not a Camera, skipping.", deviceId);
            return;
        }

        // Polling starts only for devices whose setting list includes this setting.
        if (existingSettings.Exists(x => x.Name == SettingName))
        {
            // Device has In-Call-Status capability.

            if (this.backgroundTask == null || this.backgroundTask.IsCompleted)
            {
                // Start a background task only if it hasn't been started yet or if it has completed
                this.cancellationTokenSource = new CancellationTokenSource();
                logger.LogInformation("[{DeviceId}] Starting background task for Camera device. Check for {SettingName}.", deviceId, SettingName);
                // A new token source replaces any earlier one after completion without disposing
                // it.
                this.backgroundTask = Task.Run(() => CheckDeviceInCallStatusSettingAsync(this.cancellationTokenSource.Token));
            }
            else
            {
                // The background task is already running
                logger.LogDebug("[{DeviceId}] Background task for {SettingName} is already running.", deviceId, SettingName);
            }
        }
    }
}
