namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Ids of a display camera's features; a camera is built with Enum.GetValues of this type.
    /// </summary>
    public enum CameraFeatureName
    {
        Unknown,
        CameraBrightness,
        CameraContrast,
        CameraBackLightCompensation,
        CameraPan,
        CameraSaturation,
        CameraTilt,
        CameraWhiteBalance,
        CameraZoom,
        CameraFaceAE,
        CameraFOV,
        CameraAIBGBlur,
        CameraAIAutoFraming,
        CameraAIHDR,
        CameraAIFaceAE,
        CameraReset,
    }
}
