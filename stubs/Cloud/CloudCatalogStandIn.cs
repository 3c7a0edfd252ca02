// A stand-in for the vendor's cloud GraphQL product and firmware catalog, which can't be reached
// here: it answers the catalog queries and the firmware and software release queries from a JSON
// data file (cloud-catalog.json, or the file named by CloudCatalog:DataFile), read once, and serves
// the release files it names from this machine (CloudFileServer).
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Devices;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;

namespace LensControlService.CloudStandIn;

public sealed class CloudCatalogStandIn : IGraphQlQuery, IHardwareProductDataProvider
{
    public const string DataFileSetting = "CloudCatalog:DataFile";
    private const string DefaultDataFile = "cloud-catalog.json";

    private readonly Lazy<CatalogData> catalog;
    private readonly ILensControlServiceVersion serviceVersion;
    private readonly ILogger<CloudCatalogStandIn> logger;

    private readonly CloudFileServer fileServer;

    public CloudCatalogStandIn(IConfiguration configuration, ILensControlServiceVersion serviceVersion, ILogger<CloudCatalogStandIn> logger, CloudFileServer fileServer)
    {
        this.serviceVersion = serviceVersion;
        this.logger = logger;
        this.fileServer = fileServer;
        var dataFile = Path.Combine(AppContext.BaseDirectory, configuration[DataFileSetting] ?? DefaultDataFile);
        catalog = new Lazy<CatalogData>(() => Load(dataFile));
    }

    /// <summary>
    /// The release to install from the current version toward the target (the newest release when
    /// the target is empty), with the versions to step through: a release that requires an older
    /// one first is reached through it. None when the target is not newer than the current version.
    /// </summary>
    public Task<FirmwareResponse?> GetSteppedFirmwareInfoAsync(string lensProductId, string currentVersion, string targetVersion, CancellationToken cancellationToken)
    {
        var releases = FindProduct(lensProductId)?.Releases ?? [];
        var target = string.IsNullOrEmpty(targetVersion) ? Newest(releases) : Find(releases, targetVersion);
        var stepped = new GetSteppedProductSoftwareByDeviceId();
        if (target is not null && (string.IsNullOrEmpty(currentVersion) || VersionsHelper.Compare(target.Version, currentVersion) > 0))
        {
            var steps = new List<string> { target.Version };
            for (var step = target;
                 !string.IsNullOrEmpty(currentVersion) && !string.IsNullOrEmpty(step.RequiresVersion) && VersionsHelper.Compare(currentVersion, step.RequiresVersion) < 0
                     && Find(releases, step.RequiresVersion) is { } required;
                 step = required)
            {
                steps.Insert(0, required.Version);
            }

            var first = Find(releases, steps[0])!;
            stepped.ProductSoftware = new ProductSoftware { Id = first.Id, Version = first.Version, ProductBuild = Build(first) };
            stepped.SteppedUpgradeVersionList = steps;
        }

        return Task.FromResult<FirmwareResponse?>(new FirmwareResponse { GetSteppedProductSoftwareByDeviceId = stepped });
    }

    public Task<FirmwareResponse?> GetAllFirmwareVersionsAsync(string lensProductId, CancellationToken cancellationToken)
    {
        var releases = FindProduct(lensProductId)?.Releases ?? [];
        var newest = Newest(releases);
        return Task.FromResult<FirmwareResponse?>(Answer(releases.OrderByDescending(r => r.Version, VersionOrder),
            newest is null ? null : new ProductSoftware { Id = newest.Id, Version = newest.Version, ProductBuild = Build(newest) }));
    }

    public Task<FirmwareResponse?> GetFirmwareInfoByVersionAsync(string lensProductId, string version, CancellationToken cancellationToken)
    {
        var release = Find(FindProduct(lensProductId)?.Releases ?? [], version);
        return Task.FromResult<FirmwareResponse?>(Answer(release is null ? [] : [release], null));
    }

    /// <summary> The update policy of a product's devices, if the data file gives one. </summary>
    public CatalogPolicy? FindPolicy(string lensProductId) => string.IsNullOrEmpty(lensProductId) ? null : FindProduct(lensProductId)?.Policy;

    /// <summary> The products with an ApplicationId and a Policy: the applications the cloud registers. </summary>
    public IEnumerable<(string ApplicationId, string Component, CatalogPolicy Policy)> FindApplicationPolicies() =>
        catalog.Value.Products.Where(p => !string.IsNullOrEmpty(p.ApplicationId) && p.Policy is not null)
            .Select(p => (p.ApplicationId, p.LensProductId, p.Policy!));

