using System;
using System.Collections.Generic;

namespace DisplayManagerCore.DisplayCamera
{
    // A class to create a FeatureDefinition based on feature type
    public class DisplayCameraFeatureFactory
    {
        // A dictionary to map feature names to corresponding FeatureDefinition creation functions
        private static readonly Dictionary<CameraFeatureName, Func<IFeatureDevice, FeatureDefinition>> _featureMap = new Dictionary<CameraFeatureName, Func<IFeatureDevice, FeatureDefinition>>
        {
            { CameraFeatureName.CameraBrightness, (d) => new DisplayCameraBrightness(d) },
            { CameraFeatureName.CameraContrast, (d) => new DisplayCameraContrast(d) },
            { CameraFeatureName.CameraBackLightCompensation, (d) => new DisplayCameraBackLightCompensation(d) },
            { CameraFeatureName.CameraPan, (d) => new DisplayCameraPan(d) },
            { CameraFeatureName.CameraSaturation, (d) => new DisplayCameraSaturation(d) },
            { CameraFeatureName.CameraTilt, (d) => new DisplayCameraTilt(d) },
            { CameraFeatureName.CameraWhiteBalance, (d) => new DisplayCameraWhiteBalance(d) },
            { CameraFeatureName.CameraZoom, (d) => new DisplayCameraZoom(d) },
            { CameraFeatureName.CameraFaceAE, (d) => new DisplayCameraFaceAE(d) },
            { CameraFeatureName.CameraFOV, (d) => new DisplayCameraFOV(d) },
            { CameraFeatureName.CameraAIBGBlur, (d) => new DisplayCameraAIBGBlur(d) },
            { CameraFeatureName.CameraAIAutoFraming, (d) => new DisplayCameraAIAutoFraming(d) },
            { CameraFeatureName.CameraAIHDR, (d) => new DisplayCameraAIHDR(d) },
            { CameraFeatureName.CameraAIFaceAE, (d) => new DisplayCameraAIFaceAE(d) },
            { CameraFeatureName.CameraReset, (d) => new CameraReset(d) },
        };

        // A static method to create a FeatureDefinition based on the feature name
        public static FeatureDefinition CreateFeatureDefinition(IFeatureDevice device, CameraFeatureName feature)
        {
            // Check if the dictionary contains the feature name and invoke the corresponding creation function
            if (_featureMap.TryGetValue(feature, out var creator))
            {
                // Each creator runs a feature constructor, which queries the camera and may throw
                // on a null device.
                return creator(device);
            }
            // Otherwise, return null
            else
            {
                // Features without an entry in the map give null, and callers skip them.
                return null;
            }
        }
    }

}
