/*
 * Adds a list of languages and an enabled flag to the device's language setting, and turns a
 * chosen language into a scheduled over-the-air firmware download. Reading the setting caches the
 * firmware version. When that version first appears or changes, it publishes a request to read the
 * languages for it. The list arrives later through SetPossibleValuesAsync, which replaces
 * possibleLanguages and writes the current value back to the device. Set accepts only languages in
 * that loaded list.
 */
using System.Collections.Immutable;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.Events.Events.DeviceLanguages;
using LensControlService.LensServiceApi.Messages;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities.Device;

namespace LensControlService.Devices.Settings;

internal class LanguageSelectionSettingConfig : SettingConfigBase
{
	private readonly IDeviceOperations deviceOperations;
	private readonly ISubscription subscription;
	/// <summary>
	/// Cached firmware version. Each read compares against it, so a languages request goes out only
	/// when the version is new. Every scheduled download also carries it.
	/// </summary>
	private string currentFirmwareVersion;
	/// <summary>
	/// Languages the device may switch to. It starts empty, so Set refuses every request until
	/// SetPossibleValuesAsync has run.
	/// </summary>
	private IEnumerable<LanguageCode> possibleLanguages = Array.Empty<LanguageCode>();

	internal LanguageSelectionSettingConfig(string settingName, IDeviceOperations deviceOperations, ISubscription subscription) : base(settingName)
	{
		this.deviceOperations = deviceOperations;
		this.subscription = subscription;
	}

	public override bool? UseAsync => true;

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		var existingLanguageSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
		if (existingLanguageSetting is null) return null;

		// Once a version is cached, GetAsync stops asking the device for it; only OnSettingChanged
		// refreshes it from the device.
		var firmwareVersion = string.IsNullOrEmpty(currentFirmwareVersion)
			? (await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Firmware Version", CancellationToken.None))?.ValueString
			: currentFirmwareVersion;

		// Example: the cache is empty and the device reports "1.2", so "1.2" is cached and one
		// request is published; the next read uses the cache and publishes nothing.
		if (!string.IsNullOrEmpty(firmwareVersion) && firmwareVersion != currentFirmwareVersion)
		{
			currentFirmwareVersion = firmwareVersion;
			subscription.Publish(new LanguagesReadRequested
			{
				DeviceId = device.DeviceId,
				FirmwareVersion = firmwareVersion,
				LensProductId = device.LensProductId,
				PrimaryConnectionBusDeviceId = device.PrimaryConnectionBusDeviceId,
				IsLanguageChangeForbidden = device.IsLanguageChangeForbidden,
				CurrentValue = (existingLanguageSetting.Value?.ToString() ?? string.Empty).ToLanguageCode(),
			});
		}

		// Returns a copy carrying fresh metadata; the setting object from the device is left as it
		// was.
		return existingLanguageSetting
		with
		{
			Meta = new BusListSettingsMetadata
			{
				PossibleValues = GetLanguages(existingLanguageSetting),
				Enabled = !device.IsLanguageChangeForbidden,
				Type = "enum"
			}
		};
	}

	public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
	{
		// The language entry is replaced by a copy with list metadata. Removing and re-adding
		// moves it to the end of the list. If there is no entry, the list is untouched.
		var languageSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
		if (languageSetting is null) return;

		existingSettings.Remove(languageSetting);
		existingSettings.Add(languageSetting
			with
			{
				Meta = new BusListSettingsMetadata
				{
					PossibleValues = GetLanguages(languageSetting),
					Enabled = !device.IsLanguageChangeForbidden,
					Type = "enum"
				}
			});
	}


	public override bool? Set(DeviceSettingRequestData data, IAttachedDevice device)
	{
		if (data.SettingValue is null) return false;

		var requestedLanguage = (data.SettingValue?.ToString() ?? string.Empty).ToLanguageCode();
		// Unknown marks an unparsable value (ToLanguageCode's result); it and any language outside
		// the loaded list are refused without scheduling anything.
		if (requestedLanguage == LanguageCode.Unknown || !possibleLanguages.Contains(requestedLanguage)) return false;

		// The language travels as its numeric enum value in text (a code whose value is 3 becomes
		// "3"), together with the cached firmware version.
		subscription.Publish(new ScheduleDfuRequested
		{
			Id = Guid.NewGuid(),
			DeviceId = device.DeviceId,
			DfuType = DfuExecutionType.OtapDownload,
			FirmwareVersion = currentFirmwareVersion,
			IsTimeToExecuteDfu = true,
			LanguageId = ((int)requestedLanguage).ToString()
		});

		return true;
	}

	public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
	{
		// Blocks on the firmware read. A changed version publishes LoadLanguages, a different
		// event from the one GetAsync publishes.
		var firmwareVersion = device.GetSettingAsync("Firmware Version", CancellationToken.None).Result;

		if (firmwareVersion?.ValueString is not null && currentFirmwareVersion != firmwareVersion.ValueString)
		{
			currentFirmwareVersion = firmwareVersion.ValueString;

			subscription.Publish(new LoadLanguages()
			{
				DeviceId = device.DeviceId,
				FirmwareVersion = currentFirmwareVersion,
				IsLanguageChangeForbidden = device.IsLanguageChangeForbidden,
				LensProductId = device.LensProductId,
				PrimaryConnectionBusDeviceId = device.PrimaryConnectionBusDeviceId,
				CurrentValue = (changedSetting.Value?.ToString() ?? string.Empty).ToLanguageCode()
			});
		}

		return changedSetting
		with
		{
			Meta = new BusListSettingsMetadata
			{
				PossibleValues = possibleLanguages.Select((languageCode) => languageCode.ToLanguageString()).ToList(),
				Enabled = !device.IsLanguageChangeForbidden,
				Type = "enum"
			}
		};
	}

	public override async Task SetPossibleValuesAsync(List<string> possibleValues, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// With no device, the stored list is left as it was.
		if (device is null)
		{
			return;
		}

		var safePossibleValues = possibleValues ?? [];

		// Blank entries and entries that parse to Unknown are dropped, and duplicates are kept.
		// Example: three entries, one whitespace and one unparsable, leave one code.
		possibleLanguages = new List<LanguageCode>(safePossibleValues
			.Where(v => !string.IsNullOrWhiteSpace(v))
			.Select(v => v.ToLanguageCode())
			.Where(l => l != LanguageCode.Unknown)
		).ToImmutableList();

		// After the list is replaced, the current value is written back unchanged. If the device
		// returns no setting, this step is skipped.
		var currentValue = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, cancellationToken);
		if (currentValue == null)
		{
			return;
		}
		var request = new DeviceSettingRequestData
		{
			DeviceType = device.DeviceType,
			// The library refuses a write without the device's path.
			Path = device.PrimaryConnectionBusDeviceId,
			SettingName = SettingName,
			SettingValue = currentValue.Value
		};

		await deviceOperations.SetSettingAsync(request, cancellationToken);
	}

	private List<string> GetLanguages(Setting currentValue)
	{
		// Offers the full list only when the current value parses to a loaded language. Otherwise
		// it offers a one-item list holding the raw current value, or an empty list when that
		// value is null or empty.
		if (currentValue.Value is not null && possibleLanguages.Contains((currentValue.Value?.ToString() ?? string.Empty).ToLanguageCode()))
		{
			return possibleLanguages.Select((p) => p.ToLanguageString()).ToList();
		}

		var current = currentValue.Value?.ToString();
		return string.IsNullOrEmpty(current) ? [] : [current];
	}
}
