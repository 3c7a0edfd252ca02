namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The answer of the firmware and software release queries: a product's releases and its
/// recommended one, or the stepped path from a current version.
/// </summary>
public class FirmwareResponse
{
    public HardwareProduct? HardwareProduct { get; set; }
    public GetSteppedProductSoftwareByDeviceId? GetSteppedProductSoftwareByDeviceId { get; set; }
}

public class SoftwareReleases
{
    public List<Edge> Edges { get; set; } = [];
}

public class Edge
{
    public Node? Node { get; set; }
}

/// <summary> A release of a product's software. </summary>
public class Node
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public ProductBuild? ProductBuild { get; set; }
}

/// <summary> The release to install from a current version and the versions to step through. </summary>
public class GetSteppedProductSoftwareByDeviceId
{
    public ProductSoftware? ProductSoftware { get; set; }
    public List<string> SteppedUpgradeVersionList { get; set; } = [];
}

public class ProductSoftware
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public ProductBuild? ProductBuild { get; set; }
}

/// <summary> The build of a release: its version, the archive to install and its rules. </summary>
public class ProductBuild
{
    public string Version { get; set; } = string.Empty;
    public string ArchiveUrl { get; set; } = string.Empty;
    public Rules? Rules { get; set; }
}

public class Rules
{
    public string ReleaseNotes { get; set; } = string.Empty;
}
