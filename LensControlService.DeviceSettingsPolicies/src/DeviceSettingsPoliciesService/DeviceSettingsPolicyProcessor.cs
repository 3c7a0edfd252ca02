/*
 * Turns cloud policy JSON into telemetry, device setting, reset and MTR requests published on the
 * bus. Process deserializes a policy and publishes telemetry settings first. It then flattens each
 * present policy section into name/value pairs through SettingsHelper and, for every target device
 * already recorded by AddOrUpdateDevice, publishes one update request per setting. Setting names
 * are resolved through schema attributes, and values through a mapping file loaded once in the
 * constructor, with built-in conversions as a fallback. The MTR section is published without
 * device ids and followed by a delayed request for the MTR settings list.
 */
namespace LensControlService.DeviceSettingsPoliciesService;

using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CloudConnectivity.LensMessaging.DataModel;
using CloudConnectivity.LensMessaging.DataModel.Incoming;
using DeviceSettingsPolicies.DataModel;
using Events;
using Interfaces;
using Interfaces.Database;
using Microsoft.Extensions.Logging;
using Utilities;

public class DeviceSettingsPolicyProcessor
{
    private readonly ILogger<DeviceSettingsPolicyProcessor> logger;
    private readonly ISubscription subscription;
    private readonly IKeyValueDatabase keyDatabase;
    /// <summary>
    /// Keys are stored exactly as the device events supply them. PublishSetSettingsEvents looks up
    /// only the lowercased and then the uppercased policy id, so only keys stored entirely in one
    /// case can be matched.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new();
    /// <summary>
    /// Ten seconds, the wait between publishing MTR setting updates and asking for the MTR settings
    /// list.
    /// </summary>
    private readonly int delayTimeinMs = 10 * 1000;

    /// <summary>
    /// Outer key is a setting name and inner map goes from incoming policy value to the value sent
    /// to the device; null if the JSON file holds a literal null, which GetSettingValue and
    /// LogMapperValues both tolerate.
    /// </summary>
    private ConcurrentDictionary<string, ConcurrentDictionary<string, string>>? DeviceSettingsMap { get; set; }

    public DeviceSettingsPolicyProcessor(
        ILogger<DeviceSettingsPolicyProcessor> logger,
        ISubscription subscription,
        IFileSystem fileSystem)
    {
        this.logger = logger;
        this.subscription = subscription;

        // Read synchronously during construction; malformed JSON makes Deserialize throw, so the
        // processor, and the service that builds it, cannot be created.
        var path = Path.Combine($"{AppDomain.CurrentDomain.BaseDirectory}", "DataModel", "DeviceSetting.json");
        string json = fileSystem.ReadAllText(path);
        DeviceSettingsMap = JsonSerializer.Deserialize<ConcurrentDictionary<string, ConcurrentDictionary<string, string>>>(json);
        LogMapperValues();
    }

    private void LogMapperValues()
    {
        if (!this.logger.IsEnabled(LogLevel.Trace) || DeviceSettingsMap == null)
        {
            return;
        }

        StringBuilder logMapper = new();

        // Select appends to the builder as a side effect and Count forces the enumeration, so
        // settings with null or empty inner maps are neither logged nor counted; with three
        // settings, one of them empty, the total is 2.
        int settingsMappedCount = DeviceSettingsMap
            .Where(setting => setting.Value != null && !setting.Value.IsEmpty)
            .Select((setting) => { logMapper.AppendLine($"Mapping values for setting: \"{setting.Key}\""); setting.Value.ToList().ForEach(option => logMapper.AppendLine($"Key: \"{option.Key}\", Value: \"{option.Value}\"")); logMapper.AppendLine(); return setting; })
            .Count();
        // Nothing is logged when no setting had values.
        if (logMapper.Length > 0)
        {
            logMapper.AppendLine($"End of mapping values, total settings mapped: {settingsMappedCount}");
            this.logger.LogTrace("{LogMapper}", logMapper.ToString());
        }
    }

    /// <summary>
    /// Last write wins, so a later attach or update event replaces the device id for that lens
    /// device id.
    /// </summary>
    public void AddOrUpdateDevice(string lensDeviceId, string deviceId) => this.lensDeviceIdToDeviceIdMapping[lensDeviceId] = deviceId;

