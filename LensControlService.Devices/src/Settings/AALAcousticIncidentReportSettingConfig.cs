using System;
using System.Collections.Generic;
using System.Linq;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.PolyDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// This class overrides the OnSettingChanged function to publish an AcousticIncidentOccurred event for "AAL Acoustic Incident Report".
/// </summary>
internal class AALAcousticIncidentReportSettingConfig : SettingConfigBase
{
    /// <summary>
    /// Created from the factory so log category is this class.
    /// </summary>
    readonly ILogger<AALAcousticIncidentReportSettingConfig> logger;
    readonly ISubscription subscription;

    /// <summary>
    /// Names used for the valueCompound.
    /// </summary>
    readonly string gainThresholdName = "gain threshold";
    /// <summary>
    /// These keys must match the compound entry names exactly; lookup is ordinal and
    /// case-sensitive.
    /// </summary>
    readonly string gainDurationThresholdName = "duration threshold";
    readonly string activeLimitersName = "activeLimiters";
    readonly string incidentDurationName = "incident duration";
    readonly string audioLevelBeforeLimitingName = "audio level before limiting";
    readonly string audioLevelAfterLimitingName = "audio level after limiting";

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="loggerFactory">Used to make the logger.</param>
    /// <param name="settingName">Used for SettingConfigBase.</param>
    /// <param name="subscription">Used to send the event.</param>
    public AALAcousticIncidentReportSettingConfig(ILoggerFactory loggerFactory, string settingName, ISubscription subscription) : base(settingName)
    {
        logger = loggerFactory.CreateLogger<AALAcousticIncidentReportSettingConfig>();
        this.subscription = subscription;
    }

