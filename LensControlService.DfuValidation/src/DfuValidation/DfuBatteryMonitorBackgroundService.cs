using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuValidation;

/// <summary>
/// Tells the DFU services whether each device's battery suffices for a firmware update
/// (DfuBatterySufficiencyChanged). A device without a "Battery Level" setting runs on its cable
/// and always suffices; for one with a battery, the level is read once its settings are known and
/// followed as it changes, and a change is published when it crosses the 49/50 % boundary of
/// TemporaryBatteryHelper.
/// </summary>
public sealed class DfuBatteryMonitorBackgroundService : EventHandlingBackgroundService
{
    public const string BatteryLevelSettingName = "Battery Level";

    private readonly ConcurrentDictionary<string, bool> sufficiency = new();

    public DfuBatteryMonitorBackgroundService(ILogger<DfuBatteryMonitorBackgroundService> logger, IBus eventBus)
        : base(logger, nameof(DfuBatteryMonitorBackgroundService), eventBus, ShutdownTimeouts.DefaultBackgroundService)
    {
        subscription
            .RegisterBlocking<DeviceSettingsMetadataRead>(HandleSettingsMetadataRead)
            .RegisterBlocking<DeviceSettingValueRead>(HandleSettingValueRead)
            .RegisterBlocking<DeviceDetached>(detached => sufficiency.TryRemove(detached.Properties.DeviceId, out _));
    }

    private void HandleSettingsMetadataRead(DeviceSettingsMetadataRead read)
    {
        if (read.SettingsMetadata.Any(setting => setting.Name == BatteryLevelSettingName))
        {
            subscription.Publish(new DeviceSettingValueRequested { DeviceId = read.DeviceId, SettingName = BatteryLevelSettingName });
        }
        else
        {
            Publish(read.DeviceId, true);
        }
    }

    private void HandleSettingValueRead(DeviceSettingValueRead read)
    {
        if (read.Setting.Name != BatteryLevelSettingName || read.Setting.ValueInt is not { } level)
        {
            return;
        }

        if (!sufficiency.TryGetValue(read.DeviceId, out var previous) ||
            TemporaryBatteryHelper.HasBatteryReadinessChanged(level, previous, read.DeviceId))
        {
            Publish(read.DeviceId, TemporaryBatteryHelper.IsSufficientLevel(level));
        }
    }

    private void Publish(string deviceId, bool sufficient)
    {
        sufficiency[deviceId] = sufficient;
        logger.LogDebug("[{DeviceId}] Battery sufficient for DFU: {Sufficient}", deviceId, sufficient);
        subscription.Publish(new DfuBatterySufficiencyChanged { DeviceId = deviceId, Sufficient = sufficient });
    }
}