    public void Process(string policyData)
    {
        this.logger.LogTrace("Received PolicyData from cloud: {PolicyData}", policyData);
        // Malformed JSON makes Deserialize throw out of Process; a null payload or a missing
        // Input, Com or Valnenex level ends processing without publishing anything.
        var payload = JsonSerializer.Deserialize<C10Policy>(policyData, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);
        if (payload == null)
        {
            return;
        }

        var valnenex = payload.Input?.Com?.Valnenex;
        if (valnenex == null)
        {
            return;
        }

        // Telemetry is published before any setting update, and only when the management section
        // is present.
        if (valnenex.ManagementSchema != null)
        {
            ProcessTelemetrySettings(payload.GetDeviceIds(), valnenex.ManagementSchema);
        }

        // The perimeter object is listed on its own because SettingsHelper keeps only
        // string-valued properties, so it is skipped when the video section is flattened.
        var settingsPoliciesToProcess = new List<object?>
        {
            valnenex.VideoPolicyUpdates,
            valnenex.VideoPolicyUpdates?.ValnenexPerimeter,
            valnenex.AudioPolicyUpdates,
            valnenex.CustomPolicyUpdates,
            valnenex.GeneralSettingsPolicyUpdate,
            valnenex.DiagnosticsPolicyUpdate,
            valnenex.CallControlUpdates,
            valnenex.WirelessSettingsUpdate,
            valnenex.DisplayPolicyUpdates,
        };

        var lensDeviceIds = payload.GetDeviceIds();
        foreach (var policy in settingsPoliciesToProcess)
        {
            if (policy != null)
            {
                this.ProcessPolicyUpdate(lensDeviceIds, policy);
            }
        }

        // The MTR section is not tied to device ids and runs after all device setting requests are
        // published.
        if (valnenex.MtrUpdate?.Mirivo != null)
        {
            this.ProcessMtrPolicyUpdate(valnenex.MtrUpdate.Mirivo);
        }
    }

    /// <summary>
    /// Publishes one global configuration event carrying the nullable enabled flag, then one entity
    /// update per lens device id in which a missing flag becomes false. An empty id list still
    /// publishes the global event.
    /// </summary>
    private void ProcessTelemetrySettings(List<string> lensDeviceIds, ManagementSchema management)
    {
        this.logger.LogDebug("Processing telemetry settings for {DeviceCount} devices", lensDeviceIds.Count);

        var reportsEnabled = management.ReportsEnabled;
        var reportsServer = management.ReportsServer;

        this.logger.LogDebug("Configuring telemetry: Enabled={Enabled}, Server={Server}", reportsEnabled, reportsServer ?? "default");

        this.subscription.Publish(new TelemetryConfigurationRequested { Enabled = reportsEnabled, ServerUrl = reportsServer });

        foreach (var lensDeviceId in lensDeviceIds)
        {
            this.subscription.Publish(new TelemetryZooEntityUpdateRequested
            {
                DeviceId = lensDeviceId,
                ReportsEnabled = reportsEnabled.GetValueOrDefault(),
                ReportsServer = reportsServer
            });
        }
    }

    private void ProcessMtrPolicyUpdate<T>(T policy)
    {
        this.logger.LogDebug("Processing MtrSchema settings policy for MTR application");

        // Reflects over Mirivo, which the caller passes only when it is present; GetPropertiesMap
        // would fail on a null property list.
        SettingsHelper settingsHelper = new(policy);
        var mtrSettingsList = settingsHelper.GetPropertiesMap();
        this.PublishSetMtrSettingsEvents(mtrSettingsList);
        this.PublishFetchMtrSettingsListRequest();
    }

    private void PublishFetchMtrSettingsListRequest()
    {
        // Fire-and-forget: Process returns at once, and the request is published about ten seconds
        // later on a pool thread, where a failure is not seen by the caller.
        Task.Run(async () =>
        {
            await Task.Delay(this.delayTimeinMs);
            this.subscription.Publish(new MtrSettingsRequested());
        });
    }

    private void PublishSetMtrSettingsEvents(Dictionary<string, string> mtrSettingsList)
    {
        foreach (var mtrSetting in mtrSettingsList)
        {
            // Entries with a blank name or value are dropped.
            if (!string.IsNullOrWhiteSpace(mtrSetting.Value) && !string.IsNullOrWhiteSpace(mtrSetting.Key))
            {
                this.subscription.Publish(new MtrSettingUpdateRequested { Name = mtrSetting.Key, Value = mtrSetting.Value });
            }
        }
    }

