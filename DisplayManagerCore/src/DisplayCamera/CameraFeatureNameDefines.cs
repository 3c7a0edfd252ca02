/*
 * Maps each camera feature value to the fixed label shown for it, and lists device-ID fragments
 * used to recognise AI-capable cameras. The camera feature classes take their labels from
 * GetCameraFeatureLabel in their base constructor calls. The AI features check AICameraVidPids
 * when deciding whether they are supported.
 */
using System.Collections.Generic;

namespace DisplayManagerCore.DisplayCamera
{
    public class CameraFeatureNameDefines
    {
        /// <summary>
        /// Label lookup table; IsCameraFeature searches its values, so two features sharing one
        /// label could not be told apart by label.
        /// </summary>
        private static readonly Dictionary<CameraFeatureName, string> CameraFeatureNameLabel = new()
        {
            { CameraFeatureName.CameraBrightness, "Display Camera Brightness" },
            { CameraFeatureName.CameraContrast, "Display Camera Contrast" },
            { CameraFeatureName.CameraBackLightCompensation, "Display Camera Backlight Compensation" },
            { CameraFeatureName.CameraPan, "Display Camera Pan" },
            { CameraFeatureName.CameraSaturation, "Display Camera Saturation" },
            { CameraFeatureName.CameraTilt, "Display Camera Tilt" },
            { CameraFeatureName.CameraWhiteBalance, "Display Camera White Balance" },
            { CameraFeatureName.CameraZoom, "Display Camera Zoom" },
            { CameraFeatureName.CameraFaceAE, "Display Camera Face AE" },
            { CameraFeatureName.CameraFOV, "Display Camera FOV" },
            { CameraFeatureName.CameraAIBGBlur, "Display Camera Background Blur" },
            { CameraFeatureName.CameraAIAutoFraming, "Display Camera Auto Framing" },
            { CameraFeatureName.CameraAIHDR, "Display Camera HDR" },
            { CameraFeatureName.CameraAIFaceAE, "Display Camera AI Face AE" },
            { CameraFeatureName.CameraReset, "Display Camera Reset" },
        };

        /// <summary>
        /// Each entry is matched as a substring of a camera's device ID, and the match is
        /// case-sensitive.
        /// </summary>
        public static readonly List<string> AICameraVidPids = new()
        {
            "vid_03f0&pid_06b5"
        };

        public static string GetCameraFeatureLabel(CameraFeatureName feature)
        {
            if (CameraFeatureNameLabel.TryGetValue(feature, out string label))
            {
                return label;
            }
            // A feature with no entry in the table gets an empty label instead of an exception.
            return string.Empty;
        }

        public static bool IsCameraFeature(string featureName)
        {
            // Compares against label text, not enum names, with an exact and case-sensitive linear
            // search over every label.
            return CameraFeatureNameLabel.ContainsValue(featureName);
        }
    }
}
