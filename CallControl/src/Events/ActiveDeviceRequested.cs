/*
 * Init-only event naming a plugin and the device connection types it asks for, All unless set.
 */
using CallControl.Plugins;
using LensControlService.Events;

namespace CallControl.Events;

public class ActiveDeviceRequested : IEvent
{
    public Guid PluginId { get; init; } = Guid.Empty;
    public SupportedDeviceConnectionType ConnectionType { get; init; } = SupportedDeviceConnectionType.All;
}