    private void ProcessPolicyUpdate<T>(List<string> lensDeviceIds, T policy)
    {
        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            var lensDeviceIdString = string.Join(", ", lensDeviceIds);
            this.logger.LogDebug("Processing {PolicyType} settings policy for [{LensDeviceIds}]", typeof(T).Name, lensDeviceIdString);
        }

        SettingsHelper settingsHelper = new(policy);

        var settingsList = settingsHelper.GetPropertiesMap();
        // This only logs: the map is still published, and PublishSetSettingsEvents skips blank
        // values itself unless an auto-mode setting is linked.
        if (settingsList == null || settingsList.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
        {
            this.logger.LogDebug("No values were found for {PolicyType} settings policy", typeof(T).Name);
        }

        this.PublishSetSettingsEvents(lensDeviceIds, settingsList);
    }

    private void PublishSetSettingsEvents(List<string> lensDeviceIds, Dictionary<string, string> settingsList)
    {
        try
        {
            foreach (var lensDeviceId in lensDeviceIds)
            {
                string deviceId = string.Empty;
                // A lens device id with no recorded device id is skipped silently. The try covers
                // the whole loop, so one exception stops the remaining settings and devices.
                if (this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out deviceId) ||
                    this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId))
                {
                    foreach (var settingEntry in settingsList)
                    {
                        // A setting whose schema names an auto-mode companion that has a non-blank
                        // value in the same map is published even with a blank value of its own,
                        // carrying the companion's flag.
                        bool hasLinkedAutoModeSetting = this.HasLinkedAutoModeValue(settingEntry.Key, settingsList, out bool autoModeValue);

                        if (!hasLinkedAutoModeSetting && string.IsNullOrWhiteSpace(settingEntry.Value))
                        {
                            continue;
                        }

                        var clockworkSettingName = settingEntry.Key;
                        // Map keys are either attribute names or property names; this finds the
                        // attribute name through whichever schema type declares the setting,
                        // taking the first non-empty match.
                        var clockworkSettingNameAttribute = SchemaSettingProperties<SettingNameAttribute>(settingEntry.Key).FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.Name))?.Name;

                        // Auto-mode companions are keyed by property name, because SettingsHelper
                        // rejects underscore-prefixed attribute names. They are not sent as
                        // settings of their own, since they reach the device only as the AutoMode
                        // flag of the setting that links to them.
                        if (string.Equals(clockworkSettingNameAttribute, "__AutoModeSetting__"))
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(clockworkSettingNameAttribute))
                        {
                            clockworkSettingName = clockworkSettingNameAttribute;
                        }

                        var clockworkSettingValue = this.GetClockworkSupportedValue(clockworkSettingName, settingEntry.Value);
                        this.logger.LogDebug("Requesting {SettingName} setting update to {SettingValue} (auto: {AutoMode}) for device {DeviceId}", clockworkSettingName, clockworkSettingValue, autoModeValue, deviceId);

                        this.subscription.Publish(new DeviceSettingUpdateRequested
                        {
                            DeviceId = deviceId,
                            SettingName = clockworkSettingName,
                            SettingValue = clockworkSettingValue,
                            AutoMode = autoModeValue,
                        });

