/*
 * Per-device entries, each a pid with a maximum version string, bound from configuration.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public record SilentAudio
{
    public string Pid { get; set; } = string.Empty;
    public string MaxVersion { get; set; } = string.Empty;
}

public class SilentAudioOptions
{
    public List<SilentAudio> DevicesData { get; set; }
}
