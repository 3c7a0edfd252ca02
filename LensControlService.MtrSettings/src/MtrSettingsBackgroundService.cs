/*
 * Connects the event bus to the settings and app managers. Each request message type has a
 * blocking handler that reads or writes settings through the settings manager and publishes the
 * result back on the bus. Session logons, console connects and setting changes are passed to the
 * app manager so the camera control app follows the flag. Startup initializes the app manager, and
 * shutdown stops it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings;

public sealed class MtrSettingsBackgroundService : EventHandlingBackgroundService
{
    private readonly ISettingsManager mtrSettingsManager;
    private readonly IMtrAppManager mtrAppManager;

    public MtrSettingsBackgroundService(ILogger<MtrSettingsBackgroundService> logger, IBus eventBus,
        ISettingsManager mtrSettingsManager, IMtrAppManager mtrAppManager) : base(
        logger, "MtrSettingsBackgroundService", eventBus)
    {
        this.mtrSettingsManager = mtrSettingsManager;
        this.mtrAppManager = mtrAppManager;

        // Registers five message types on the base class subscription, each handled by a blocking
        // handler.
        subscription
            .RegisterBlocking<MtrSettingValueRequested>(HandleMtrSettingValueRequested)
            .RegisterBlocking<MtrSettingUpdateRequested>(HandleMtrSettingUpdateRequested)
            .RegisterBlocking<MtrSettingsRequested>(HandleMtrSettingsRequested)
            .RegisterBlocking<MtrServiceRestartRequested>(HandleMtrServiceRestartRequested)
            .RegisterBlocking<SessionEvent>(HandleSessionEvent);
    }

    private void HandleSessionEvent(SessionEvent sessionEvent)
    {
        logger.LogInformation("Session event received: {Event}", sessionEvent.SessionEventType.ToString());

        // Only logon and console connect lead to app handling; other session events are logged and
        // dropped.
        switch (sessionEvent.SessionEventType)
        {
            case SessionEventType.SessionLogon:
            case SessionEventType.ConsoleConnect:
                mtrAppManager.SessionStarted();
                break;
        }
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        mtrAppManager.Initialize();
        // Initialize runs synchronously; this await only satisfies the async signature.
        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        mtrAppManager.Stop();
    }

    private void HandleMtrSettingsRequested(MtrSettingsRequested _)
    {
        subscription.Publish(new MtrSettingsRead
        {
            Settings = mtrSettingsManager.GetMtrSettings()
        });
    }

    private void HandleMtrSettingValueRequested(MtrSettingValueRequested settingRequest)
    {
        subscription.Publish(new MtrSettingValueRead
        {
            Setting = mtrSettingsManager.GetMtrSetting(settingRequest.Name)
        });
    }

    /// <summary>
    /// Always publishes two messages: an MtrSettingUpdated with the outcome, then an
    /// MtrSettingValueRead with the stored value. For example, a read-only name such as
    /// HPCCInstalledVersion makes ProcessMtrSettingsRequest throw, so Status false with the
    /// exception text is sent, followed by the unchanged version string.
    /// </summary>
    private void HandleMtrSettingUpdateRequested(MtrSettingUpdateRequested settingUpdateRequested)
    {
        try
        {
            var status = mtrSettingsManager.ProcessMtrSettingsRequest(settingUpdateRequested.Name,
                settingUpdateRequested.Value);

            // Reached only when the write did not throw, so a write that throws never leads to an
            // app start or stop.
            mtrAppManager.AppSettingsChanged(settingUpdateRequested.Name);

            subscription.Publish(new MtrSettingUpdated
            {
                Name = settingUpdateRequested.Name,
                Status = status,
                ErrorDesc = ""
            });
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error updating MTR setting {SettingupdaterequestedName}",
                settingUpdateRequested.Name);

            subscription.Publish(new MtrSettingUpdated
            {
                Name = settingUpdateRequested.Name,
                Status = false,
                ErrorDesc = e.Message
            });
        }

        // Next we read the current value of the setting
        // If our request to change has failed, reading the current value
        // will ensure that the C# app reflects the unchanged setting.
        // But it means that we always overwrite the message sent from ProcessMtrSettingsRequest

        HandleMtrSettingValueRequested(new MtrSettingValueRequested {Name = settingUpdateRequested.Name});
    }

    private void HandleMtrServiceRestartRequested(MtrServiceRestartRequested requested)
    {
        mtrAppManager.RestartHPCC();
    }

}
