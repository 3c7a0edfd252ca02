/*
 * Carries a stepped DFU run's device, status, execution type, language-update flag and
 * intermediate versions. The constructor gives the status and version list non-null starting
 * values.
 */
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using System.Collections.Generic;

namespace LensControlService.DfuExecution;

public record SteppedDfuExecutionState
{
    public SteppedDfuExecutionState()
    {
        DFUStatus = new();

        SteppedVersionsList = new List<string>();
    }

    public string DeviceId { get; init; } = string.Empty;

    public DfuStatusChanged DFUStatus { get; init; }

    public DfuExecutionType DfuType { get; init; }

    public bool IsLanguageUpdate { get; init; }

    public List<string> SteppedVersionsList { get; init; }
}
