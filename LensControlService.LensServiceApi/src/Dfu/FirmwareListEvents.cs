using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

// Bus events that carry a client API message as it is; they sit with the messages they carry.

/// <summary> A client asks for the firmware available for a device. </summary>
public record GetAvailableDeviceFirmwareRequested : IEvent
{
    public AvailableDeviceFirmware Request { get; init; } = new();
}

/// <summary> The firmware available for a device, newest first. </summary>
public record GetAvailableDeviceFirmwareResponse : IEvent
{
    public AvailableDeviceFirmware Response { get; init; } = new();
}
