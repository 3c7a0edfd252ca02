/*
 * Gathers in one static list the DFUWarning values that count as blocking a DFU, so callers can
 * test a warning by membership; the list is a mutable List shared by the whole process.
 */
using System.Collections.Generic;

namespace LensControlService.Utilities;

public class DFUWarningUtilities
{
    public static readonly List<DFUWarning> WarningsBlockingDFU =
    [
        DFUWarning.BatteryLowError,
        DFUWarning.CallInProgressError,
        DFUWarning.CanPostpone,
        DFUWarning.DeviceIncorrectState,
        DFUWarning.DeviceNotSupportedByAnyExecutor,
        DFUWarning.DeviceOffline,
        DFUWarning.Postponed,
        DFUWarning.OperationCancelled,
        DFUWarning.SingleEarbudError,
        DFUWarning.MultipleDevicesError,
        DFUWarning.DeviceShouldBeConnectedOnlyViaUSBCable
    ];
}
