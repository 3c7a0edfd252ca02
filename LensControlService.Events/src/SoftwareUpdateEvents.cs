using System.Collections.Immutable;
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.Interfaces.MessagingAbstractions.ServiceToService;

// The requests and answers of the Lens Desktop software update (the DFU execution's LensDesktopSoftwareUpdate
// service, which imports this namespace), exchanged with the client apps over the bus.

/// <summary> Asks to install a component's target version. </summary>
public record SoftwareUpdateExecutionRequested : IEvent
{
    public string Component { get; init; } = string.Empty;
    public string TargetVersion { get; init; } = string.Empty;
}

/// <summary> Asks whether a newer version of a component is available. </summary>
public record AvailableSoftwareUpdateCheckRequested : IEvent
{
    public string Component { get; init; } = string.Empty;
}

/// <summary> The user postpones a component's update. </summary>
public record PostponeSoftwareUpdateRequested : IEvent
{
    public string Component { get; init; } = string.Empty;
}

/// <summary> A component's installed and newest versions, with the update's statuses. </summary>
public record NewestSoftwareVersionRetrieved : IEvent
{
    public string? AvailableVersion { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string Component { get; init; } = string.Empty;
    public ImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}

/// <summary> A component's update failed. </summary>
public record SoftwareUpdateExecutionStatusChanged : IEvent
{
    public string Component { get; init; } = string.Empty;
    public SoftwareUpdateStatus Status { get; init; }
}

public enum SoftwareUpdateStatus
{
    InProgress,
    Success,
    Error,
}