    private static readonly Comparer<string> VersionOrder = Comparer<string>.Create((first, second) => VersionsHelper.Compare(first, second));

    private static CatalogRelease? Newest(List<CatalogRelease> releases) => releases.OrderByDescending(r => r.Version, VersionOrder).FirstOrDefault();

    private static CatalogRelease? Find(List<CatalogRelease> releases, string version) =>
        releases.FirstOrDefault(r => VersionsHelper.TrimPrecedingLetterVFromVersionString(r.Version) == VersionsHelper.TrimPrecedingLetterVFromVersionString(version));

    private FirmwareResponse Answer(IEnumerable<CatalogRelease> releases, ProductSoftware? recommended) => new()
    {
        HardwareProduct = new HardwareProduct
        {
            SoftwareReleases = new SoftwareReleases { Edges = [.. releases.Select(r => new Edge { Node = new Node { Id = r.Id, Version = r.Version, ProductBuild = Build(r) } })] },
            AvailableProductSoftware = recommended,
        },
    };

    private ProductBuild Build(CatalogRelease release) => new()
    {
        Version = release.Version,
        ArchiveUrl = fileServer.UrlOf(release.File),
        Rules = new Rules { ReleaseNotes = release.ReleaseNotes },
    };

    public Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string productName, CancellationToken cancellationToken)
    {
        var product = catalog.Value.Products.FirstOrDefault(p => string.Equals(p.HardwareProduct.Name, productName, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(product is null ? null : new ProductCatalogResponse { HardwareProduct = product.HardwareProduct });
    }

    /// <summary>
    /// The languages of a product's firmware version, from the data file's Languages section, as
    /// the components of one release's rules document.
    /// </summary>
    public Task<FirmwareMetadataRulesResponse?> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string lensProductId, string firmwareVersion, CancellationToken cancellationToken)
    {
        var languages = catalog.Value.Languages.FirstOrDefault(l =>
            string.Equals(l.LensProductId, lensProductId, StringComparison.OrdinalIgnoreCase) && l.FirmwareVersion == firmwareVersion);
        return Task.FromResult(languages is null ? null : new FirmwareMetadataRulesResponse
        {
            HardwareProduct = new()
            {
                SoftwareReleases = new()
                {
                    Edges = [new() { Node = new() { ProductBuild = new() { Rules = new() { Document = new()
                    {
                        Components = [.. languages.LanguageIds.Select(id => new FirmwareMetadataRulesResponse.RulesComponent { LanguageId = id })],
                    } } } } }],
                },
            },
        });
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
        public List<CatalogLanguages> Languages { get; set; } = [];
        public List<CatalogProduct> Products { get; set; } = [];
    }

    private sealed class CatalogLanguages
    {
        public string LensProductId { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public List<LanguageCode> LanguageIds { get; set; } = [];
    }

    private sealed class CatalogProduct
    {
        public string LensProductId { get; set; } = string.Empty;
        public string ApplicationId { get; set; } = string.Empty;
        public HardwareProduct HardwareProduct { get; set; } = new();
        public List<FirmwareRelease> FirmwareReleases { get; set; } = [];
        public List<CatalogRelease> Releases { get; set; } = [];
        public CatalogPolicy? Policy { get; set; }
    }

    /// <summary> A firmware or software release: its file among the served files and the version it needs first. </summary>
    private sealed class CatalogRelease
    {
        public string Id { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string File { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        public string RequiresVersion { get; set; } = string.Empty;
    }
}

/// <summary> The update policy the cloud gives a product's devices. </summary>
public sealed class CatalogPolicy
{
    public int AllowUpdatePostponeTimes { get; set; } = -1;
    public bool? UseLatest { get; set; }
    public string Version { get; set; } = string.Empty;
}

public static class CloudCatalogStandInExtensions
{
    /// <summary>
    /// Registers the stand-in as the cloud catalog queries and the product data provider, with its
    /// file server; UseCloudPolicyStandIn adds its policy feed.
    /// </summary>
    public static IServiceCollection UseCloudCatalogStandIn(this IServiceCollection services)
    {
        return services.AddSingleton<CloudFileServer>()
            .AddSingleton<CloudCatalogStandIn>()
            .AddSingleton<IGraphQlQuery>(provider => provider.GetRequiredService<CloudCatalogStandIn>())
            .AddSingleton<IHardwareProductDataProvider>(provider => provider.GetRequiredService<CloudCatalogStandIn>());
    }

    public static IServiceCollection UseCloudPolicyStandIn(this IServiceCollection services)
    {
        return services.AddHostedService<CloudPolicyStandIn>();
    }
}
