using System.Collections.Concurrent;
using LensControlService.DfuExecution;
using LensControlService.Executors;
using LensControlService.Utilities;

namespace LensControlService.DfuValidation;

/// <summary>
/// The readiness rules of a device's firmware update. A device is ready when an executor is
/// bundled for its DFU protocol, its battery suffices, it is not in a call, it is attached and
/// idle, both earbuds are present, it is the only attached device of its product (the executor
/// could not tell two apart) and, when it is linked over more than the USB cable, it is on the
/// cable alone.
/// </summary>
public class DfuAvailabilityWarningsProcessor(ILocalDfuRepository localDfuRepository) : IDfuAvailabilityWarningsProcessor
{
    private readonly ConcurrentDictionary<string, DeviceData> devices = new();
    /// <summary> Devices whose readiness changed with another device's attach or detach. </summary>
    private readonly ConcurrentDictionary<string, bool> devicesToRecheck = new();

    public IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName)
    {
        // Each device is handed out once, so the checks it starts do not start it again.
        foreach (var deviceId in devicesToRecheck.Keys)
        {
            if (devicesToRecheck.TryRemove(deviceId, out _))
            {
                yield return deviceId;
            }
        }
    }

    public void AddDeviceToCache(DeviceData currentDeviceData)
    {
        if (devices.TryAdd(currentDeviceData.DeviceId, currentDeviceData))
        {
            MarkSameProductForRecheck(currentDeviceData);
        }
        else
        {
            devices[currentDeviceData.DeviceId] = currentDeviceData;
        }
    }

    public void RemoveDeviceFromCache(DeviceData deviceId)
    {
        if (devices.TryRemove(deviceId.DeviceId, out _))
        {
            devicesToRecheck.TryRemove(deviceId.DeviceId, out _);
            MarkSameProductForRecheck(deviceId);
        }
    }

    public void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!currentDeviceData.Attached)
        {
            statuses.Add(DFUWarning.DeviceOffline);
        }
        else if (currentDeviceData.State != DeviceState.Attached)
        {
            statuses.Add(DFUWarning.DeviceIncorrectState);
        }

        if (currentDeviceData.MultiComponentState is { } earbuds &&
            (earbuds.LeftEarbud != DeviceState.Attached || earbuds.RightEarbud != DeviceState.Attached))
        {
            statuses.Add(DFUWarning.SingleEarbudError);
        }

        if (devices.Values.Count(d => d.Attached && IsSameProduct(d, currentDeviceData)) > 1)
        {
            statuses.Add(DFUWarning.MultipleDevicesError);
        }

        if (currentDeviceData.ConnectionDetails.Count > 1 && !currentDeviceData.IsConnectedDirectlyViaUsb)
        {
            statuses.Add(DFUWarning.DeviceShouldBeConnectedOnlyViaUSBCable);
        }
    }

    public void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall)
    {
        if (currentlyInCall || (deviceInCallStatus.TryGetValue(currentDeviceData.DeviceId, out var inCall) && inCall))
        {
            statuses.Add(DFUWarning.CallInProgressError);
        }
    }

    public bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses)
    {
        var executor = ExecutorData.ForProtocol(deviceData.DfuProtocol);
        if (executor is not null && localDfuRepository.CheckGetBundledExecutor(executor) is not null)
        {
            return true;
        }

        statuses.Add(DFUWarning.DeviceNotSupportedByAnyExecutor);
        return false;
    }

    /// <summary>
    /// Postponed while a postpone runs; otherwise CanPostpone while postpones are left (-1 allows
    /// any number) and ServerPostponesExhausted once they are used up. A device without postpone
    /// data gets no postpone status.
    /// </summary>
    public void ValidatePostponeStatus(DeviceData deviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs)
    {
        if (!deviceIdDfuPostponesDataPairs.TryGetValue(deviceData.DeviceId, out var postpone))
        {
            return;
        }

        if (postpone.DateWhenPostponeFinishes is { } finishes && finishes >= DateTime.UtcNow)
        {
            statuses.Add(DFUWarning.Postponed);
        }
        else if (postpone.AllowedNumberOfPostpones == -1 || postpone.NumberOfPostpones < postpone.AllowedNumberOfPostpones)
        {
            statuses.Add(DFUWarning.CanPostpone);
        }
        else
        {
            statuses.Add(DFUWarning.ServerPostponesExhausted);
        }
    }

    /// <summary> A third-party device is not updated by the service, and is no longer checked. </summary>
    public bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!currentDeviceData.IsThirdPartyDevice)
        {
            return false;
        }

        statuses.Add(DFUWarning.DeviceNotSupported);
        return true;
    }

    /// <summary> Without the cloud the newest firmware cannot be known. </summary>
    public void CheckCloudDisabled(DeviceData deviceData, List<DFUWarning> statuses, bool cloudConnectivityDisabled)
    {
        if (cloudConnectivityDisabled)
        {
            statuses.Add(DFUWarning.FirmwareUnknown);
        }
    }

    public bool CheckBattery(ConcurrentDictionary<string, bool> deviceIdDfuBatterySufficiencyPairs, string deviceId, List<DFUWarning> statuses)
    {
        if (deviceIdDfuBatterySufficiencyPairs.TryGetValue(deviceId, out var sufficient) && !sufficient)
        {
            statuses.Add(DFUWarning.BatteryLowError);
            return false;
        }

        return true;
    }

    public void HandleFirmwareVersionEqual(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
    {
        statuses.Add(DFUWarning.LatestVersion);
    }

    /// <summary> The device already runs a newer firmware than the one offered. </summary>
    public void HandleTargetedFirmwareLower(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
    {
        statuses.Add(DFUWarning.LatestVersion);
    }

    public void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses)
    {
        statuses.Add(DFUWarning.FirmwareUnknown);
    }

    private void MarkSameProductForRecheck(DeviceData changed)
    {
        foreach (var device in devices.Values.Where(d => d.DeviceId != changed.DeviceId && IsSameProduct(d, changed)))
        {
            devicesToRecheck[device.DeviceId] = true;
        }
    }

    private static bool IsSameProduct(DeviceData first, DeviceData second) =>
        !string.IsNullOrEmpty(first.Pid) && first.Pid == second.Pid && first.Vid == second.Vid;
}
