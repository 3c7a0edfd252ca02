using HP.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore
{
    /// <summary>
    /// A display or display camera as its features see it: the SDK controls, the id every SDK call takes, and
    /// its other features, looked up by FeatureName or CameraFeatureName.
    /// </summary>
    public interface IFeatureDevice
    {
        IDisplayControls GetDisplayControls();

        string GetDeviceId();

        /// <summary>
        /// Null when the device has no such feature.
        /// </summary>
        FeatureDefinition GetFeatureDefinition(object feature);
    }
}
