/*
 * Judges from a battery level whether a device has enough charge for a firmware update: 50 or more
 * is sufficient, and 49 or less is not.
 */
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.DfuValidation;

public static class TemporaryBatteryHelper
{
    private const long BatteryInsufficientForDFULevel = 49;
    private const long BatterySufficientForDFULevel = 50;

    /// <summary>
    /// Returns true only when the level's sufficiency differs from previousValue, for example 49
    /// with true or 50 with false. Because the two limits are adjacent whole numbers, every level
    /// falls on one side.
    /// </summary>
    public static bool HasBatteryReadinessChanged(long batteryLevel, bool previousValue, string deviceId)
    {
        return BatteryNoLongerSufficient(batteryLevel, previousValue)
            || BatterySufficientAgain(batteryLevel, previousValue);
    }

    public static bool IsSufficientLevel(long batteryLevel) =>
        batteryLevel >= BatterySufficientForDFULevel;

    private static bool BatteryNoLongerSufficient(long batteryLevel, bool previousValue) =>
        (batteryLevel <= BatteryInsufficientForDFULevel) && previousValue;

    private static bool BatterySufficientAgain(long batteryLevel, bool previousValue) =>
        batteryLevel >= BatterySufficientForDFULevel && !previousValue;
}
