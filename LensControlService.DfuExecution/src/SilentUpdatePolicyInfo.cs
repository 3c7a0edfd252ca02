/*
 * Holds one device's silent-update record: target version, whether the update is still pending,
 * last attempt time, attempt and postpone counts, plus a constant attempt limit of three.
 */
using System;

namespace LensControlService.DfuExecution;

public class SilentUpdatePolicyInfo
{
    public const int MaxAttempts = 3;
    public string DeviceId { get; set; } = string.Empty;
    public string LensDeviceId { get; set; } = string.Empty;
    public string TargetVersion { get; set; } = string.Empty;
    public bool SilentUpdatePending { get; set; } = true;
    public DateTime LastAttempt { get; set; } = DateTime.MinValue;
    public int AttemptCount { get; set; }
    public int AllowUpdatePostponeTimes { get; set; }
}
