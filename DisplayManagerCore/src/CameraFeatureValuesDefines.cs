/*
 * Converts between camera field-of-view enum values and their text forms through two fixed lookup
 * tables, applied only for the CameraFOV feature. Text to enum falls back to Wide, while enum to
 * text reports through its return value whether the feature was CameraFOV.
 */
using DisplayManagerCore.DisplayCamera;
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;


namespace DisplayManagerCore;

public class CameraFeatureValuesDefines
{
    public static FOVType GetFOVType(CameraFeatureName feature, string value)
    {
        // Wide is returned for other features and for unknown or null text.
        FOVType type = FOVType.Wide;
        if (feature == CameraFeatureName.CameraFOV && value != null && FOVTypeValues.StringToFOVType.TryGetValue(value, out FOVType found))
        {
            type = found;
        }
        return type;
    }

    public static bool GetFOVTypeString(CameraFeatureName feature, FOVType value, out string strValue)
    {
        if (feature == CameraFeatureName.CameraFOV)
        {
            // If the enum value has no entry, TryGetValue leaves strValue null and the method
            // still returns true, because the result reports only whether the feature is
            // CameraFOV.
            FOVTypeValues.FOVTypeToString.TryGetValue(value, out strValue);
            return true;
        }
        // Any feature other than CameraFOV gets the text "Unknown" and a false result.
        strValue = "Unknown";
        return false;
    }

    public static class FOVTypeValues
    {
        public static Dictionary<FOVType, string> FOVTypeToString = new Dictionary<FOVType, string>()
        {
            { FOVType.Wide, "Wide" },
            { FOVType.Narrow, "Narrow" },
            { FOVType.Medium, "Medium" },
        };

        public static Dictionary<string, FOVType> StringToFOVType = new Dictionary<string, FOVType>()
        {
            { "Wide", FOVType.Wide },
            { "Narrow", FOVType.Narrow },
            { "Medium", FOVType.Medium },
        };
    }
}
