// Part of the cloud catalog stand-in (stubs/Cloud): the cloud's policy feed, which can't be reached
// here, is stood in for by the policies of the data file: each attached device of a product with
// a Policy gets it as the cloud sends it on the device's registration, and each software product
// with an ApplicationId and a Policy is registered as an application, which then gets its policy.
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.CloudStandIn;

/// <summary> Publishes the data file's update policy of each attached device's product and of each application. </summary>
public sealed class CloudPolicyStandIn : EventHandlingBackgroundService
{
    private readonly CloudCatalogStandIn catalog;

    public CloudPolicyStandIn(ILogger<CloudPolicyStandIn> logger, IBus eventBus, CloudCatalogStandIn catalog)
        : base(logger, nameof(CloudPolicyStandIn), eventBus)
    {
        this.catalog = catalog;
        subscription.RegisterBlocking<DevicesEnumerated>(enumerated => { foreach (var device in enumerated.DevicesProperties) SendPolicy(device); })
            .RegisterBlocking<DeviceAttached>(attached => SendPolicy(attached.Properties));
    }

    /// <summary> Registers the applications with the cloud, which then sends each its policy, addressed to its cloud id. </summary>
    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        foreach (var (applicationId, component, policy) in catalog.FindApplicationPolicies())
        {
            logger.LogInformation("Registering application {Component} with the cloud as {ApplicationId}", component, applicationId);
            subscription.Publish(new ApplicationDeviceRegistered { ApplicationId = applicationId, Component = component });
            Publish(policy, applicationId, applicationId, applicationId);
        }

        return Task.CompletedTask;
    }

    private void SendPolicy(DeviceData device)
    {
        if (device.Attached && catalog.FindPolicy(device.LensProductId) is { } policy)
        {
            Publish(policy, device.DeviceId, device.LensDeviceId, string.Empty);
        }
    }

    private void Publish(CatalogPolicy policy, string deviceId, string lensDeviceId, string applicationDeviceId)
    {
        subscription.Publish(new PoliciesUpdatePostponeChanged
        {
            DeviceId = deviceId,
            LensDeviceId = lensDeviceId,
            ApplicationDeviceId = applicationDeviceId,
            AllowUpdatePostponeTimes = policy.AllowUpdatePostponeTimes,
            UseLatest = policy.UseLatest,
            Version = policy.Version,
        });
    }
}
