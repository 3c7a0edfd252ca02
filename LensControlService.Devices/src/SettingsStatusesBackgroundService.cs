using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices;

/// <summary>
/// Tracks a set of setting statuses per attached device and publishes the whole set whenever it
/// changes; only devices seen attached are tracked.
/// </summary>
public sealed class SettingsStatusesBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Keyed by device ID; the inner sets are plain HashSets, so changes to them rely on the
    /// blocking handlers for ordering.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<SettingStatus>> deviceIdToStatuses = new();
    // The firmware-update warnings that disable settings.
    private readonly Dictionary<DFUWarning, SettingStatus> dfuWarningToDeviceStatus = new()
    {
        [DFUWarning.BatteryLowError] = SettingStatus.DFU_BATTERY_LOW,
        [DFUWarning.CallInProgressError] = SettingStatus.DFU_CALL_IN_PROGRESS,
        [DFUWarning.DeviceIncorrectState] = SettingStatus.DFU_DEVICE_INCORRECT_STATE,
        [DFUWarning.SingleEarbudError] = SettingStatus.DFU_SINGLE_EARBUD,
        [DFUWarning.MultipleDevicesError] = SettingStatus.DFU_MULTIPLE_DEVICES,
        [DFUWarning.DeviceShouldBeConnectedOnlyViaUSBCable] = SettingStatus.DFU_USB_CABLE_REQUIRED,
    };

    public SettingsStatusesBackgroundService(
        ILogger<SettingsStatusesBackgroundService> logger,
        IBus eventBus)
        : base(
            logger,
            nameof(SettingsStatusesBackgroundService),
            eventBus,
            ShutdownTimeouts.DevicesBackgroundService)
    {
        // Handlers are registered before any event can arrive, so the statuses of the devices
        // present at start (DevicesEnumerated) are tracked as well as those attached later.
        subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        subscription.RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated);
        subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
        subscription.RegisterBlocking<DeviceDFUStatusResponse>(HandleDeviceDFUStatusResponse);
        subscription.RegisterBlocking<InCallUpdated>(HandleInCallUpdated);
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        // TryAdd keeps the existing set if the same device is reported attached twice, so its
        // statuses survive a duplicate attach.
        deviceIdToStatuses.TryAdd(deviceAttached.Properties.DeviceId, new HashSet<SettingStatus>());
    }

    /// <summary>
    /// Devices present at start are enumerated, not attached, so they are tracked from here.
    /// </summary>
    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (var deviceData in devicesEnumerated.DevicesProperties.Where(deviceData => deviceData.Attached))
        {
            deviceIdToStatuses.TryAdd(deviceData.DeviceId, new HashSet<SettingStatus>());
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // Removing the entry drops all of the device's statuses; no update is published for a
        // detached device.
        deviceIdToStatuses.TryRemove(deviceDetached.Properties.DeviceId, out _);
    }

    private void HandleDeviceDFUStatusResponse(DeviceDFUStatusResponse deviceDFUStatusResponse)
    {
        // warning type, whether warning is present
        IEnumerable<(SettingStatus, bool)> isWarningPresentList = dfuWarningToDeviceStatus.Select(
            x => (x.Value, deviceDFUStatusResponse.Statuses.Contains(x.Key)));
        // Responses for devices that are not tracked are ignored rather than creating an entry.
        string deviceId = deviceDFUStatusResponse.DeviceId;
        if (!deviceIdToStatuses.ContainsKey(deviceId))
        {
            return;
        }

        // Every mapped warning is reconciled in one pass, so one response yields at most one
        // published update even if several statuses change.
        bool statusUpdated = false;

        // add or remove based on whether the warning is present
        foreach ((SettingStatus deviceState, bool isWarningPresent) in isWarningPresentList)
        {
            if (isWarningPresent)
            {
                // Add returns false for a status already present, so repeated responses with the
                // same warnings publish nothing.
                if (deviceIdToStatuses[deviceId].Add(deviceState))
                {
                    statusUpdated = true;
                }
            }
            else
            {
                // A mapped warning missing from the response clears its status, so the response is
                // treated as the full current list.
                if (deviceIdToStatuses[deviceId].Remove(deviceState))
                {
                    statusUpdated = true;
                }
            }
        }

        // if changes were made for a device, send out update
        if (statusUpdated)
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    /// <summary>
    /// Applies to every tracked device at once; a device attached later during a call does not
    /// receive the blocked status from this handler.
    /// </summary>
    private void HandleInCallUpdated(InCallUpdated inCallUpdated)
    {
        // change status on all devices based on whether user is in call or not
        if (inCallUpdated.IsInCall)
        {
            AddStatusToAllDevices(SettingStatus.IN_CALL_SETTING_BLOCKED);
        }
        else
        {
            RemoveStatusFromAllDevices(SettingStatus.IN_CALL_SETTING_BLOCKED);
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException if the device is not tracked; callers pass keys taken from the
    /// dictionary.
    /// </summary>
    private void AddStatusToDevice(string deviceId, SettingStatus deviceStatus)
    {
        // add status to given device and publish update if changes were made
        if (deviceIdToStatuses[deviceId].Add(deviceStatus))
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void RemoveStatusFromDevice(string deviceId, SettingStatus deviceStatus)
    {
        // remove status to given device and publish update if changes were made
        if (deviceIdToStatuses[deviceId].Remove(deviceStatus))
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void AddStatusToAllDevices(SettingStatus deviceStatus)
    {
        // add status to all connected devices
        foreach (KeyValuePair<string, HashSet<SettingStatus>> deviceToStatus in deviceIdToStatuses)
        {
            AddStatusToDevice(deviceToStatus.Key, deviceStatus);
        }
    }

    private void RemoveStatusFromAllDevices(SettingStatus deviceStatus)
    {
        // remove status to all connected devices
        foreach (KeyValuePair<string, HashSet<SettingStatus>> deviceToStatus in deviceIdToStatuses)
        {
            RemoveStatusFromDevice(deviceToStatus.Key, deviceStatus);
        }
    }

    /// <summary>
    /// The published Statuses is the live set held for the device, not a snapshot.
    /// </summary>
    private void PublishDeviceStatusUpdate(string deviceId)
    {
        // publish status updates for given device
        if (deviceIdToStatuses.TryGetValue(deviceId, out HashSet<SettingStatus>? deviceStatuses))
        {
            subscription.Publish(new DeviceStatusUpdate { DeviceId = deviceId, Statuses = deviceStatuses });
        }
    }
}
