/*
 * Carries a requested firmware update: target version, archive location and stepped versions, each
 * defaulting to empty rather than null.
 */
using System.Collections.Generic;

namespace LensControlService.Utilities;

public record FirmwareUpdateRequestedData
{
    public string Version { get; set; } = string.Empty;

    public string ArchiveUrl { get; set; } = string.Empty;

    public List<string> SteppedVersionsList { get; set; } = new List<string>();

    public string IsExplicitVersion { get; set; } = string.Empty;
}
