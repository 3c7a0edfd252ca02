using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Changes the admin password and, first, the device's "Simple Password Value" flag, reporting the
/// outcome as DevicePasswordChangedReceived.
/// </summary>
internal class ChangeDevicePasswordAdminSettingConfig : SettingConfigBase
{
    private const string BooleanType = "boolean";

    private const string BoolType = "bool";

    private const string WeakPasswordSettingName = "weakPassword";

    private readonly ISubscription subscription;

    public IDeviceOperations DeviceOperations { get; }

    internal ChangeDevicePasswordAdminSettingConfig(string settingName, IDeviceOperations deviceOperations,
        ISubscription subscription) : base(settingName)
    {
        DeviceOperations = deviceOperations;
        this.subscription = subscription;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        return await Task.FromResult(new Setting { Name = SettingName });
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings,
        bool includesCurrentValues)
    {
        // Only RALLY_BAR devices that report "Simple Password Value" get this setting re-added in
        // the list.
        if (device.DeviceType != DeviceType.RALLY_BAR) return;


        var childDevice = existingSettings.FirstOrDefault(x => x.Name == "Simple Password Value");

        if (childDevice == null) return;

        // Remove existing for override
        existingSettings.RemoveAll(x => x.Name == SettingName);

        // Add with new Settings
        existingSettings.Add(new Setting { Name = SettingName });
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        try
        {
            // A request without compound values is treated as success with nothing sent and no
            // event published.
            if (data.SettingValueCompound == null) return true;

            // Works on a copy so removing the weakPassword entry leaves the caller's request
            // unchanged.
            var localCopyValuesCompound = data.SettingValueCompound.ToList();
            var weakPassValueCompound = localCopyValuesCompound.FirstOrDefault(x =>
                (x.Type == BooleanType || x.Type == BoolType) &&
                x.Name == WeakPasswordSettingName);

            if (weakPassValueCompound is not null) localCopyValuesCompound.Remove(weakPassValueCompound);

            // The flag takes the value of the boolean weakPassword entry, and is false without one.
            await DeviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = "Simple Password Value",
                SettingValue = bool.TryParse(weakPassValueCompound?.Value?.ToString(), out var weakPassword) && weakPassword
            }, cancellationToken);

            // The password request is forwarded unchanged except for the weakPassword entry.
            await DeviceOperations.SetSettingAsync(data with
            {
                SettingValueCompound = localCopyValuesCompound
            }, cancellationToken);

            subscription.Publish(new DevicePasswordChangedReceived
            {
                DeviceId = device.DeviceId,
                Status = true
            });

            return true;
        }
        catch (Exception e)
        {
            subscription.Publish(new DevicePasswordChangedReceived
            {
                DeviceId = device.DeviceId,
                Status = false,
                ErrorDesc = e.Message
            });

            return false;
        }
    }
}
