using System.Collections.Immutable;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Events;

/// <summary> Asks for one MTR application setting by name. </summary>
public record MtrSettingValueRequested : IEvent
{
    public string Name { get; init; } = string.Empty;
}

/// <summary> All MTR application settings with their values. </summary>
public record MtrSettingsRead : IEvent
{
    public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
}

/// <summary> One MTR application setting with its value. </summary>
public record MtrSettingValueRead : IEvent
{
    public Setting Setting { get; init; } = new();
}

/// <summary> The outcome of a change of an MTR application setting; ErrorDesc is empty on success. </summary>
public record MtrSettingUpdated : IEvent
{
    public string Name { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
}
