/*
 * Requests a new certificate signing request from a device and publishes it once it appears.
 * SetAsync validates the request, drops the FilePath entry, records the device's current CSR and
 * writes the remaining values to "CSR Info Provision". It then polls "CSR File Provision" until a
 * non-blank value different from the recorded one appears. That value is published as a
 * DeviceSettingValueRead event for the CSR file setting; if none arrives within the retry limit,
 * an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class CreateDeviceCertificateSettingConfig : SettingConfigBase
{
    private const string CSRInfoProvision = "CSR Info Provision";
    private const string CSRFileProvision = "CSR File Provision";
    /// <summary>
    /// Delay values are in seconds; the initial value is doubled before its first use.
    /// </summary>
    private static readonly int fileWaitDelayInitial = 15;
    private static readonly int fileWaitDelayMax = 240;
    private static readonly int csrFileRetriesMax = 10;
    private readonly IDeviceOperations deviceOperations;
    private readonly ISubscription subscription;

    internal CreateDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations,
        ISubscription subscription) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.subscription = subscription;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        return await Task.FromResult(new Setting { Name = SettingName });
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        ValidateSetData(data);

        var csrParams = GetCSRParams(data);
        var csr = await SetAndWaitForNewCSRAsync(csrParams, device, cancellationToken);

        // The CSR is set as both Value and ValueString, so a consumer reading either field sees
        // it.
        subscription.Publish(new DeviceSettingValueRead
        {
            DeviceId = device.DeviceId,
            Setting = new Setting
            {
                Name = CSRFileProvision,
                Value = csr,
                ValueString = csr
            }
        });

        return true;
    }

    private async Task<string> SetAndWaitForNewCSRAsync(IEnumerable<BusListSettingsValueCompound> csrParams,
        IAttachedDevice device, CancellationToken cancellationToken)
    {
        var csrInitial = await GetCSRFile(device, cancellationToken);

        // If every compound entry was FilePath, nothing is written and the current CSR is returned
        // unchanged, which may be an empty string.
        if (!csrParams.Any()) return csrInitial;

        await SetCSRInfoProvision(csrParams, device, cancellationToken);

        // Delays double before each wait and are capped at 240: 30, 60, 120, 240, 240... over at
        // most 10 polls. The values are in seconds.
        var retryTime = fileWaitDelayInitial;
        // Ten waits run in total, because a wait also follows the last failed poll: 30 + 60 + 120
        // + 7 × 240 = 1890 seconds before the exception. Cancellation ends a wait early because
        // Task.Delay throws.
        for (var retryCount = 0; retryCount < csrFileRetriesMax; retryCount++)
        {
            var csr = await GetCSRFile(device, cancellationToken);
            // Comparing against the initial CSR keeps an old file from being taken for the new
            // one.
            if (!string.IsNullOrWhiteSpace(csr) && !string.Equals(csr, csrInitial)) return csr;
            retryTime = Math.Min(retryTime * 2, fileWaitDelayMax);
            await Task.Delay(TimeSpan.FromSeconds(retryTime), cancellationToken);
        }

        throw new Exception($"Failed to get new CSR after {csrFileRetriesMax} attempts.");
    }

    private static void ValidateSetData(DeviceSettingRequestData data)
    {
        if (data is null) throw new ArgumentException("Setting data cannot be null");
        if (data.SettingValueCompound is null) throw new ArgumentException("Setting compound data cannot be null");
        if (!data.SettingValueCompound.Any()) throw new ArgumentException("Setting compound data cannot be empty");
    }

    private static IEnumerable<BusListSettingsValueCompound> GetCSRParams(DeviceSettingRequestData data)
    {
        // FilePath is not sent to the device; every other entry is passed on unchanged.
        return data.SettingValueCompound.Where(s => s.Name != "FilePath");
    }

    private static async Task<string> GetCSRFile(IAttachedDevice device, CancellationToken cancellationToken)
    {
        // Any read failure, or a missing setting or value, yields an empty string, which the
        // polling loop treats as not ready yet.
        try
        {
            return (await device.GetSettingAsync(CSRFileProvision, cancellationToken))?.ValueString ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private async Task SetCSRInfoProvision(IEnumerable<BusListSettingsValueCompound> csrParams, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // This write skips verification and has auto mode off; the polling loop detects completion
        // instead.
        await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
        {
            DeviceType = device.DeviceType,
            Path = device.PrimaryConnectionBusDeviceId,
            SettingName = CSRInfoProvision,
            SettingValueCompound = csrParams,
            AutoMode = false,
            SkipVerification = true
        }, cancellationToken);
    }
}
