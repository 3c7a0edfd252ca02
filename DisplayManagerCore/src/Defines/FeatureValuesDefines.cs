/*
 * FeatureValuesDefines keeps two static tables. StringValues maps each sub-function of a choice
 * feature to a display name. BoolValues gives a switch feature its On and Off sub-functions. The
 * Get…String and Get…Bool methods read from display value to client value, and the two
 * GetVCPSubFunction overloads go the other way. The two tables share no feature, so a feature gets
 * a result from only one pair of methods.
 */
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Two-way tables between the display's VCP sub-functions and the values clients see: names for choice
    /// features, on/off codes for switches. A missing entry gives false or SUB_FUNCTION_NOT_FOUND.
    /// </summary>
    public static class FeatureValuesDefines
    {
        /// <summary>
        /// Reverse lookup by name relies on names within one feature being distinct, which holds
        /// for all four inner tables. Names from one feature mean nothing for another: "Default" is
        /// known only under ColorPreset.
        /// </summary>
        private static readonly Dictionary<FeatureName, Dictionary<VCPSubFunction, string>> StringValues = new()
        {
            {
                FeatureName.InputSource, new()
                {
                    { VCPSubFunction.SUB_FUNCTION_0F_DISPLAYPORT_1, "DisplayPort" },
                    { VCPSubFunction.SUB_FUNCTION_11_HDMI_1, "HDMI 1" },
                    { VCPSubFunction.SUB_FUNCTION_12_HDMI_2, "HDMI 2" },
                    { VCPSubFunction.SUB_FUNCTION_1B_USB_C, "USB-C" },
                }
            },
            {
                FeatureName.ResponseTime, new()
                {
                    { VCPSubFunction.SUB_FUNCTION_00_NORMAL, "Normal" },
                    { VCPSubFunction.SUB_FUNCTION_01_FAST, "Fast" },
                    { VCPSubFunction.SUB_FUNCTION_02_FASTEST, "Fastest" },
                    { VCPSubFunction.SUB_FUNCTION_03_FORCED_NORMAL, "Forced Normal" },
                    { VCPSubFunction.SUB_FUNCTION_04_FORCED_FAST, "Forced Fast" },
                    { VCPSubFunction.SUB_FUNCTION_05_FORCED_FASTEST, "Forced Fastest" },
                    { VCPSubFunction.SUB_FUNCTION_06_EXTREME, "Extreme" },
                }
            },
            {
                FeatureName.UsbcConfigurationStatus, new()
                {
                    { VCPSubFunction.SUB_FUNCTION_01_USB3, "USB 3" },
                    { VCPSubFunction.SUB_FUNCTION_02_USB2, "USB 2" },
                }
            },
            {
                FeatureName.ColorPreset, new()
                {
                    { VCPSubFunction.SUB_FUNCTION_17_DEFAULT, "Default" },
                    { VCPSubFunction.SUB_FUNCTION_18_SRGB, "sRGB" },
                    { VCPSubFunction.SUB_FUNCTION_22_P3_VK240pHDR, "P3 HDR" },
                    { VCPSubFunction.SUB_FUNCTION_27_DCI_P3, "DCI-P3" },
                    { VCPSubFunction.SUB_FUNCTION_0B_USER_1, "Custom" },
                }
            },
        };

        /// <summary>
        /// The Off code varies by feature: AutoSleep uses SUB_FUNCTION_02_OFF, DynamicContrast and
        /// PowerMode use their own codes, and the rest use SUB_FUNCTION_00_OFF. A raw value can
        /// only be read as on or off against its own feature's pair.
        /// </summary>
        private static readonly Dictionary<FeatureName, (VCPSubFunction On, VCPSubFunction Off)> BoolValues = new()
        {
            { FeatureName.AutoSleep, (VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_02_OFF) },
            { FeatureName.AutoSwitchInputSource, (VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_00_OFF) },
            { FeatureName.AINoiseCancellation, (VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_00_OFF) },
            // Bit 3 is on, bit 2 is off.
            { FeatureName.DynamicContrast, (VCPSubFunction.SUB_FUNCTION_08_ON, VCPSubFunction.SUB_FUNCTION_04_OFF) },
            { FeatureName.AutoBrightness, (VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_00_OFF) },
            { FeatureName.BlackStretch, (VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_00_OFF) },
            { FeatureName.HotPlugDetection, (VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_00_OFF) },
            // MCCS power mode: 0x01 on, 0x04 off.
            { FeatureName.PowerMode, (VCPSubFunction.SUB_FUNCTION_01_ON, VCPSubFunction.SUB_FUNCTION_04_OFF) },
        };

        public static bool GetVCPSubFunctionString(FeatureName feature, VCPSubFunction value, out string strValue)
        {
            // Both the feature and the sub-function must be found. The inner TryGetValue writes
            // strValue on success.
            if (StringValues.TryGetValue(feature, out var values) && values.TryGetValue(value, out strValue))
            {
                return true;
            }
            // On any miss the out value is an empty string, so callers must test the return value,
            // not the string.
            strValue = string.Empty;
            return false;
        }

        /// <summary>
        /// The same name as GetVCPSubFunction(FeatureName, bool) but a string argument; callers
        /// pick the overload matching the feature's table.
        /// </summary>
        public static VCPSubFunction GetVCPSubFunction(FeatureName feature, string value)
        {
            if (StringValues.TryGetValue(feature, out var values))
            {
                // Linear scan with ordinal, case-sensitive equality. For InputSource, "HDMI 1"
                // gives SUB_FUNCTION_11_HDMI_1, while "hdmi 1" gives SUB_FUNCTION_NOT_FOUND.
                foreach (var entry in values.Where(entry => entry.Value == value))
                {
                    return entry.Key;
                }
            }
            // Also reached for a feature with no string table, such as Brightness.
            return VCPSubFunction.SUB_FUNCTION_NOT_FOUND;
        }

        public static bool GetVCPSubFunctionBool(FeatureName feature, VCPSubFunction value, out bool boolValue)
        {
            // Set before any check so it is false on every failing path.
            boolValue = false;
            // A value matching neither of the feature's two codes is rejected rather than read as
            // off. A feature without a pair, such as Brightness, also returns false.
            if (!BoolValues.TryGetValue(feature, out var codes) || (value != codes.On && value != codes.Off))
            {
                return false;
            }
            // True only for the On code; the Off code gives false with a true return.
            boolValue = value == codes.On;
            return true;
        }

        public static VCPSubFunction GetVCPSubFunction(FeatureName feature, bool value)
        {
            // Features outside BoolValues, for example Contrast or InputSource, get
            // SUB_FUNCTION_NOT_FOUND.
            if (!BoolValues.TryGetValue(feature, out var codes))
            {
                return VCPSubFunction.SUB_FUNCTION_NOT_FOUND;
            }
            // The feature's own pair decides the code: AutoSleep with false gives
            // SUB_FUNCTION_02_OFF, while AutoBrightness with false gives SUB_FUNCTION_00_OFF.
            return value ? codes.On : codes.Off;
        }
    }
}
