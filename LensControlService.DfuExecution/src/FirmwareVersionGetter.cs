/*
 * Queries a GraphQL backend for lens firmware releases and flattens the responses into
 * SteppedFirmwareInfo or FirmwareInfo objects. Each public method logs its inputs and issues one
 * query through IGraphQlQuery with a new 30-second cancellation token. It then passes the response
 * to a static mapper. The mappers put empty strings and empty lists in place of any missing node.
 * Every exception is caught, logged and turned into an empty result, so callers see a failure only
 * as empty fields.
 */
using Microsoft.Extensions.Logging;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution
{
    public class FirmwareVersionGetter(ILogger<FirmwareVersionGetter> logger, IGraphQlQuery graphQlQuery) : IFirmwareVersionGetter
    {
        readonly ILogger<FirmwareVersionGetter> logger = logger;
        readonly IGraphQlQuery graphQlQuery = graphQlQuery;
        /// <summary>
        /// Used by CreateTimeoutToken for every query, so a query that honours its token is
        /// cancelled after 30 seconds and ends in the catch block's empty result.
        /// </summary>
        static readonly TimeSpan defaultTimeout = TimeSpan.FromSeconds(30);
    
        public async Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(string lensProductId, string currentFirmwareVersion)
        {
            logger.LogDebug("TryGetNewerSteppedFirmwareVersion() lensProductId: {LensProductId}, currentFirmwareVersion: {CurrentFirmwareVersion}", lensProductId, currentFirmwareVersion);
            try {
                // Unlike the stepped path in GetFirmwareInfoByVersion, no target version is given
                // here; an empty string is passed in its place.
                FirmwareResponse? response = await graphQlQuery.GetSteppedFirmwareInfoAsync(lensProductId, currentFirmwareVersion, string.Empty, CreateTimeoutToken());
                logger.LogDebug("Got response from GetSteppedFirmwareInfoAsync()");
                // A null response, or one without GetSteppedProductSoftwareByDeviceId, maps to an
                // object whose strings are empty and whose SteppedVersionList is empty.
                return MapToSteppedFirmwareInfo(response?.GetSteppedProductSoftwareByDeviceId);
            } catch (Exception ex) {
                logger.LogError(ex, "Error in TryGetNewerSteppedFirmwareVersion()");
                return new SteppedFirmwareInfo();
            }
        }

        /// <summary>
        /// Returns the release list together with the AvailableProductSoftware version. On error
        /// both are empty, which looks the same as a product with no releases.
        /// </summary>
        public async Task<(List<FirmwareInfo> firmwareList, string currentFirmwareVersion)> GetAvailableFirmwareVersions(string lensProductId)
        {
            logger.LogDebug("GetAvailableFirmwareVersions() lensProductId: {LensProductId}", lensProductId);
            try {
                FirmwareResponse? response = await graphQlQuery.GetAllFirmwareVersionsAsync(lensProductId, CreateTimeoutToken());
                logger.LogDebug("Got response from GetAllFirmwareVersionsAsync()");
                // Any null link in the chain gives an empty list instead of null; otherwise each
                // edge becomes one FirmwareInfo, in response order.
                var firmwareList = response?.HardwareProduct?.SoftwareReleases?.Edges?.Select(MapToFirmwareInfo).ToList()
                    ?? [];
                var currentFirmwareVersion = response?.HardwareProduct?.AvailableProductSoftware?.Version ?? string.Empty;
                return (firmwareList, currentFirmwareVersion);
            } catch (Exception ex) {
                logger.LogError(ex, "Error in GetAvailableFirmwareVersions()");
                return ([], string.Empty);
            }
        }
        /// <summary>
        /// With isDirectVersionLookup true, only firmwareVersion is looked up and targetVersion is
        /// ignored. With false, the stepped query gets both versions.
        /// </summary>
        public async Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion, string targetVersion, bool isDirectVersionLookup = false)
        {
            logger.LogDebug("GetFirmwareInfoByVersion() lensProductId: {LensProductId}, firmwareVersion: {FirmwareVersion}, targetVersion: {TargetVersion}, isDirectVersionLookup: {IsDirectVersionLookup}", lensProductId, firmwareVersion, targetVersion, isDirectVersionLookup);
            try {
                if (isDirectVersionLookup) {
                    // Use regular GetFirmwareInfoByVersionAsync for direct version lookup (no stepped upgrades)
                    var directResponse = await graphQlQuery.GetFirmwareInfoByVersionAsync(lensProductId, firmwareVersion, CreateTimeoutToken());
                    logger.LogDebug("Received direct firmware info for Lens product id: {LensProductId}", lensProductId);
                    // Only the first edge is used, and no edges gives an empty
                    // SteppedFirmwareInfo. ProductSoftwareVersion and SteppedVersionList are not
                    // assigned on this path.
                    return directResponse?.HardwareProduct?.SoftwareReleases?.Edges?.Select(MapEdgeToSteppedFirmwareInfo).FirstOrDefault()
                        ?? new SteppedFirmwareInfo();
                } else {
                    // Use stepped upgrade path for standard upgrades
                    var response = await graphQlQuery.GetSteppedFirmwareInfoAsync(lensProductId, firmwareVersion, targetVersion, CreateTimeoutToken());
                    logger.LogDebug("Received stepped firmware info for Lens product id: {LensProductId}", lensProductId);
                    return MapToSteppedFirmwareInfo(response?.GetSteppedProductSoftwareByDeviceId);
                }
            } catch (Exception ex) {
                logger.LogError(ex, "Error in GetFirmwareInfoByVersion()");
                return new SteppedFirmwareInfo();
            }
        }
        /// <summary>
        /// Each call builds its own source, so every query gets the full timeout no matter how long
        /// earlier queries took.
        /// </summary>
        static CancellationToken CreateTimeoutToken()
        {
            var cts = new CancellationTokenSource();
            cts.CancelAfter(defaultTimeout);
            return cts.Token;
        }
        
        
        /// <summary>
        /// Does the same field mapping as MapToFirmwareInfo but into SteppedFirmwareInfo, so the
        /// direct lookup returns the same type as the stepped path.
        /// </summary>
        static SteppedFirmwareInfo MapEdgeToSteppedFirmwareInfo(Edge edge)
        {
            Node? node = edge?.Node;
            return new SteppedFirmwareInfo {
                Id = node?.Id ?? string.Empty,
                Version = node?.Version ?? string.Empty,
                Url = node?.ProductBuild?.ArchiveUrl ?? string.Empty,
                ReleaseNotes = node?.ProductBuild?.Rules?.ReleaseNotes ?? string.Empty
            };
        }
        
    /// <summary>
    /// Version comes from the product build, while Id and ProductSoftwareVersion come from the
    /// product software record one level up.
    /// </summary>
    static SteppedFirmwareInfo MapToSteppedFirmwareInfo(GetSteppedProductSoftwareByDeviceId? stepped)
        {
            ProductBuild? productBuild = stepped?.ProductSoftware?.ProductBuild;
            return new SteppedFirmwareInfo {
                Id = stepped?.ProductSoftware?.Id ?? string.Empty,
                ProductSoftwareVersion = stepped?.ProductSoftware?.Version ?? string.Empty,
                Version = productBuild?.Version ?? string.Empty,
                Url = productBuild?.ArchiveUrl ?? string.Empty,
                ReleaseNotes = productBuild?.Rules?.ReleaseNotes ?? string.Empty,
                SteppedVersionList = stepped?.SteppedUpgradeVersionList ?? []
            };
        }

        /// <summary>
        /// A null edge or node gives a FirmwareInfo with all four fields empty.
        /// </summary>
        static FirmwareInfo MapToFirmwareInfo(Edge edge)
        {
            Node? node = edge?.Node;
            return new FirmwareInfo {
                Id = node?.Id ?? string.Empty,
                Version = node?.Version ?? string.Empty,
                Url = node?.ProductBuild?.ArchiveUrl ?? string.Empty,
                ReleaseNotes = node?.ProductBuild?.Rules?.ReleaseNotes ?? string.Empty
            };
        }
    }
}