                        // Restoring defaults also requests a device reset, right after the setting
                        // update itself.
                        if (clockworkSettingName == "Restore Defaults")
                        {
                            this.subscription.Publish(new DeviceResetRequested { DeviceId = deviceId });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error while requesting setting update");
        }
    }

    /// <summary>
    /// Two-level lookup in the mapping file with case-sensitive keys; any miss, or a missing map,
    /// returns an empty string, which GetClockworkSupportedValue treats as no mapping.
    /// </summary>
    public string GetSettingValue(string settingName, string value)
    {
        if (DeviceSettingsMap != null && DeviceSettingsMap.TryGetValue(settingName, out var settingMap))
        {
            if (settingMap.TryGetValue(value, out var settingValue))
            {
                return settingValue;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// For each of the listed schema types, finds the property whose SettingName attribute equals
    /// the name, or else a property with exactly that name, and returns that property's T attribute
    /// or null. This yields at most one entry per matching type, so callers pick the first
    /// non-empty result.
    /// </summary>
    private static IEnumerable<T?> SchemaSettingProperties<T>(string settingName)
        where T : Attribute
    {
        return new[]
        {
            typeof(CallControlUpdate),
            typeof(VideoPolicyUpdates),
            typeof(AudioPolicyUpdates),
            typeof(CustomPolicyUpdates),
            typeof(GeneralUpdateSchema),
            typeof(WirelessSettingsSchema),
            typeof(ValnenexPerimeterUpdate),
            typeof(DisplayPolicyUpdates),
        }.Select(type => type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<SettingNameAttribute>()?.Name == settingName) ?? type.GetProperty(settingName))
        .Where(prop => prop != null)
        .Select(prop => prop?.GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault() ?? null);
    }

    private bool HasLinkedAutoModeValue(string settingName, Dictionary<string, string> settingsList, out bool autoModeValue)
    {
        autoModeValue = false;
        var autoModeSettingName = SchemaSettingProperties<AutoModeSettingAttribute>(settingName).FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.AutoModeSetting))?.AutoModeSetting;
        // Returns false when no companion is declared, or when the companion is absent from the
        // map or blank.
        if (string.IsNullOrEmpty(autoModeSettingName) || !settingsList.TryGetValue(autoModeSettingName, out var autoModeSettingValue) || string.IsNullOrWhiteSpace(autoModeSettingValue))
        {
            return false;
        }

        // Case-insensitive: "True" gives true, while any other text, such as "1", gives false but
        // still counts as linked.
        autoModeValue = string.Equals(autoModeSettingValue.ToLower(), "true");

        return true;
    }

    /// <summary>
    /// The mapping file wins. Failing that, a blank name or value gives null, a few names get
    /// built-in conversions, and any other value passes through unchanged; the result can be a
    /// string, a bool or an int.
    /// </summary>
    private object? GetClockworkSupportedValue(string settingName, string value)
    {
        var clockworkSettingValue = this.GetSettingValue(settingName, value);
        if (!string.IsNullOrEmpty(clockworkSettingValue))
        {
            return clockworkSettingValue;
        }

        if (string.IsNullOrWhiteSpace(settingName) || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        switch (settingName)
        {
            case "Camera Movement":
                // A case-insensitive match with the first option returns that option, and any
                // other value, including unknown text, returns the second.
                return value.Equals(CameraMovementOptions.CameraMovemementOptionsInClockwork[0], StringComparison.OrdinalIgnoreCase)
                    ? CameraMovementOptions.CameraMovemementOptionsInClockwork[0]
                    : CameraMovementOptions.CameraMovemementOptionsInClockwork[1];
            case "Tracking Speed":
                // Slow and Normal are matched case-insensitively; any other value becomes fast.
                if (value.Equals(TrackingSpeedOptions.Slow, StringComparison.OrdinalIgnoreCase))
                {
                    return CameraTrackingSpeed.CameraTrackingSpeedSlow.ToString();
                }
                else if (value.Equals(TrackingSpeedOptions.Normal, StringComparison.OrdinalIgnoreCase))
                {
                    return CameraTrackingSpeed.CameraTrackingSpeedNormal.ToString();
                }
                else
                {
                    return CameraTrackingSpeed.CameraTrackingSpeedFast.ToString();
                }

            case "Camera Tracking Mode":
                // The value is lowercased before the library lookup.
                return CameraTrackingMode.GetTrackingModeForLibrary(value.ToLower());
            case "Maximum Zoom":
                return value;
            case "Frame Size":
                // Tight and Medium are matched case-insensitively; any other value becomes wide.
                if (value.Equals(FrameSizeOptions.Tight, StringComparison.OrdinalIgnoreCase))
                {
                    return FrameSize.FrameSizeTight.ToString();
                }
                else if (value.Equals(FrameSizeOptions.Medium, StringComparison.OrdinalIgnoreCase))
                {
                    return FrameSize.FrameSizeMedium.ToString();
                }
                else
                {
                    return FrameSize.FrameSizeWide.ToString();
                }

            case "Anti-flicker (50Hz / 60Hz) solution":
                // Only the exact string "1" selects the 50 Hz option; anything else gives 60 Hz.
                if (value == "1")
                {
                    return AntiFlickerOptions.AF50Hz;
                }
                else
                {
                    return AntiFlickerOptions.AF60Hz;
                }
            case "Backlight Compensation":
                // "TRUE" gives the bool true and "false" gives false; otherwise the result is an
                // int, so "1" gives 1 and "yes" gives 0.
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (value.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                else
                {
                    return value.Equals("1") ? 1 : 0;
                }

            case "Enable Participant Counting":
                return value;
            default:
                return value;
        }
    }
}