    /// <inheritdoc />
    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // Device ID is sanitised once and reused for every log line, including the error path.
        string lensDeviceId = SanitizeLogValue(device.LensDeviceId);
        // Any exception is logged and swallowed; the changed setting is always returned unchanged
        // so the caller's flow continues.
        try
        {
            logger.LogDebug("[{LensDeviceId:l}] Acoustic Incident Report.", lensDeviceId);
            // An empty or missing compound returns early before the debug summary is logged.
            if (changedSetting.ValueCompound == null || changedSetting.ValueCompound.Count == 0)
            {
                return changedSetting;
            }

            // Exit if setting name is not equal to the expected name or if valueCompound is null or empty
            if (ShouldSkipProcessing(changedSetting))
            {
                // Only a setting named exactly "AAL Acoustic Incident Report" is processed; any
                // other name passes through untouched.
                return changedSetting;
            }

            // Defaults of zero stay in place for fields after a failed parse, so the debug log can
            // show zeros that were never reported.
            int gainThresholdValue = 0;
            int durationThresholdValue = 0;
            int activeLimitersValue = 0;
            int incidentDurationValue = 0;
            int audioLevelBeforeValue = 0;
            int audioLevelAfterValue = 0;

            // Obtain values from changedSetting, exit if any parse fails.
            bool parseResult = ParseAcousticIncidentReportSetting(changedSetting.ValueCompound,
                ref gainThresholdValue, ref durationThresholdValue, ref activeLimitersValue, ref incidentDurationValue, ref audioLevelBeforeValue, ref audioLevelAfterValue);

            // The event needs a device path; with neither bus ID set, nothing is published even if
            // parsing succeeded.
            string devicePath = GetDevicePath(device);
            if (parseResult && !string.IsNullOrEmpty(devicePath))
            {
                PublishAcousticIncidentReport(devicePath, gainThresholdValue, durationThresholdValue, activeLimitersValue, incidentDurationValue, audioLevelBeforeValue, audioLevelAfterValue);
            }

            logger.LogDebug(
                "[{LensDeviceId:l}] Acoustic Incident Report: gain threshold: {GainThresholdValue}, duration threshold: {DurationThresholdValue}, active limiters: {ActiveLimitersValue}, incident duration: {IncidentDurationValue}, audio level before limiting: {AudioLevelBeforeValue}, audio level after limiting: {AudioLevelAfterValue}",
                lensDeviceId,
                gainThresholdValue,
                durationThresholdValue,
                activeLimitersValue,
                incidentDurationValue,
                audioLevelBeforeValue,
                audioLevelAfterValue);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LensDeviceId:l}] Failed during \"Acoustic Incident Report\" processing.", lensDeviceId);
            return changedSetting;
        }

        return changedSetting;
    }

    /// <summary>
    /// Prevents log forging from externally supplied values by removing linefeeds.
    /// </summary>
    /// <param name="value">Value derived from setting data.</param>
    /// <returns>String that is safe to log.</returns>
    static string SanitizeLogValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Carriage return and line feed become spaces so one value cannot start a new log line;
        // length is preserved.
        return value.Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Determines if we process valueCompound for acoustic incident report.
    /// </summary>
    /// <param name="changedSetting">Changed setting.</param>
    /// <returns>True if should skip data processing, false otherwise.</returns>
    bool ShouldSkipProcessing(Setting changedSetting)
    {
        // Name matching is ordinal and case-sensitive; the compound check repeats the caller's
        // test for callers that skip it.
        return string.IsNullOrWhiteSpace(changedSetting.Name)
              || !changedSetting.Name.Equals("AAL Acoustic Incident Report")
              || changedSetting.ValueCompound == null || changedSetting.ValueCompound.Count == 0;
    }

    /// <summary>
    /// Parses setting data and grabs values relevent for the event.
    /// </summary>
    /// <param name="valueCompound">valueCompound of the changedSetting.</param>
    /// <param name="gainThresholdValue">GainThresholdValue parsed from valueCompound.</param>
    /// <param name="durationThresholdValue">DurationThresholdValue parsed from valueCompound.</param>
    /// <param name="activeLimitersValue">ActiveLimitersValue parsed from valueCompound.</param>
    /// <param name="incidentDurationValue">IncidentDurationValue parsed from valueCompound.</param>
    /// <param name="audioLevelBeforeValue">AudioLevelBeforeValue parsed from valueCompound.</param>
    /// <param name="audioLevelAfterValue">AudioLevelAfterValue parsed from valueCompound.</param>
    /// <returns>True if no parsing problems, false otherwise.</returns>
    bool ParseAcousticIncidentReportSetting(
        List<BusListSettingsValueCompound> valueCompound,
        ref int gainThresholdValue,
        ref int durationThresholdValue,
        ref int activeLimitersValue,
        ref int incidentDurationValue,
        ref int audioLevelBeforeValue,
        ref int audioLevelAfterValue)
    {
        // Parsing stops at the first missing or non-integer key, so all six values are required
        // for the event.
        bool gainThresholdResult = GetValueCompoundIntValue(valueCompound, gainThresholdName, ref gainThresholdValue);
        if (!gainThresholdResult)
        {
            return false;
        }

        bool durationThresholdResult = GetValueCompoundIntValue(valueCompound, gainDurationThresholdName, ref durationThresholdValue);
        if (!durationThresholdResult)
        {
            return false;
        }

        bool activeLimitersResult = GetValueCompoundIntValue(valueCompound, activeLimitersName, ref activeLimitersValue);
        if (!activeLimitersResult)
        {
            return false;
        }

        bool incidentDurationResult = GetValueCompoundIntValue(valueCompound, incidentDurationName, ref incidentDurationValue);
        if (!incidentDurationResult)
        {
            return false;
        }

        bool audioLevelBeforeResult = GetValueCompoundIntValue(valueCompound, audioLevelBeforeLimitingName, ref audioLevelBeforeValue);
        if (!audioLevelBeforeResult)
        {
            return false;
        }

        bool audioLevelAfterResult = GetValueCompoundIntValue(valueCompound, audioLevelAfterLimitingName, ref audioLevelAfterValue);
        if (!audioLevelAfterResult)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Searches for the value compound provided by keyName and parses and outputs the value.
    /// </summary>
    /// <param name="valueCompound">List of value compounds from the setting.</param>
    /// <param name="keyName">Value to search for within the value compound.</param>
    /// <param name="outValue">Corresponding value to the keyName.</param>
    /// <returns>True if the value was found and parsed, false otherwise.</returns>
    bool GetValueCompoundIntValue(List<BusListSettingsValueCompound> valueCompound, string keyName, ref int outValue)
    {
        try
        {
            // If the key is absent the lookup yields null, the string becomes null and TryParse
            // returns false with outValue set to zero.
            BusListSettingsValueCompound? keyValuePair = valueCompound.FirstOrDefault(value => value.Name == keyName);
            // Values are parsed from their string form, so a non-integer such as "12.5" fails
            // rather than truncating.
            return int.TryParse(keyValuePair?.Value?.ToString(), out outValue);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the device path of the given device.
    /// </summary>
    /// <param name="device">Device to get the path for.</param>
    /// <returns>The path of the device.</returns>
    string GetDevicePath(IAttachedDevice device)
    {
        // The primary connection bus ID wins over the USB one; an empty string is returned when
        // neither is set.
        string devicePath = string.Empty;

        if (!string.IsNullOrEmpty(device.Properties?.PrimaryConnectionBusDeviceId))
        {
            devicePath = device.Properties.PrimaryConnectionBusDeviceId!;
        }
        else if (!string.IsNullOrEmpty(device.Properties?.UsbConnectionBusDeviceId))
        {
            devicePath = device.Properties.UsbConnectionBusDeviceId!;
        }

        return devicePath;
    }

    /// <summary>
    /// Publishes the AcousticIncidentOccurred event.
    /// </summary>
    /// <param name="devicePath">Path to the device publishing.</param>
    /// <param name="gainThresholdValue">Encoded gain threshold value.</param>
    /// <param name="durationThresholdValue">Encoded duration threshold value.</param>
    /// <param name="activeLimitersValue">0 or 1 for active limiter.</param>
    /// <param name="incidentDurationValue">Encoded incident duration value.</param>
    /// <param name="audioLevelBeforeValue">Encoded audio level before limiting value.</param>
    /// <param name="audioLevelAfterValue">Encoded audio level after limiting value.</param>
    void PublishAcousticIncidentReport(string devicePath, int gainThresholdValue, int durationThresholdValue, int activeLimitersValue, int incidentDurationValue, int audioLevelBeforeValue, int audioLevelAfterValue)
    {
        // Three values are fixed-point with eight fractional bits: 2560 becomes 10.0 and 384
        // becomes 1.5.
        var acousticIncidentOccurred = new AcousticIncidentOccurred
        {
            DevicePath = devicePath,
            DurationThreshold = durationThresholdValue,
            ActiveLimiters = activeLimitersValue,
            Duration = incidentDurationValue,
            GainThreshold = (float)gainThresholdValue / 256,
            PreLimiterSplEstimate = (float)audioLevelBeforeValue / 256,
            PostLimiterSplEstimate = (float)audioLevelAfterValue / 256,
            EventTime = DateTime.UtcNow.ToString(),
        };

        subscription.Publish(acousticIncidentOccurred);
    }
}
