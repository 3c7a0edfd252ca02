using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LensControlService.JsonMessageClient;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Json;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// This API call sets a device setting
/// </summary>
public record SetDeviceSetting : LensClientApiMessage
{
  /// <summary>
  /// Gets the device id
  /// </summary>
  public string DeviceId { get; init; } = String.Empty;

  /// <summary>
  /// Gets the name of the setting to change
  /// </summary>
  public string Name { get; init; } = String.Empty;

  /// <summary>
  /// Gets the value to set. This value can be a compound setting
  /// </summary>
  public object? Value { get; init; }

  /// <summary>
  /// Gets an optional list of compound setting values
  /// </summary>
  [JsonPropertyName("value_compound")]
  public IEnumerable<SetDeviceSettingValueCompound>? ValueCompound { get; init; }

  /// <summary>
  /// Gets a value indicating whether or not to use auto mode for this setting
  /// </summary>
  public bool AutoMode { get; init; }

  /// <summary>
  /// Converts to a List of BusListSettingsValueCompound that can be used to set compond device settings
  /// </summary>
  /// <returns></returns>
  public List<BusListSettingsValueCompound> GetBusListSettingsValueCompound()
  {
    if (this.ValueCompound == null)
    {
      // Callers get null, not an empty list, when no compound values were sent, despite the
      // non-nullable return type.
      return null!;
    }

    var compoundSettings = new List<BusListSettingsValueCompound>();

    foreach (var valueCompound in this.ValueCompound)
    {
      // Entries with a null value are dropped, so the result can be shorter than the input.
      if (valueCompound.Value != null)
      {
        // A string value fills both ValueString and ValueEnum. A number maps to ValueInt only when
        // boxed as long, so an int is left null there. ValueEnumArray is never null: it is an
        // empty list unless the value is a List<string>. The raw value is always kept in Value.
        var settings = new BusListSettingsValueCompound
        {
          Name = valueCompound.Name,
          Type = valueCompound.Type,
          ValueString = valueCompound.Value is string ? (string)valueCompound.Value : null,
          ValueEnum = valueCompound.Value is string ? (string)valueCompound.Value : null,
          ValueInt = valueCompound.Value is long ? (long)valueCompound.Value : null,
          ValueBool = valueCompound.Value is bool ? (bool)valueCompound.Value : null,
          ValueEnumArray = valueCompound.Value as List<string> ?? [],
          Value = valueCompound.Value,
        };

        compoundSettings.Add(settings);
      }
    }

    return compoundSettings;
  }
}

/// <summary>
/// A compound setting value of SetDeviceSetting
/// </summary>
public record SetDeviceSettingValueCompound
{
  /// <summary>
  /// Gets or sets the name of the compound setting
  /// </summary>
  public string Name { get; set; } = String.Empty;

  /// <summary>
  /// Gets or sets the value of the compound setting
  /// </summary>
  [JsonConverter(typeof(CompoundSettingValueJsonObjectConverter))]
  public object? Value { get; set; }

  /// <summary>
  /// Gets or sets the JSON type of the value property
  /// </summary>
  public string? Type { get; set; }
}
