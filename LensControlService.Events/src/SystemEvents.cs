namespace LensControlService.Events;

/// <summary> The machine is about to sleep. </summary>
public record MachineIsAboutToGoToSleep : IEvent;

/// <summary> The machine has resumed from sleep. </summary>
public record MachineHasResumedFromSleep : IEvent;

/// <summary> The Lens cloud became reachable. </summary>
public record CloudAvailable : IEvent;

/// <summary> The Lens cloud became unreachable. </summary>
public record CloudUnavailable : IEvent;
