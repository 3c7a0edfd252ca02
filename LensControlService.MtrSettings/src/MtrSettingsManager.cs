/*
 * Exposes a fixed set of named settings as uniform Setting records backed by the repository. Each
 * name maps to a getter and, if writable, a setter; the constructor registers them, and reads and
 * writes look them up by name, throwing ArgumentException for names not registered for that
 * operation. Whether a setting is read-only is not stored but derived from whether it has a
 * setter. Incoming values arrive as objects and are parsed for their type before reaching the
 * repository.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using LensControlService.PolyDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings;

public class MtrSettingsManager : ISettingsManager
{
    private readonly IMtrSettingsRepository repository;
    private readonly ILogger<MtrSettingsManager> logger;

    /// <summary>
    /// Name to getter; every exposed setting has an entry here, and GetMtrSettings enumerates these
    /// keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<Setting>>
        mtrGetSettings = new();

    /// <summary>
    /// Name to setter; only writable settings appear, and presence here is what marks a setting
    /// writable.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<object, bool>>
        mtrSetSettings = new();

    public MtrSettingsManager(
        ILogger<MtrSettingsManager> logger,
        IMtrSettingsRepository repository)
    {
        this.logger = logger;
        this.repository = repository;

        RegisterMtrSetting(MtrSettingsConstants.SettingCameraControl,
            GetCameraControlEnabled, HandleCameraControlSetting);
        RegisterMtrSetting(MtrSettingsConstants.SettingHPCCInstalledVersion,
            GetHpccInstalledVersion, null);
        RegisterMtrSetting(MtrSettingsConstants.SettingMTRUserDisplayName,
            GetMTRUserDisplayName, null);

    }

  
    /// <summary>
    /// Null functions are skipped, and TryAdd keeps the first registration if a name repeats.
    /// </summary>
    private void RegisterMtrSetting(string settingName, Func<Setting> mtrGetSettingFn,
        Func<object, bool> mtrSetSettingFn)
    {
        if (mtrGetSettingFn != null) mtrGetSettings.TryAdd(settingName, mtrGetSettingFn);

        if (mtrSetSettingFn != null) mtrSetSettings.TryAdd(settingName, mtrSetSettingFn);
    }

    // Get the new value of this setting
    // Push it to the MTR device
    public bool ProcessMtrSettingsRequest(string settingName, object value)
    {
        logger.LogInformation("ProcessMtrSettingsRequest() {SettingName}", settingName);

        // HPCCInstalledVersion, for example, registers no setter, so a request for it reaches the
        // exception below.
        if (mtrSetSettings.TryGetValue(settingName, out var lookup))
            return lookup.Invoke(value);

        throw new ArgumentException("ProcessSettingsRequest(): Setting " + settingName + " not supported");
    }

    public Setting GetMtrSetting(string settingName)
    {
        logger.LogInformation("GetMtrSetting() {Setting}", settingName);

        if (mtrGetSettings.TryGetValue(settingName, out var lookup))
            return FormatSetting(lookup.Invoke(), settingName);

        throw new ArgumentException("GetMtrSetting(): Setting " + settingName + " not supported");

    }

    /// <summary>
    /// Sets the name and ReadOnly on a copy made with with, so getters need set neither; camera
    /// control comes out writable and the other two settings read-only.
    /// </summary>
    private Setting FormatSetting(Setting baseSetting, string settingName)
    {
        var readOnly = !mtrSetSettings.ContainsKey(settingName);
        return baseSetting with
        {
            Name = settingName,
            Meta = baseSetting.Meta with
            {
                ReadOnly = readOnly
            }
        };
    }

    /// <summary>
    /// Value mirrors ValueBool, so readers of either field see the same state.
    /// </summary>
    private static Setting BoolSetting(bool valueBool)
    {
        // Comprehensive settings, suitable for future proofing for when
        // we can expand to include more complicated settings, such as rangeSettings
        return new Setting
        {
            Meta = new BusListSettingsMetadata
            {
                Type = "bool",
                PossibleValues = ["true", "false"]
            },
            ValueBool = valueBool,
            Value = valueBool
        };
    }

    private static Setting StringSetting(string valueString)
    {
        // Comprehensive settings, suitable for future proofing for when
        // we can expand to include more complicated settings, such as rangeSettings
        return new Setting
        {
            Meta = new BusListSettingsMetadata
            {
                Type = "string",
            },
            ValueString = valueString,
            Value = valueString
        };
    }



    private Setting GetCameraControlEnabled()
    {
        var enabled = repository.GetCameraControlEnabled();
        return BoolSetting(enabled);
    }

    private Setting GetHpccInstalledVersion()
    {
        var status = repository.GetInstalledHPCCVersion();
        return StringSetting(status);
    }

    private Setting GetMTRUserDisplayName()
    {
        var info = repository.GetMTRUserDisplayName();
        return StringSetting(info);
    }

    private static bool ParseBoolInput(object rawValue)
    {
        // Accepts a bool or a string that bool.TryParse understands, such as "True" or "false";
        // anything else, including the number 1 or null, throws ArgumentException, which the bus
        // handler reports as a failed update.
        return rawValue switch
        {
            bool b => b,
            string stringValue when bool.TryParse(stringValue, out var parsedVal) => parsedVal,
            _ => throw new ArgumentException($"Invalid value for boolean setting {rawValue}")
        };
    }


    private bool HandleCameraControlSetting(object rawValue)
    {
        var value = ParseBoolInput(rawValue);
        return repository.SetCameraControlEnabled(value);
    }



    public IImmutableList<Setting> GetMtrSettings()
    {
        // Goes through GetMtrSetting for each key, so every item is named and flagged like a
        // single read; the order follows the dictionary's enumeration and is not fixed.
        return mtrGetSettings.Keys.Select(GetMtrSetting).ToImmutableList();
    }
}
