namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The answer of the product catalog query.
/// </summary>
public class ProductCatalogResponse
{
    public HardwareProduct HardwareProduct { get; set; } = new();
}

public class HardwareProduct
{
    public string Name { get; set; } = string.Empty;
    public HardwareProductMetadata? Metadata { get; set; }
    public ProductImages ProductImages { get; set; } = new();
    public HardwareModel HardwareModel { get; set; } = new();
    public SoftwareReleases? SoftwareReleases { get; set; }
    public ProductSoftware? AvailableProductSoftware { get; set; }
}

public class HardwareProductMetadata
{
    public string? QuickStartUrl { get; set; }
    public string? UserGuideUrl { get; set; }
}

/// <summary>
/// One component version, as the firmware queries take and return them; compared by value.
/// </summary>
public record DeviceComponentInput
{
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
}

/// <summary>
/// A firmware release of a product with the versions of its components.
/// </summary>
public class FirmwareRelease
{
    public string Version { get; set; } = string.Empty;
    public List<DeviceComponentInput> Components { get; set; } = [];
}

/// <summary>
/// The state of a device in the cloud's device records.
/// </summary>
public enum DeviceState
{
    Online,
    Offline,
}
