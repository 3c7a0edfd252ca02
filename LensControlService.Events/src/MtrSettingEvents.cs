namespace LensControlService.Events;

/// <summary> Asks to change an MTR application setting. </summary>
public record MtrSettingUpdateRequested : IEvent
{
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

/// <summary> Asks for the MTR application settings. </summary>
public record MtrSettingsRequested : IEvent;
