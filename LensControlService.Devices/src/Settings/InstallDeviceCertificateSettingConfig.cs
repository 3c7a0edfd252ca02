/*
 * Installs a certificate on a device from up to three named compound values: the certificate type,
 * its base64-encoded bytes and an optional password. The values are parsed into a
 * CertInstallSetting and checked, and then the presence of a non-blank password chooses the path.
 * With a password, the PFX password is first verified locally and the bytes and password are
 * written as a two-part compound value. Without one, the raw bytes are written directly, with one
 * retry under a legacy setting name if the first write throws. CertInstallSetting maps each type
 * and path to the device setting name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class InstallDeviceCertificateSettingConfig : SettingConfigBase
{
    /// <summary>
    /// Type tags attached to the two entries of the encrypted-certificate compound value.
    /// </summary>
    private const string BinarySettingType = "binary";
    private const string StringSettingType = "string";

    /// <summary>
    /// Names of the compound entries expected in the request; entries with any other name are
    /// ignored.
    /// </summary>
    private const string CertificateTypeParam = "CertificateType";
    private const string CertificatePasswordParam = "CertificatePassword";
    private const string CertificateBytesParam = "CertificateBytes";

    private readonly ICertificatesUtilities certificatesUtilities;
    private readonly IDeviceOperations deviceOperations;

    internal InstallDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations,
        ICertificatesUtilities certificatesUtilities) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.certificatesUtilities = certificatesUtilities;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        return await Task.FromResult(new Setting { Name = SettingName });
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        await HandleInstallCert(data, device, cancellationToken);
        return true;
    }

    private CertInstallSetting ParseAndValidateRequest(DeviceSettingRequestData data)
    {
        ValidateSetData(data);

        // A missing entry becomes an empty compound whose Value is null, so absent entries fail
        // later checks instead of throwing here. When names repeat, the first entry wins.
        var certBodySetting = data.SettingValueCompound.FirstOrDefault(s => s.Name == CertificateBytesParam, new BusListSettingsValueCompound());
        var certTypeSetting = data.SettingValueCompound.FirstOrDefault(s => s.Name == CertificateTypeParam, new BusListSettingsValueCompound());
        var certPasswordSetting = data.SettingValueCompound.FirstOrDefault(s => s.Name == CertificatePasswordParam, new BusListSettingsValueCompound());

        // The type is parsed first, so a missing or unparsable type fails before the body is
        // decoded.
        var certType = GetSettingCertType(certTypeSetting);
        var certInstallSetting = new CertInstallSetting
        {
            SettingCertType = certType,
            CertBytes = GetCertBytesBody(certBodySetting),
            CertPassword = GetPasswordValue(certPasswordSetting, certType),
            AutoMode = data.AutoMode
        };

        ValidateParsedInstallSetting(certInstallSetting);

        return certInstallSetting;
    }

    private static void ValidateSetData(DeviceSettingRequestData data)
    {
        if (data is null) throw new ArgumentException("Setting data cannot be null");
        if (data.SettingValueCompound is null) throw new ArgumentException("Setting compound data cannot be null");
        if (!data.SettingValueCompound.Any())
            throw new ArgumentException("Setting compound data cannot be empty");
        // More than three entries are rejected even if the extra ones would be ignored, but three
        // entries with repeated names still pass.
        if (data.SettingValueCompound?.Count() > 3)
            throw new ArgumentException(
                $"Too many compound values supplied (expected <= 3, got {data.SettingValueCompound?.Count()})");
    }

    private void ValidateParsedInstallSetting(CertInstallSetting installSetting)
    {
        // CA certificates must arrive without a password. A whitespace-only password counts as
        // none, because HasPassword uses IsNullOrWhiteSpace.
        var requestCertIsCA = installSetting.SettingCertType.Equals(CertType.WifiCa) ||
                              installSetting.SettingCertType.Equals(CertType.ProvisioningCa);
        if (!installSetting.HasBody()) throw new ArgumentException("Body of certificate file cannot be empty");
        if (requestCertIsCA && installSetting.HasPassword())
            throw new ArgumentException("Password not accepted in compound values for CA certificate");
    }

    private static byte[] GetCertBytesBody(BusListSettingsValueCompound certBodySetting)
    {
        var body = certBodySetting.Value?.ToString();
        // A missing body yields an empty array, which HasBody then rejects; text that is not valid
        // base64 makes Convert throw a FormatException.
        return body == null ? Array.Empty<byte>() : Convert.FromBase64String(body);
    }

    private static CertType GetSettingCertType(BusListSettingsValueCompound certTypeSetting)
    {
        // A null value makes TryParse fail, so a request without a CertificateType entry is
        // rejected here.
        var success = Enum.TryParse<CertType>(certTypeSetting.Value?.ToString(), out var certType);
        if (!success) throw new ArgumentException("Could not parse certificate type");
        return certType;
    }

    private static string GetPasswordValue(BusListSettingsValueCompound certPasswordSetting, CertType certType)
    {
        // A missing password becomes an empty string, which later selects the unencrypted path.
        return certPasswordSetting.Value?.ToString() ?? string.Empty;
    }

    private async Task HandleInstallCert(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        var certInstallSetting = ParseAndValidateRequest(data);

        ValidateParsedInstallSetting(certInstallSetting);

        // The branch follows HasPassword, so a blank password sends a client certificate down the
        // unencrypted path, whose setting names differ from the PFX ones.
        if (certInstallSetting.HasPassword())
            await HandleInstallEncryptedCert(certInstallSetting, device, cancellationToken);
        else
            await HandleInstallUnencryptedCert(certInstallSetting, device, cancellationToken);
    }

    private async Task HandleInstallUnencryptedCert(CertInstallSetting installSetting, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        try
        {
            // The bytes are sent as a List<byte> under the non-legacy name, for example
            // "Certificate" for a Client certificate.
            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = installSetting.SettingName(false),
                SettingValue = installSetting.CertBytes.ToList(),
                AutoMode = installSetting.AutoMode
            }, cancellationToken);
        }
        catch (Exception) // retry in case of old fw
        {
            // Any exception from the first write triggers one retry under the legacy name. For
            // Client and ProvisioningCa that name differs, while for the WiFi types it is the same
            // setting again. A failure here propagates.
            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = installSetting.SettingName(true),
                SettingValue = installSetting.CertBytes.ToList(),
                AutoMode = installSetting.AutoMode
            }, cancellationToken);
        }
    }

    private async Task HandleInstallEncryptedCert(CertInstallSetting installSetting, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // The password is checked before any device write, so a wrong password leaves the device
        // untouched.
        if (!certificatesUtilities.IsEncryptedCertPasswordCorrect(installSetting.CertBytes,
                installSetting.CertPassword))
            throw new ArgumentException("PFX Password incorrect");

        var settingName = installSetting.SettingName(false);
        await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
        {
            DeviceType = device.DeviceType,
            Path = device.PrimaryConnectionBusDeviceId,
            SettingName = settingName,
            SettingValueCompound = new List<BusListSettingsValueCompound>
            {
                new()
                {
                    // Entry names are built from the setting name, for example "WiFi Client Cert
                    // Value" and "WiFi Client Cert Password" for a WifiClient certificate.
                    Name = $"{settingName} Value",
                    Value = installSetting.CertBytes.ToList(),
                    Type = BinarySettingType
                },
                new()
                {
                    Name = $"{settingName} Password",
                    Value = installSetting.CertPassword,
                    Type = StringSettingType
                }
            },
            AutoMode = installSetting.AutoMode
        }, cancellationToken);
    }

    /// <summary>
    /// The immutable parsed form of an install request. CertBytes is never null when
    /// ParseAndValidateRequest builds it, which HasBody relies on.
    /// </summary>
    private readonly struct CertInstallSetting
    {
        private const string InstallProvisionCertFromPFXSetting = "Provision Client Cert";
        private const string InstallProvisionCertFromCSRSetting = "Certificate";
        private const string InstallProvisionCertFromCSRSettingLegacy = "Provision Pem";
        private const string InstallProvisionCASetting = "CA Cert";
        private const string InstallProvisionCASettingLegacy = "Provision Server CA";
        private const string InstallWifiCertFromPFXSetting = "WiFi Client Cert";
        private const string InstallWifiCertFromCSRSetting = "WiFi Certificate";
        private const string InstallWifiCASetting = "WiFi CA Cert";

        public CertType SettingCertType { get; init; }
        public byte[] CertBytes { get; init; }
        public string CertPassword { get; init; }
        public bool AutoMode { get; init; }

        /// <summary>
        /// A non-blank password selects the PFX names, which exist only for Client and WifiClient;
        /// other types throw. Without a password, legacyFallback swaps the Client name
        /// "Certificate" for "Provision Pem" and the ProvisioningCa name "CA Cert" for "Provision
        /// Server CA".
        /// </summary>
        public string SettingName(bool legacyFallback)
        {
            if (!string.IsNullOrWhiteSpace(CertPassword))
            {
                return SettingCertType switch
                {
                    CertType.Client => InstallProvisionCertFromPFXSetting,
                    CertType.WifiClient => InstallWifiCertFromPFXSetting,
                    _ => throw new ArgumentException("Unknown certificate type")
                };
            }

            return SettingCertType switch
            {
                CertType.Client => legacyFallback ? InstallProvisionCertFromCSRSettingLegacy : InstallProvisionCertFromCSRSetting,
                CertType.ProvisioningCa => legacyFallback ? InstallProvisionCASettingLegacy : InstallProvisionCASetting,
                CertType.WifiClient => InstallWifiCertFromCSRSetting,
                CertType.WifiCa => InstallWifiCASetting,
                _ => throw new ArgumentException("Unknown certificate type")
            };
        }

        public bool HasPassword()
        {
            return !string.IsNullOrWhiteSpace(CertPassword);
        }

        public bool HasBody()
        {
            return CertBytes.Length != 0;
        }
    }
}
