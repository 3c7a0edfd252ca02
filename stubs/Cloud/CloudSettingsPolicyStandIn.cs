// A stand-in for the vendor's cloud settings-policy feed, which can't be reached here (and whose link is not
// in the first commit): it delivers the policies of the data file's SettingsPolicies section
// (cloud-catalog.json, or the file named by CloudCatalog:DataFile), each once, when a device it is
// for (by Lens device id) is first seen, as the cloud link would deliver the policies it receives.
using System.Text.Json.Nodes;
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.CloudStandIn;

public sealed class CloudSettingsPolicyStandIn : EventHandlingBackgroundService
{
    private readonly Lazy<List<JsonNode>> policies;
    private readonly HashSet<JsonNode> delivered = [];

    public CloudSettingsPolicyStandIn(ILogger<CloudSettingsPolicyStandIn> logger, IBus eventBus, IConfiguration configuration)
        : base(logger, nameof(CloudSettingsPolicyStandIn), eventBus)
    {
        var dataFile = Path.Combine(AppContext.BaseDirectory, configuration[CloudCatalogStandIn.DataFileSetting] ?? "cloud-catalog.json");
        policies = new(() => File.Exists(dataFile)
            ? [.. JsonNode.Parse(File.ReadAllText(dataFile))?["SettingsPolicies"]?.AsArray().OfType<JsonNode>() ?? []]
            : []);
        subscription.RegisterBlocking<DeviceAttached>(attached => DeliverPolicies(attached.Properties))
            .RegisterBlocking<DeviceUpdated>(updated => DeliverPolicies(updated.Properties))
            .RegisterBlocking<DevicesEnumerated>(enumerated => enumerated.DevicesProperties.ToList().ForEach(DeliverPolicies));
    }

    private void DeliverPolicies(DeviceData device)
    {
        if (string.IsNullOrEmpty(device.LensDeviceId))
        {
            return;
        }

        foreach (var policy in policies.Value.Where(policy => !delivered.Contains(policy)
            && (policy["Input"]?["DeviceIds"]?.AsArray() ?? []).Any(id => string.Equals((string?)id, device.LensDeviceId, StringComparison.OrdinalIgnoreCase))))
        {
            delivered.Add(policy);
            logger.LogInformation("[{DeviceId}] Delivering a cloud policy", device.DeviceId);
            subscription.Publish(new DevicePolicyUpdateReceived { Policy = policy.ToJsonString() });
        }
    }
}

public static class CloudSettingsPolicyStandInExtensions
{
    /// <summary> Registers the stand-in as the source of the cloud's device settings policies. </summary>
    public static IServiceCollection UseCloudSettingsPolicyStandIn(this IServiceCollection services)
    {
        return services.AddHostedService<CloudSettingsPolicyStandIn>();
    }
}
