/*
 * Stands in for one display in the example host. The constructor builds one camera that covers
 * every CameraFeatureName value. It then asks FeatureDefinitionFactory for a definition of each
 * FeatureName, passing itself as both the feature device and the camera handler. Only definitions
 * that are non-null and supported are kept in Features, which GetFeatureDefinition reads later.
 */
using DisplayManagerCore;
using DisplayManagerCore.Defines;
using DisplayManagerCore.DisplayCamera;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore.Example
{
    /// <summary>
    /// The host's side of one display: its camera and its features, each built through the factories.
    /// </summary>
    public class SimulatedDisplay : IFeatureDevice, IDisplayCamerasHandler
    {
        private readonly DisplayControls _controls;
        private readonly string _deviceId;
        private readonly List<DisplayCamera.DisplayCamera> _cameras = new();

        public Dictionary<FeatureName, FeatureDefinition> Features { get; } = new();

        public SimulatedDisplay(DisplayControls controls, string deviceId, string cameraPath, Action<string, DisplaySetting> notifyUpdate)
        {
            _controls = controls;
            _deviceId = deviceId;
            // The camera list is filled before the feature loop, so any GetCameras call the
            // factory makes already sees this camera.
            _cameras.Add(new DisplayCamera.DisplayCamera(controls, "Display Camera", cameraPath, Enum.GetValues(typeof(CameraFeatureName)), notifyUpdate));
            foreach (FeatureName name in Enum.GetValues(typeof(FeatureName)))
            {
                var feature = FeatureDefinitionFactory.CreateFeatureDefinition(this, this, name);
                // Null and unsupported definitions are dropped, so a name missing from Features
                // means the factory gave nothing usable.
                if (feature != null && feature.IsSupported)
                {
                    Features[name] = feature;
                }
            }
        }

        public IDisplayControls GetDisplayControls() => _controls;

        public string GetDeviceId() => _deviceId;

        /// <summary>
        /// The argument is an object, so any value that is not a FeatureName, or a name dropped in
        /// the constructor, yields null.
        /// </summary>
        public FeatureDefinition GetFeatureDefinition(object feature) =>
            feature is FeatureName name && Features.TryGetValue(name, out var definition) ? definition : null;

        /// <summary>
        /// This returns the live list rather than a copy, so a caller that changes it changes this
        /// display's cameras.
        /// </summary>
        public List<DisplayCamera.DisplayCamera> GetCameras() => _cameras;
    }
}
