using System.Text.Json.Serialization;

namespace LensControlService.PolyDeviceApi;

/// <summary>
/// A device setting with its current value and metadata, as the device library reports it and as
/// the service passes it on. The typed Value* fields carry the same value as Value in the form of
/// the setting's type.
/// </summary>
public record Setting
{
    public string Name { get; init; } = string.Empty;

    public object? Value { get; init; }

    public string? ValueString { get; init; }

    public bool? ValueBool { get; init; }

    public long? ValueInt { get; init; }

    public string? ValueEnum { get; init; }

    public List<BusListSettingsValueCompound>? ValueCompound { get; init; }

    /// <summary>
    /// Rows of compound values, for settings that hold a list of structures.
    /// </summary>
    public BusListSettingsValueCompound[][]? ValueStructArray { get; init; }

    public bool AutoMode { get; init; }

    /// <summary>
    /// Settings the service makes up itself have default metadata: shown, enabled, no type.
    /// </summary>
    public BusListSettingsMetadata? Meta { get; init; } = new();

    /// <summary>
    /// True for a placeholder without a name, such as one returned for an unsupported setting.
    /// </summary>
    [JsonIgnore]
    public bool Empty => string.IsNullOrEmpty(Name);
}

/// <summary>
/// The metadata of a setting: its type ("int", "string", "bool", "enum", "float", "compound",
/// "binary"), choices, range, default and whether it is shown and can be changed.
/// </summary>
public record BusListSettingsMetadata
{
    public string Type { get; init; } = string.Empty;

    public List<string> PossibleValues { get; init; } = [];

    public object? DefaultValue { get; init; }

    public bool? DefaultBoolValue { get; init; }

    public string? DefaultEnumValue { get; init; }

    public long? DefaultIntValue { get; init; }

    public string? DefaultStringValue { get; init; }

    public BusListSettingsValueCompound[][]? DefaultStructArrayValue { get; init; }

    public double? MinRange { get; init; }

    public double? MaxRange { get; init; }

    public double? RangeStep { get; init; }

    /// <summary>
    /// Settable, because the setting rules enable and show settings after reading them.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;

    public bool ReadOnly { get; init; }

    public bool IsAutoSupported { get; init; }

    /// <summary>
    /// The fields of a compound setting, in the order of its values.
    /// </summary>
    public BusListSettingsMetadataCompound[]? Compound { get; init; }
}

/// <summary>
/// The metadata of one field of a compound setting.
/// </summary>
public class BusListSettingsMetadataCompound
{
    public string Name { get; init; } = string.Empty;

    public string Type { get; init; } = string.Empty;

    public List<string> PossibleValues { get; init; } = [];

    public double? MinRange { get; init; }

    public double? MaxRange { get; init; }

    public double? RangeStep { get; init; }

    public object? DefaultValue { get; init; }

    public long? DefaultIntValue { get; init; }

    public string? DefaultStringValue { get; init; }

    public bool? DefaultBoolValue { get; init; }

    public string? DefaultEnumValue { get; init; }

    public BusListSettingsValueCompound[][]? DefaultStructArrayValue { get; init; }

    public bool? IsReadable { get; init; }

    public bool? IsWritable { get; init; }
}

/// <summary>
/// The value of one field of a compound setting.
/// </summary>
public record BusListSettingsValueCompound
{
    public string Name { get; init; } = string.Empty;

    public string? Type { get; init; }

    public object? Value { get; init; }

    public string? ValueString { get; init; }

    public string? ValueEnum { get; init; }

    public long? ValueInt { get; init; }

    public bool? ValueBool { get; init; }

    public List<string> ValueEnumArray { get; init; } = [];
}
