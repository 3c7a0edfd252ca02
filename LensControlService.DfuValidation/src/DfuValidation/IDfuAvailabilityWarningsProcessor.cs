/*
 * Declares the checks that judge whether a device can take a firmware update, a cache fed with
 * DeviceData, and a lookup of device IDs to force-check for a detach or attach action. Most checks
 * receive a List<DFUWarning> from the caller, and several also receive shared concurrent maps of
 * in-call, battery or postpone state.
 */
using LensControlService.Utilities;
using System.Collections.Concurrent;

namespace LensControlService.DfuValidation;

public interface IDfuAvailabilityWarningsProcessor
{
    IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName);

    void AddDeviceToCache(DeviceData currentDeviceData);

    void RemoveDeviceFromCache(DeviceData deviceId);

    void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses);

    void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall);

    bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses);

    void ValidatePostponeStatus(DeviceData deviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs);

    bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses);

    void CheckCloudDisabled(DeviceData deviceData, List<DFUWarning> statuses, bool cloudConnectivityDisabled);

    /// <summary>
    /// Battery readiness comes from a map keyed by device ID that the caller passes in, so the
    /// processor does not hold that state itself.
    /// </summary>
    bool CheckBattery(ConcurrentDictionary<string, bool> deviceIdDfuBatterySufficiencyPairs, string deviceId, List<DFUWarning> statuses);

    void HandleFirmwareVersionEqual(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses);

    void HandleTargetedFirmwareLower(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses);

    void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses);
}
