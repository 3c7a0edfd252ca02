namespace LensControlService.Events;

/// <summary>
/// Marks a record that travels on the in-process bus.
/// </summary>
public interface IEvent;
