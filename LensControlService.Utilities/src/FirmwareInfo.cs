namespace LensControlService.Utilities;

/// <summary>
/// A firmware or software release of a product as the cloud lists it: its id, version, archive
/// URL and release notes.
/// </summary>
public class FirmwareInfo
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
}

/// <summary>
/// The release to update to from a current version, and the versions to step through on the way;
/// empty fields when there is none.
/// </summary>
public class SteppedFirmwareInfo
{
    public string Id { get; set; } = string.Empty;
    public string ProductSoftwareVersion { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    public List<string> SteppedVersionList { get; set; } = [];
}

/// <summary> Guards the Lens Desktop registration state of the DFU availability service. </summary>
public class LDRegistrationLock
{
}
