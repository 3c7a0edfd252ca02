using System.Collections.Immutable;
using LensControlService.Utilities;

// Requests and answers about the device library and the device list, which the devices part and the
// client API exchange.
namespace LensControlService.Events.Devices;

/// <summary> The device library started; Version is its version. </summary>
public record DeviceLibraryLoaded : IEvent
{
    public string Version { get; init; } = string.Empty;
}

public record DeviceLibraryLogRequested : IEvent;

/// <summary> The device library's log file and level. </summary>
public record DeviceLibraryLogRetrieved : IEvent
{
    public string Path { get; init; } = string.Empty;
    public int LogLevel { get; init; }
}

/// <summary> Sets the device library's log file and level. </summary>
public record DeviceLibrarySetLogRequested : IEvent
{
    public string Path { get; init; } = string.Empty;
    public int LogLevel { get; init; }
}

/// <summary> A device left the list of historical devices. </summary>
public record HistoricalDeviceRemoved : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> A device was deleted from the device list on request. </summary>
public record DeviceDeleted : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Asks to drop all historical devices. </summary>
public record DeviceListCleanupRequested : IEvent;

/// <summary> The device list after the historical devices were dropped. </summary>
public record DeviceListCleaned : IEvent
{
    public IImmutableList<DeviceData> DevicesProperties { get; set; } = ImmutableList<DeviceData>.Empty;
}

/// <summary> Asks to delete one historical device. </summary>
public record DeviceRemovalRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Asks to restart a device. </summary>
public record DeviceRebootRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Asks to make a device the primary call-control device. </summary>
public record SetPrimaryDeviceRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Asks the device library which device is the primary call-control device. </summary>
public record GetPrimaryDeviceRequested : IEvent;
