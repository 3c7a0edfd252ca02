using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// Finds the cloud firmware release a device runs from the versions of its components: the
/// release whose set id is the device's, else the release sharing the most component versions.
/// </summary>
public class FuzzyCloudFirmwareMatcher
{
    private readonly ILogger logger;
    private readonly IGraphQlQuery graphQlQuery;

    public FuzzyCloudFirmwareMatcher(ILogger logger, IGraphQlQuery graphQlQuery)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
    }

    /// <summary>
    /// Returns the matched release version, or null when no release shares a component version.
    /// </summary>
    public async Task<string?> GetFirmwareVersionAsync(string lensProductId, List<DeviceComponentInput> components, string firmwareVersion,
        FirmwareComponentsVersions componentsVersions, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(lensProductId) || components.Count == 0)
        {
            return null;
        }

        var releases = await graphQlQuery.GetFirmwareReleasesByComponentsAsync(lensProductId, components, cancellationToken);
        var exactRelease = releases.FirstOrDefault(release =>
            !string.IsNullOrWhiteSpace(componentsVersions.SetId) && release.Version == componentsVersions.SetId);
        if (exactRelease is not null)
        {
            return exactRelease.Version;
        }

        // The newest of the releases with the most equal components wins.
        var bestRelease = releases
            .Select(release => (release, matches: release.Components.Count(component => components.Contains(component))))
            .Where(candidate => candidate.matches > 0)
            .OrderByDescending(candidate => candidate.matches)
            .Select(candidate => candidate.release)
            .FirstOrDefault();

        logger.LogDebug("Firmware of {LensProductId} ({FirmwareVersion}) matched to cloud release {Release}", lensProductId,
            firmwareVersion, bestRelease?.Version ?? "none");
        return bestRelease?.Version;
    }
}
