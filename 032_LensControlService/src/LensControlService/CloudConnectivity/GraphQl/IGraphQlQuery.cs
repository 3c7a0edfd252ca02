using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// Queries to the cloud's product and firmware catalog.
/// </summary>
public interface IGraphQlQuery
{
    /// <summary>
    /// The catalog entry of a product by its name, or null when the catalog has none.
    /// </summary>
    Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string productName, CancellationToken cancellationToken);

    /// <summary>
    /// The firmware releases of a product that contain at least one of the given component
    /// versions, newest first.
    /// </summary>
    Task<List<FirmwareRelease>> GetFirmwareReleasesByComponentsAsync(string lensProductId, List<DeviceComponentInput> components, CancellationToken cancellationToken);
}
