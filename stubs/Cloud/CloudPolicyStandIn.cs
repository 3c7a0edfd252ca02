// Part of the cloud catalog stand-in (stubs/Cloud): the cloud's policy feed, which can't be reached
// here, is stood in for by the policies of the data file: each attached device of a product with
// a Policy gets it as the cloud sends it on the device's registration.
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.CloudStandIn;

/// <summary> Publishes the data file's update policy of each attached device's product. </summary>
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

    private void SendPolicy(DeviceData device)
    {
        if (!device.Attached || catalog.FindPolicy(device.LensProductId) is not { } policy)
        {
            return;
        }

        subscription.Publish(new PoliciesUpdatePostponeChanged
        {
            DeviceId = device.DeviceId,
            LensDeviceId = device.LensDeviceId,
            AllowUpdatePostponeTimes = policy.AllowUpdatePostponeTimes,
            UseLatest = policy.UseLatest,
            Version = policy.Version,
        });
    }
}
