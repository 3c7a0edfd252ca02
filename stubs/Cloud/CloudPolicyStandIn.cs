// A stand-in for the vendor's cloud policy feed, which can't be reached here (and whose link is not
// in the first commit): it delivers the policies of the data file's Policies section
// (cloud-catalog.json, or the file named by CloudCatalog:DataFile) once the devices are enumerated,
// as the cloud link would deliver the policies it receives.
using System.Text.Json.Nodes;
using LensControlService.Events;

namespace LensControlService.CloudStandIn;

public sealed class CloudPolicyStandIn : EventHandlingBackgroundService
{
    private readonly string dataFile;
    private int delivered;

    public CloudPolicyStandIn(ILogger<CloudPolicyStandIn> logger, IBus eventBus, IConfiguration configuration)
        : base(logger, nameof(CloudPolicyStandIn), eventBus)
    {
        dataFile = Path.Combine(AppContext.BaseDirectory, configuration[CloudCatalogStandIn.DataFileSetting] ?? "cloud-catalog.json");
        subscription.RegisterBlocking<DevicesEnumerated>(_ => DeliverPolicy());
    }

    private void DeliverPolicy()
    {
        if (Interlocked.Exchange(ref delivered, 1) == 1 || !File.Exists(dataFile))
        {
            return;
        }

        foreach (var policy in JsonNode.Parse(File.ReadAllText(dataFile))?["Policies"]?.AsArray() ?? [])
        {
            logger.LogInformation("Delivering a cloud policy of {DataFile}", dataFile);
            subscription.Publish(new DevicePolicyUpdateReceived { Policy = policy!.ToJsonString() });
        }
    }
}

public static class CloudPolicyStandInExtensions
{
    /// <summary> Registers the stand-in as the source of the cloud's device policies. </summary>
    public static IServiceCollection UseCloudPolicyStandIn(this IServiceCollection services)
    {
        return services.AddHostedService<CloudPolicyStandIn>();
    }
}
