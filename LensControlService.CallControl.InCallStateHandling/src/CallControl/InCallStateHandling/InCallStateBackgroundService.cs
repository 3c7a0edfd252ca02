/*
 * Works out whether the system is in a call by merging three independent in-call flags, one for
 * each status source, and publishes an InCallUpdated event only when their combined value flips.
 * Device setting reads feed the Bluetooth and RestOverHID flags, and softphone updates feed the
 * CallControl flag. Every change goes through UpdateInCallStatus and then a recomputation that
 * compares against the last published event. Attach, update and detach events separately keep a
 * map of the latest DeviceData for each device id.
 */
using System.Collections.Concurrent;
using LensControlService.CallControl.InCallStateHandling;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.InCallStateHandling;

/// <summary>
/// Tracks the inCall status of the CallDevice.
/// </summary>
/// <remarks>
/// Publishes <see cref="InCallUpdated"/> events as needed.
/// </remarks>
public sealed class InCallStateBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Latest flag per source; the combined status is true when any entry is true.
    /// </summary>
    private readonly ConcurrentDictionary<InCallStatusSource, bool> inCallStatusBySource;
    /// <summary>
    /// Keyed by DeviceId, holding the most recent DeviceData received for that id.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> devices;

    /// <summary>
    /// Starts as "not in call", so the first comparison treats "not in call" as already published.
    /// </summary>
    private InCallUpdated lastEventPublished = new() { IsInCall = false };

    public InCallStateBackgroundService(ILogger<InCallStateBackgroundService> logger, IBus eventBus) : base(logger, "InCallStateBackgroundService", eventBus)
    {
        // Seeding every enum value means the indexer reads below always find a key instead of
        // throwing KeyNotFoundException.
        inCallStatusBySource = new ConcurrentDictionary<InCallStatusSource, bool>
        {
            [InCallStatusSource.Bluetooth] = false,
            [InCallStatusSource.CallControl] = false,
            [InCallStatusSource.RestOverHID] = false,
        };

        devices = [];
        subscription.RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingValueRead);
        subscription.RegisterBlocking<SoftphoneInCallUpdated>(HandleSoftphoneInCallUpdated);

        subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent);
        subscription.RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent);
        subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetachedEvent);
    }

    /// <summary>
    /// Setting names are matched case-insensitively, and settings with any other name are ignored.
    /// </summary>
    private void HandleDeviceSettingValueRead(DeviceSettingValueRead deviceSettingValueRead)
    {
        Setting setting = deviceSettingValueRead.Setting;

        if (EqualsIgnoreCase(deviceSettingValueRead.Setting.Name, "Headset Call Status"))
        {
            UpdateBluetoothInCallStatus(setting);
        }
        else if (EqualsIgnoreCase(deviceSettingValueRead.Setting.Name, "Call Status Check InCall"))
        {
            UpdateRestOverHIDInCallStatus(setting);
        }
    }

    private void HandleSoftphoneInCallUpdated(SoftphoneInCallUpdated softphoneInCallUpdated)
    {
        UpdateInCallStatus(InCallStatusSource.CallControl, softphoneInCallUpdated.InCall);
    }

    private void UpdateBluetoothInCallStatus(Setting setting)
    {
        if (setting.ValueStructArray == null || setting.ValueStructArray.Length == 0)
        {
            return;
        }

        // Flattens all compound groups and keeps only entries named "State", so a setting without
        // any State entry leaves the Bluetooth flag untouched.
        List<BusListSettingsValueCompound> headsetCallSate = setting.ValueStructArray
            .SelectMany(compoundSettings => compoundSettings)
            .Where(compoundSetting => EqualsIgnoreCase(compoundSetting.Name, "State"))
            .ToList();
        if (headsetCallSate.Count == 0)
        {
            return;
        }

        // Any State other than "Idle" counts as in call; for example, ["Idle", "Active"] gives
        // true, and ["idle", "IDLE"] gives false.
        bool isInCall = headsetCallSate.Any(compoundSetting => !EqualsIgnoreCase($"{compoundSetting.Value}", "Idle"));
        UpdateInCallStatus(InCallStatusSource.Bluetooth, isInCall);
    }

    private void UpdateRestOverHIDInCallStatus(Setting setting)
    {
        // A missing boolean value is read as false, so it can clear a previously true flag.
        var restOverHIDInCallChanged = setting.ValueBool ?? false;
        // Returning here for an unchanged value also skips the debug log that UpdateInCallStatus
        // would write.
        if (restOverHIDInCallChanged == inCallStatusBySource[InCallStatusSource.RestOverHID])
        {
            return;
        }
        UpdateInCallStatus(InCallStatusSource.RestOverHID, restOverHIDInCallChanged);
    }

    private void UpdateInCallStatus(InCallStatusSource inCallEventSource, bool isInCall)
    {
        // Repeated values for a source stop here, so no recomputation or publish happens.
        if (inCallStatusBySource[inCallEventSource] == isInCall)
        {
            logger.LogDebug("Received same status for {InCallEventSource} with status: {IsInCall}", inCallEventSource, isInCall);
            return;
        }
        inCallStatusBySource[inCallEventSource] = isInCall;
        PublishInCallUpdatedIfIsInCallChanged();
    }

    private void PublishInCallUpdatedIfIsInCallChanged()
    {
        // With Bluetooth true, turning CallControl on and then Bluetooth off keeps this true and
        // publishes nothing; only when CallControl also goes off does it become false and publish.
        var isInCall = inCallStatusBySource.Values.Any(status => status);
        if (lastEventPublished.IsInCall == isInCall)
        {
            return;
        }

        // The stored event is replaced before publishing, so the next comparison uses the value
        // just sent.
        lastEventPublished = new InCallUpdated { IsInCall = isInCall };
        logger.LogInformation("System call status changed to {Status}", isInCall ? "in call" : "not in call");
        subscription.Publish(lastEventPublished);
    }

    private static bool EqualsIgnoreCase(string value, string expectedValue)
    {
        // Invariant culture keeps matching independent of the machine locale; a null value never
        // matches.
        return string.Equals(value, expectedValue, StringComparison.InvariantCultureIgnoreCase);
    }

    private void HandleDeviceAttachedEvent(DeviceAttached device)
    {
        AddOrUpdateDevice(device.Properties);
    }

    private void HandleDeviceUpdatedEvent(DeviceUpdated device)
    {
        AddOrUpdateDevice(device.Properties);
    }

    private void HandleDeviceDetachedEvent(DeviceDetached device)
    {
        RemoveDevice(device.Properties);
    }

    private void AddOrUpdateDevice(DeviceData deviceData)
    {
        try
        {
            // The incoming data replaces any existing entry for the same id. A failure, such as a
            // null DeviceId, is logged and not rethrown.
            devices.AddOrUpdate(
                    deviceData.DeviceId,
                    deviceData,
                    (existingKey, existingVal) =>
                    {
                        return deviceData;
                    });
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Adding or updating device failed");
        }
    }

    private void RemoveDevice(DeviceData deviceData)
    {
        try
        {
            // Removing an id that is not present does nothing.
            devices.TryRemove(deviceData.DeviceId, out _);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Removing device failed");
        }
    }
}
