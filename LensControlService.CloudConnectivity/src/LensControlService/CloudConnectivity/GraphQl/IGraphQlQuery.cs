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
    /// The rules document of a product's firmware version (its components and their languages),
    /// or null when the catalog has no such firmware.
    /// </summary>
    Task<FirmwareMetadataRulesResponse?> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string lensProductId, string firmwareVersion, CancellationToken cancellationToken);

    /// <summary>
    /// The firmware releases of a product that contain at least one of the given component
    /// versions, newest first.
    /// </summary>
    Task<List<FirmwareRelease>> GetFirmwareReleasesByComponentsAsync(string lensProductId, List<DeviceComponentInput> components, CancellationToken cancellationToken);

    /// <summary>
    /// The release a product's device should be updated to from its current version (the
    /// recommended one when the target is empty), with the versions to step through.
    /// </summary>
    Task<FirmwareResponse?> GetSteppedFirmwareInfoAsync(string lensProductId, string currentVersion, string targetVersion, CancellationToken cancellationToken);

    /// <summary>
    /// All releases of a product, newest first, and its recommended release.
    /// </summary>
    Task<FirmwareResponse?> GetAllFirmwareVersionsAsync(string lensProductId, CancellationToken cancellationToken);

    /// <summary>
    /// The release of a product with this version.
    /// </summary>
    Task<FirmwareResponse?> GetFirmwareInfoByVersionAsync(string lensProductId, string version, CancellationToken cancellationToken);
}
