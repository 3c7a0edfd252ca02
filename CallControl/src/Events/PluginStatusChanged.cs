/*
 * Init-only event reporting a plugin's connected and enabled flags, both false unless set.
 */
using LensControlService.Events;

namespace CallControl.Events;

public class PluginStatusChanged : IEvent
{
    public Guid PluginId { get; init; } = Guid.Empty;
    public bool IsConnected { get; init; } = false;
    public bool IsEnabled { get; init; } = false;
}
