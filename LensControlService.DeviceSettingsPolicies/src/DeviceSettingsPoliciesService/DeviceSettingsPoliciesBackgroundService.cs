/*
 * Hosts the device settings policy processor and feeds it bus events. Attach, update and
 * enumeration events fill the processor's lookup from lens device id to device id. A policy update
 * hands the raw policy string to the processor, which uses that lookup to find target devices, so
 * a policy for a device not yet reported has nowhere to go.
 */
namespace LensControlService.DeviceSettingsPoliciesService;

using System.Text.Json;
using Events;
using Interfaces;
using Microsoft.Extensions.Logging;

public sealed class DeviceSettingsPoliciesBackgroundService : EventHandlingBackgroundService
{
    private readonly DeviceSettingsPolicyProcessor deviceSettingsProcessor;

    public DeviceSettingsPoliciesBackgroundService(
        ILogger<DeviceSettingsPoliciesBackgroundService> logger,
        ILoggerFactory loggerFactory,
        IBus eventBus,
        IFileSystem fileSystem)
        : base(logger, nameof(DeviceSettingsPoliciesBackgroundService), eventBus)
    {
        subscription
            .RegisterBlocking<DevicePolicyUpdateReceived>(HandleDevicePolicyUpdateReceived)
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated);

        // The processor shares the subscription these handlers were registered on, so the setting
        // and reset requests it publishes go out on that same bus.
        deviceSettingsProcessor = new(loggerFactory.CreateLogger<DeviceSettingsPolicyProcessor>(), subscription, fileSystem);
    }

    private void HandleDevicePolicyUpdateReceived(DevicePolicyUpdateReceived devicePolicyUpdateReceived) => deviceSettingsProcessor.Process(devicePolicyUpdateReceived.Policy);

    private void HandleDeviceAttached(DeviceAttached deviceAttached) => deviceSettingsProcessor.AddOrUpdateDevice(deviceAttached.Properties.LensDeviceId, deviceAttached.Properties.DeviceId);

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated) => deviceSettingsProcessor.AddOrUpdateDevice(deviceUpdated.Properties.LensDeviceId, deviceUpdated.Properties.DeviceId);

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (var device in devicesEnumerated.DevicesProperties)
        {
            deviceSettingsProcessor.AddOrUpdateDevice(device.LensDeviceId, device.DeviceId);
        }
    }
}
