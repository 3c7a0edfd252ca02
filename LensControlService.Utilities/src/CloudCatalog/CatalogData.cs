namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

// The parts of the cloud product catalog that a device's properties carry; DeviceData holds them,
// so they sit here, below the cloud part.

/// <summary>
/// The product images of a device model, as catalog edges.
/// </summary>
public class ProductImages
{
    public IEnumerable<ProductImageEdge> Edges { get; set; } = [];
}

public class ProductImageEdge
{
    public ProductImage? Node { get; set; }
}

public class ProductImage
{
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// The catalog's dates of a device model and the client versions that support it.
/// </summary>
public class HardwareModel
{
    public DateTime? LaunchDate { get; set; }
    public DateTime? EndOfLifeDate { get; set; }
    public IEnumerable<SupportedByClient>? SupportedByClients { get; set; }
}

public class SupportedByClient
{
    public string Version { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
}

/// <summary>
/// Whether this client supports the device, and the client version it needs.
/// </summary>
public class SupportData
{
    public string Version { get; set; } = string.Empty;
    public DeviceSupportState State { get; set; }
}

public enum DeviceSupportState
{
    Supported,
    EndOfLife,
    ComingSoon,
    Obsolete,
}
