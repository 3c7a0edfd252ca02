using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

/// <summary>
/// A DFU request while the scheduler holds it: the request, the device, the last status published
/// and the token that cancels this DFU.
/// </summary>
public class DfuData
{
    public ScheduleDfuRequested Request { get; set; } = new();

    public DeviceData DeviceData { get; set; } = new();

    public DfuStatusChanged StatusChange { get; set; } = new();

    public CancellationTokenSource Cancellation { get; } = new();
}
