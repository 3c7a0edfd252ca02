/*
 * FeatureNameDefines holds two static tables keyed by FeatureName and a lookup for each. The label
 * table has an entry for all 29 features, while the VCP table covers only 19. Each lookup uses
 * TryGetValue and turns a miss into a fallback value instead of throwing. Callers therefore check
 * for an empty label or VCP_FEATURE_NOT_FOUND rather than catching exceptions.
 */
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Label and VCP code of each display feature. Labels differ from the camera labels, which all start
    /// with "Display Camera".
    /// </summary>
    public static class FeatureNameDefines
    {
        /// <summary>
        /// Labels mostly spell out the member name with spaces, but some differ: MacAddress becomes
        /// "MAC Address" and UsbcConfigurationStatus becomes "USB-C Configuration". Since every
        /// member is listed, the empty-string fallback is reached only by a value outside the enum,
        /// such as (FeatureName)99.
        /// </summary>
        private static readonly Dictionary<FeatureName, string> FeatureNameLabel = new()
        {
            { FeatureName.Brightness, "Brightness" },
            { FeatureName.AutoBrightness, "Auto Brightness" },
            { FeatureName.Contrast, "Contrast" },
            { FeatureName.Sharpness, "Sharpness" },
            { FeatureName.DynamicContrast, "Dynamic Contrast" },
            { FeatureName.BlackStretch, "Black Stretch" },
            { FeatureName.InputSource, "Input Source" },
            { FeatureName.AutoSwitchInputSource, "Auto Switch Input Source" },
            { FeatureName.ColorPreset, "Color Preset" },
            { FeatureName.CustomRGB, "Custom RGB" },
            { FeatureName.CustomRed, "Custom Red" },
            { FeatureName.CustomGreen, "Custom Green" },
            { FeatureName.CustomBlue, "Custom Blue" },
            { FeatureName.PowerConsumption, "Power Consumption" },
            { FeatureName.PowerMode, "Power Mode" },
            { FeatureName.HotPlugDetection, "Hot Plug Detection" },
            { FeatureName.ResolutionAndRefreshRate, "Resolution And Refresh Rate" },
            { FeatureName.Resolution, "Resolution" },
            { FeatureName.RefreshRate, "Refresh Rate" },
            { FeatureName.CamerasList, "Cameras List" },
            { FeatureName.SystemVolume, "System Volume" },
            { FeatureName.SystemMute, "System Mute" },
            { FeatureName.AINoiseCancellation, "AI Noise Cancellation" },
            { FeatureName.HardwareRevision, "Hardware Revision" },
            { FeatureName.MacAddress, "MAC Address" },
            { FeatureName.ResponseTime, "Response Time" },
            { FeatureName.AutoSleep, "Auto Sleep" },
            { FeatureName.FactoryReset, "Factory Reset" },
            { FeatureName.UsbcConfigurationStatus, "USB-C Configuration" },
        };

        /// <summary>
        /// The VCP code matched against the display's supported features; only features on the monitor's
        /// DDC/CI have one.
        /// </summary>
        private static readonly Dictionary<FeatureName, VCPMasterFunction> FeatureVCPMasterFunction = new()
        {
            { FeatureName.Brightness, VCPMasterFunction.VCP_FEATURE_LUMINANCE },
            { FeatureName.AutoBrightness, VCPMasterFunction.VCP_FEATURE_AUTO_BRIGHTNESS },
            { FeatureName.Contrast, VCPMasterFunction.VCP_FEATURE_CONTRAST },
            { FeatureName.Sharpness, VCPMasterFunction.VCP_FEATURE_SHARPNESS },
            { FeatureName.DynamicContrast, VCPMasterFunction.VCP_FEATURE_DYNAMIC_CONTRAST },
            { FeatureName.BlackStretch, VCPMasterFunction.VCP_FEATURE_BLACK_STRETCH },
            { FeatureName.InputSource, VCPMasterFunction.VCP_FEATURE_INPUT_SELECT },
            { FeatureName.AutoSwitchInputSource, VCPMasterFunction.VCP_FEATURE_AUTO_SWITCH_INPUT },
            { FeatureName.ColorPreset, VCPMasterFunction.VCP_FEATURE_COLOR_PRESET },
            { FeatureName.CustomRed, VCPMasterFunction.VCP_FEATURE_CUSTOM_RED_GAIN },
            { FeatureName.CustomGreen, VCPMasterFunction.VCP_FEATURE_CUSTOM_GREEN_GAIN },
            { FeatureName.CustomBlue, VCPMasterFunction.VCP_FEATURE_CUSTOM_BLUE_GAIN },
            { FeatureName.PowerMode, VCPMasterFunction.VCP_FEATURE_POWER_MODE },
            { FeatureName.HotPlugDetection, VCPMasterFunction.VCP_FEATURE_HOT_PLUG_DETECTION },
            { FeatureName.AINoiseCancellation, VCPMasterFunction.VCP_FEATURE_AI_NOISE_CANCELLATION },
            { FeatureName.ResponseTime, VCPMasterFunction.VCP_FEATURE_RESPONSE_TIME },
            { FeatureName.AutoSleep, VCPMasterFunction.VCP_FEATURE_AUTO_SLEEP },
            { FeatureName.FactoryReset, VCPMasterFunction.VCP_FEATURE_FACTORY_RESET },
            { FeatureName.UsbcConfigurationStatus, VCPMasterFunction.VCP_FEATURE_USBC_CONFIGURATION },
        };

        /// <summary>
        /// Reverse lookups by label are not offered, so the labels are for display only.
        /// </summary>
        public static string GetFeatureLabel(FeatureName feature)
        {
            // A missing key gives string.Empty, never null.
            return FeatureNameLabel.TryGetValue(feature, out string label) ? label : string.Empty;
        }

        /// <summary>
        /// Ten features have no code: CustomRGB, PowerConsumption, the three resolution and refresh
        /// features, CamerasList, SystemVolume, SystemMute, HardwareRevision and MacAddress. For
        /// these, for example SystemVolume, the lookup returns VCP_FEATURE_NOT_FOUND. CustomRGB has
        /// no code of its own, while CustomRed, CustomGreen and CustomBlue each have a gain code.
        /// </summary>
        public static VCPMasterFunction GetVCPMasterFunction(FeatureName feature)
        {
            // The miss value is a member of the same enum, so callers must compare against
            // VCP_FEATURE_NOT_FOUND explicitly.
            return FeatureVCPMasterFunction.TryGetValue(feature, out VCPMasterFunction code) ? code : VCPMasterFunction.VCP_FEATURE_NOT_FOUND;
        }
    }
}
