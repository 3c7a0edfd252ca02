using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

/// <summary>
/// Reads a setting value sent by a client as the plain value it holds (string, long, double, bool
/// or a list of strings) instead of a JsonElement, and writes it back as it is.
/// </summary>
public class CompoundSettingValueJsonObjectConverter : JsonConverter<object?>
{
    public override bool HandleNull => true;

    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.True:
            case JsonTokenType.False:
                return reader.GetBoolean();
            case JsonTokenType.Number:
                return reader.TryGetInt64(out var integer) ? integer : reader.GetDouble();
            case JsonTokenType.StartArray:
                return JsonSerializer.Deserialize<List<string>>(ref reader, options);
            case JsonTokenType.Null:
                return null;
            default:
                throw new JsonException($"A setting value cannot be {reader.TokenType}");
        }
    }

    public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, value?.GetType() ?? typeof(object), options);
    }
}
