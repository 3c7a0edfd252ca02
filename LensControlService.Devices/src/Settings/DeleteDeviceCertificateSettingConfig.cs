/*
 * Deletes one kind of certificate from a device by mapping the requested certificate type to a
 * type token and writing that token to "CA Delete CA Type".
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class DeleteDeviceCertificateSettingConfig : SettingConfigBase
{
    private const string DeleteProvisionClientSetting = "provisionClient";
    private const string DeleteProvisionServerCASetting = "provisionServerCa";
    private const string DeleteWifiCaCertSetting = "wifiCaCert";
    private const string DeleteWifiClientCertSetting = "wifiClientCert";
    private readonly IDeviceOperations deviceOperations;

    internal DeleteDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(
        settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        return await Task.FromResult(new Setting { Name = SettingName });
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // A null value is rejected before parsing with an ArgumentNullException.
        if (data.SettingValue is null) throw new ArgumentNullException("Setting value is empty");

        // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "99" parses
        // but is then rejected by the default arm below.
        var parseResult = Enum.TryParse(data.SettingValue.ToString(), out CertType certType);
        if (!parseResult) throw new ArgumentException($"Cannot parse certificate type {data.SettingValue}");

        // For example, a value of "WifiCa" becomes "wifiCaCert", and "Client" becomes
        // "provisionClient".
        var settingValue = certType switch
        {
            CertType.Client => DeleteProvisionClientSetting,
            CertType.ProvisioningCa => DeleteProvisionServerCASetting,
            CertType.WifiCa => DeleteWifiCaCertSetting,
            CertType.WifiClient => DeleteWifiClientCertSetting,
            _ => throw new ArgumentException("Unknown type of certificate")
        };

        // Only the type token is sent, addressed to the device's own type and primary bus path;
        // device errors propagate to the caller.
        await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
        {
            DeviceType = device.DeviceType,
            Path = device.PrimaryConnectionBusDeviceId,
            SettingName = "CA Delete CA Type",
            SettingValue = settingValue
        }, cancellationToken);

        return true;
    }
}
