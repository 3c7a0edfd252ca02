/*
 * Init-only event reporting which device a plugin selected, by name and ID strings.
 */
using LensControlService.Events;

namespace CallControl.Events;

public class ActiveDeviceSelected : IEvent
{
    public Guid PluginId { get; init; } = Guid.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
}
