using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities;

/// <summary>
/// The System.Text.Json settings shared by the service: enums travel as their names and reading
/// ignores the case of property names.
/// </summary>
public static class DefaultJsonOptions
{
    public static readonly JsonSerializerOptions Serialize = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary> Indented, for readable log lines. </summary>
    public static readonly JsonSerializerOptions SerializeForLogs = new(Serialize) { WriteIndented = true };

    /// <summary> The device library reads requests with its own property names, nulls left out. </summary>
    public static readonly JsonSerializerOptions SerializeForDeviceBus = new(Serialize);

    public static readonly JsonSerializerOptions Deserialize = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary> Cloud payloads send numbers and booleans as strings too. </summary>
    public static readonly JsonSerializerOptions DeserializeLensCloudStringKeyValuePairs = new(Deserialize);
}
