// Stand-in for the system's view of nearby Bluetooth devices, because WinRT Bluetooth does not run here: the
// Bluetooth devices of a devices file in the format of the device library stand-in (stubs/JalreLix), the file
// of $JALRELIX_DEVICES_FILE, else of the setting BluetoothStandIn:DevicesFile.
using System.Text.Json;

namespace ValviFen;

public sealed class SimulatedBluetoothDevices(IConfiguration configuration)
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly string? devicesFile = Environment.GetEnvironmentVariable("JALRELIX_DEVICES_FILE") is { Length: > 0 } path
        ? path
        : configuration["BluetoothStandIn:DevicesFile"];

    /// <summary>
    /// Whether the file lists a Bluetooth device of this address ("aa:bb:..", "AA-BB-..").
    /// </summary>
    public bool IsPresent(string macAddress)
    {
        try
        {
            var file = JsonSerializer.Deserialize<DevicesFile>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, devicesFile!)), Options);
            return file?.Devices?.Any(device => device.Data is { } data
                && string.Equals(data.Enumerator, "Bluetooth", StringComparison.OrdinalIgnoreCase)
                && Normalize(data.DeviceAddress) == Normalize(macAddress)) ?? false;
        }
        catch (Exception exception) when (exception is IOException or JsonException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string Normalize(string? macAddress) => (macAddress ?? string.Empty).Replace(":", "").Replace("-", "").ToLowerInvariant();

    private sealed record DevicesFile(List<DeviceEntry>? Devices);

    private sealed record DeviceEntry(DeviceData? Data);

    private sealed record DeviceData(string? DeviceAddress, string? Enumerator);
}
