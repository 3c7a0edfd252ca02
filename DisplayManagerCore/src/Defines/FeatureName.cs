/*
 * Display feature ids, used as keys of the label, VCP-code and value tables.
 */
namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Ids of the display's features.
    /// </summary>
    public enum FeatureName
    {
        /// <summary>
        /// The members take implicit values in declaration order, Brightness 0 through
        /// UsbcConfigurationStatus 28. Inserting a member in the middle shifts every later value.
        /// </summary>
        Brightness,
        AutoBrightness,
        Contrast,
        Sharpness,
        DynamicContrast,
        BlackStretch,
        InputSource,
        AutoSwitchInputSource,
        ColorPreset,
        CustomRGB,
        CustomRed,
        CustomGreen,
        CustomBlue,
        PowerConsumption,
        PowerMode,
        HotPlugDetection,
        ResolutionAndRefreshRate,
        Resolution,
        RefreshRate,
        CamerasList,
        SystemVolume,
        SystemMute,
        AINoiseCancellation,
        HardwareRevision,
        MacAddress,
        ResponseTime,
        AutoSleep,
        FactoryReset,
        UsbcConfigurationStatus,
    }
}
