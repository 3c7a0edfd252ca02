using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

/// <summary> What identifies a device, as IdGenerator reads it. </summary>
internal class DeviceInfo
{
    public int Vid { get; init; }
    public int Pid { get; init; }
    public DeviceConnection ConnectionType { get; init; }
    public string SerialNumber { get; init; } = string.Empty;
    public DeviceType DeviceType { get; init; }
    public string DeviceAddress { get; init; } = string.Empty;
    public string DevicePath { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
}

/// <summary>
/// Makes the stable id of a device from its vendor and product ids and its serial number; a
/// wireless device with a charge case takes the case's serial, so its parts share one id. Devices
/// on a network link get an "HP_NTW" id from their serial or address.
/// </summary>
internal static class IdGenerator
{
    private const string NetworkDevicePrefix = "HP_NTW";

    /// <summary> Returns an empty id when the device has nothing to identify it by. </summary>
    public static string Generate(DeviceInfo deviceInfo, string? chargeCaseSerialNumber = null)
    {
        var serialNumber = !string.IsNullOrWhiteSpace(chargeCaseSerialNumber) ? chargeCaseSerialNumber : deviceInfo.SerialNumber;
        if (deviceInfo.ConnectionType == DeviceConnection.Ip)
        {
            var networkIdentity = !string.IsNullOrWhiteSpace(serialNumber) ? serialNumber : deviceInfo.DeviceAddress;
            return string.IsNullOrWhiteSpace(networkIdentity) ? string.Empty : $"{NetworkDevicePrefix}_{networkIdentity}";
        }

        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return string.Empty;
        }

        return $"{deviceInfo.Vid.ToHexString(4)}{deviceInfo.Pid.ToHexString(4)}_{serialNumber}".ToUpperInvariant();
    }
}

/// <summary>
/// Reads the device's "firmwareVersionsList" JSON: the version of each component and setId, the
/// version of the whole set.
/// </summary>
internal static class FirmwareComponentsVersionsParsers
{
    private static readonly string[] ComponentNames = ["usb", "headset", "base", "bluetooth", "pic", "tuning"];

    public static FirmwareComponentsVersions FromDeviceJson(string json)
    {
        var values = Parse(json);
        return new FirmwareComponentsVersions
        {
            Usb = values.GetValueOrDefault("usb", string.Empty),
            Headset = values.GetValueOrDefault("headset", string.Empty),
            Base = values.GetValueOrDefault("base", string.Empty),
            Bluetooth = values.GetValueOrDefault("bluetooth", string.Empty),
            Pic = values.GetValueOrDefault("pic", string.Empty),
            Tuning = values.GetValueOrDefault("tuning", string.Empty),
            SetId = values.GetValueOrDefault("setid", string.Empty),
        };
    }

    /// <summary> The components that have a version, as the cloud's firmware query takes them. </summary>
    public static List<DeviceComponentInput> ConvertDeviceJsonToFirmwareQueryInput(string json)
    {
        var values = Parse(json);
        return ComponentNames
            .Where(name => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(name)))
            .Select(name => new DeviceComponentInput { Name = name, Version = values[name] })
            .ToList();
    }

    /// <summary> Names in lower case; an empty or unreadable text gives no values. </summary>
    private static Dictionary<string, string> Parse(string json)
    {
        var values = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return values;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                values[property.Name.ToLowerInvariant()] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? string.Empty
                    : property.Value.GetRawText();
            }
        }
        catch (JsonException)
        {
        }

        return values;
    }
}
