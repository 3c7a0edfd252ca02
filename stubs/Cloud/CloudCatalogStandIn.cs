// A stand-in for the vendor's cloud GraphQL product and firmware catalog, which can't be reached
// here: it answers the catalog queries from a JSON data file (cloud-catalog.json, or the file named
// by CloudCatalog:DataFile), read once.
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Devices;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;

namespace LensControlService.CloudStandIn;

public sealed class CloudCatalogStandIn : IGraphQlQuery, IHardwareProductDataProvider
{
    public const string DataFileSetting = "CloudCatalog:DataFile";
    private const string DefaultDataFile = "cloud-catalog.json";

    private readonly Lazy<CatalogData> catalog;
    private readonly ILensControlServiceVersion serviceVersion;
    private readonly ILogger<CloudCatalogStandIn> logger;

    public CloudCatalogStandIn(IConfiguration configuration, ILensControlServiceVersion serviceVersion, ILogger<CloudCatalogStandIn> logger)
    {
        this.serviceVersion = serviceVersion;
        this.logger = logger;
        var dataFile = Path.Combine(AppContext.BaseDirectory, configuration[DataFileSetting] ?? DefaultDataFile);
        catalog = new Lazy<CatalogData>(() => Load(dataFile));
    }

    public Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string productName, CancellationToken cancellationToken)
    {
        var product = catalog.Value.Products.FirstOrDefault(p => string.Equals(p.HardwareProduct.Name, productName, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(product is null ? null : new ProductCatalogResponse { HardwareProduct = product.HardwareProduct });
    }

    public Task<List<FirmwareRelease>> GetFirmwareReleasesByComponentsAsync(string lensProductId, List<DeviceComponentInput> components, CancellationToken cancellationToken)
    {
        var releases = FindProduct(lensProductId)?.FirmwareReleases
            .Where(release => release.Components.Any(components.Contains))
            .OrderByDescending(release => release.Version, Comparer<string>.Create((first, second) => VersionsHelper.Compare(first, second)))
            .ToList();
        return Task.FromResult(releases ?? []);
    }

    /// <summary>
    /// The product's catalog data, with its support state for this client's version (its numeric
    /// file version; the product version may carry a source revision).
    /// </summary>
    public Task<HardwareProductData?> GetDataAsync(string lensProductId, CancellationToken cancellationToken)
    {
        var product = FindProduct(lensProductId);
        return Task.FromResult(product is null
            ? null
            : HardwareProductDataProcessor.ProcessProductCatalogResponse(new ProductCatalogResponse { HardwareProduct = product.HardwareProduct }, serviceVersion.Build));
    }

    private CatalogProduct? FindProduct(string lensProductId) =>
        catalog.Value.Products.FirstOrDefault(p => string.Equals(p.LensProductId, lensProductId, StringComparison.OrdinalIgnoreCase));

    private CatalogData Load(string dataFile)
    {
        if (!File.Exists(dataFile))
        {
            logger.LogWarning("Cloud catalog data file {DataFile} not found; the catalog is empty", dataFile);
            return new CatalogData();
        }

        return JsonSerializer.Deserialize<CatalogData>(File.ReadAllText(dataFile), DefaultJsonOptions.Deserialize) ?? new CatalogData();
    }

    private sealed class CatalogData
    {
        public List<CatalogProduct> Products { get; set; } = [];
    }

    private sealed class CatalogProduct
    {
        public string LensProductId { get; set; } = string.Empty;
        public HardwareProduct HardwareProduct { get; set; } = new();
        public List<FirmwareRelease> FirmwareReleases { get; set; } = [];
    }
}

public static class CloudCatalogStandInExtensions
{
    /// <summary> Registers the stand-in as the cloud catalog queries and the product data provider. </summary>
    public static IServiceCollection UseCloudCatalogStandIn(this IServiceCollection services)
    {
        return services.AddSingleton<CloudCatalogStandIn>()
            .AddSingleton<IGraphQlQuery>(provider => provider.GetRequiredService<CloudCatalogStandIn>())
            .AddSingleton<IHardwareProductDataProvider>(provider => provider.GetRequiredService<CloudCatalogStandIn>());
    }
}
