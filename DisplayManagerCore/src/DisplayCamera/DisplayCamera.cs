/*
 * Wraps one camera as a feature device. The constructor builds an identity from the name and the
 * VID/PID found in the device path, creates a FeatureDefinition for each requested
 * CameraFeatureName through DisplayCameraFeatureFactory, and then registers with OSDSyncManager.
 * String-keyed calls resolve a label to an enum and then to a definition.
 * CheckFeatureValueForUpdate compares a camera reading with the cached value, and
 * FeatureValueChanged stores a value, sends a notification and reruns the dependency rules.
 * GetDeviceId returns the device path, while _deviceId holds the readable form that notifications
 * carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DisplayManagerCore.Utils;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Model.Camera;
using HP.ExternalDisplayControl.Interfaces;
using System.Threading.Tasks;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCamera : IFeatureDevice, IFeatureSyncDevice, IDisposable
    {
        /// <summary>
        /// Holds every feature the factory built, including unsupported ones, which stay in the
        /// table with IsVisible false.
        /// </summary>
        protected readonly Dictionary<CameraFeatureName, FeatureDefinition> _features;
        /// <summary>
        /// Maps Label to enum for the string-keyed methods; two features with the same Label make
        /// the constructor throw.
        /// </summary>
        protected readonly Dictionary<string, CameraFeatureName> _featuresByName;
        protected readonly DisplayControls _displayControls;

        protected readonly Action<string, DisplaySetting> _notifyUpdate;

        /// <summary>
        /// Readable form such as 'Cam (1234:ABCD)', sent with each notification; GetDeviceId
        /// returns the path instead.
        /// </summary>
        public string _deviceId { get; }
        public string _name { get; }
        public string _vid { get; }
        public string _pid { get; }
        public string _devicePath { get; private set; }

        public DisplayCamera(
            IDisplayControls displayControls,
            string name,
            string devicePath,
            Array cameraFeatureList,
            Action<string, DisplaySetting> notifyUpdate
        )
        {
            _name = name ?? throw new ArgumentNullException(nameof(name));

            // Extract VID and PID from the device path
            var (vid, pid) = UsbMethods.ExtractVidPid(devicePath);
            _vid = vid;
            _pid = pid;
            if (string.IsNullOrEmpty(_vid) || string.IsNullOrEmpty(_pid))
            {
                throw new ArgumentException("Invalid device path: VID or PID not found.");
            }
            _deviceId = GetDeviceId(_vid, _pid, _name);

            // The as-cast turns any other IDisplayControls implementation into this
            // ArgumentNullException. This field and _devicePath must be set before the loop below,
            // because feature constructors call GetDisplayControls and GetDeviceId on this object.
            _displayControls = (displayControls as DisplayControls) ?? throw new ArgumentNullException(nameof(displayControls));
            _devicePath = devicePath ?? throw new ArgumentNullException(nameof(devicePath));

            // Initialize the feature definitions for this monitor
            _features = new Dictionary<CameraFeatureName, FeatureDefinition>();
            _featuresByName = new Dictionary<string, CameraFeatureName>();

            // A feature listed twice makes _features.Add throw, which aborts construction.
            foreach (CameraFeatureName cameraFeature in cameraFeatureList)
            {
                // Add dependency rules and get the handler for the feature
                CameraFeatureDependencyDefines.HandleCameraDependentFeatures(GetDeviceId(), this, cameraFeature, null);

                FeatureDefinition featureDefinition = DisplayCameraFeatureFactory.CreateFeatureDefinition(this, cameraFeature);
                // Null means the factory has no entry for this feature, so it is skipped and
                // cannot be reached by label or by enum.
                if (featureDefinition != null)
                {
                    _features.Add(cameraFeature, featureDefinition);
                    _featuresByName.Add(featureDefinition.Label, cameraFeature);
                }
            }

            _notifyUpdate = notifyUpdate;

            // Runs last, once the feature table is filled; derived classes can override the
            // registration.
            EnableOSDSync();
        }

        public List<Object> GetFeatures()
        {
            return _features.Keys.Cast<Object>().ToList();
        }

        public IDisplayControls GetDisplayControls()
        {
            return _displayControls;
        }

        /// <summary>
        /// Returns the device path, not _deviceId; feature definitions and OSD sync deregistration
        /// both use this value.
        /// </summary>
        public string GetDeviceId()
        {
            return _devicePath;
        }
        /// <summary>
        /// Always succeeds with an empty string, whatever is passed; the Bool variant below
        /// likewise always gives false.
        /// </summary>
        public bool GetVCPSubFunctionString(object feature, object value, out string strValue)
        {
            strValue = String.Empty;
            return true;
        }
        public bool GetVCPSubFunctionBool(object feature, object value, out bool boolValue)
        {
            boolValue = false;
            return true;
        }

        /// <summary>
        /// Sync is removed before _devicePath is nulled because DisableOSDSync finds the device
        /// through GetDeviceId, which reads that path.
        /// </summary>
        public void Dispose()
        {
            DisableOSDSync();
            _features.Clear();
            _devicePath = null;
        }

        protected virtual void EnableOSDSync()
        {
            OSDSyncManager.AddDevice(this);
        }

        protected virtual void DisableOSDSync()
        {
            OSDSyncManager.RemoveDevice(GetDeviceId());
        }

        public bool SetFeatureValue(string featureName, object value)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                return false;
            }
            CameraFeatureName cameraFeatureNameEnum;
            if (!_featuresByName.TryGetValue(featureName, out cameraFeatureNameEnum))
            {
                return false;
            }
            FeatureDefinition featureDef;
            if (!_features.TryGetValue(cameraFeatureNameEnum, out featureDef))
            {
                return false;
            }
            // SetValue writes to the camera and then to the cache. The dependency rules run on the
            // thread pool even when it returns false, and the result is returned without waiting
            // for them, so their notifications can arrive later.
            bool result = featureDef.SetValue(value);
            Task.Run(() =>
            {
                CameraFeatureDependencyDefines.HandleCameraDependentFeatures(_deviceId, this, cameraFeatureNameEnum, _notifyUpdate);
            });
            return result;
        }

        /// <summary>
        /// Returns null for an empty name, an unknown label or a missing definition, using the same
        /// lookups as SetFeatureValue.
        /// </summary>
        public DisplaySetting GetSetting(string featureName)
        {
            if(string.IsNullOrEmpty(featureName))
            {
                return null;
            }

            CameraFeatureName cameraFeatureNameEnum;
            if(!_featuresByName.TryGetValue(featureName, out cameraFeatureNameEnum))
            {
                return null;
            }

            FeatureDefinition featureDef;
            if(!_features.TryGetValue(cameraFeatureNameEnum, out featureDef))
            {
                return null;
            }

            // Build and return the display setting
            return DisplaySettingBuilder.CreateSetting(featureDef);
        }

        public List<DisplaySetting> GetSettings()
        {
            List<DisplaySetting> settings = new List<DisplaySetting>();
            // The order follows dictionary enumeration; settings for which the builder returns
            // null are dropped.
            foreach (FeatureDefinition featureDef in _features.Values)
            {
                DisplaySetting cameraSetting = DisplaySettingBuilder.CreateSetting(featureDef);
                if(cameraSetting != null)
                {
                    settings.Add(cameraSetting);
                }
            }
            return settings;
        }

        private static string GetDeviceId(string vid, string pid, string name)
        {
            return $"{name} ({vid}:{pid})";
        }

        /// <summary>
        /// Only a CameraFeatureName key is accepted; a label string or any other object yields
        /// null.
        /// </summary>
        public FeatureDefinition GetFeatureDefinition(object feature)
        {
            if (feature is CameraFeatureName cameraFeature)
            {
                if (_features.TryGetValue(cameraFeature, out FeatureDefinition featureDefinition))
                {
                    return featureDefinition;
                }
            }
            return null;
        }

        /// <summary>
        /// Non-enum input becomes Unknown, which the factory never builds, so lookups made with a
        /// label string fail.
        /// </summary>
        private CameraFeatureName GetFeatureName(object feature)
        {
            // Convert the feature to CameraFeatureName if it is not already
            CameraFeatureName cameraFeatureName = feature is CameraFeatureName name ? name : CameraFeatureName.Unknown;
            return cameraFeatureName;
        }

        public bool CheckFeatureValueForUpdate(object featureName, out object val)
        {
            if (!_features.TryGetValue(GetFeatureName(featureName), out FeatureDefinition featureDef))
            {
                val = null;
                return false;
            }

            // The checks short-circuit in order, so an invisible feature never touches the camera.
            // Example: cached 50 and camera 60 gives true with val 60, while camera 50 gives
            // false. The cache is not changed here; FeatureValueChanged is the method that stores
            // values.
            if (
                    !featureDef.IsVisible ||
                    !GetFeatureValueFromCamera(featureDef, out object newValue) ||
                    !GetFeatureValue(featureDef, out object currentValue) ||
                    Comparator.AreValuesEqual(currentValue, newValue)
                )
            {
                val = null;
                return false;
            }
            // update required
            val = newValue;
            return true;
        }

        /// <summary>
        /// When the read succeeds but IsValidValue rejects the value, false is returned with the
        /// read value still in value.
        /// </summary>
        private bool GetFeatureValueFromCamera(FeatureDefinition featureDefinition, out object value)
        {
            if (featureDefinition == null || !featureDefinition.GetFeatureValueFromDisplay(out value))
            {
                value = null;
                return false;
            }

            // Check if the value is valid
            if (!featureDefinition.IsValidValue(value))
            {
                return false;
            }
            return true;
        }
        private bool GetFeatureValue (FeatureDefinition featureDefinition, out object value)
        {
            // Returns the cached value, never a fresh camera read, and always succeeds.
            value = featureDefinition.GetValue();
            return true;
        }
        public bool FeatureValueChanged(object featureName, object val)
        {
            if (!_features.TryGetValue(GetFeatureName(featureName), out FeatureDefinition featureDef))
            {
                return false;
            }
            // Updates the cache only, with no camera write; when the value is rejected, no
            // notification or dependency handling happens.
            if (!featureDef.SetValueLocal(val))
            {
                return false;
            }
            _notifyUpdate?.Invoke(_deviceId, DisplaySettingBuilder.CreateSetting(featureDef));

            // Unlike SetFeatureValue, the dependency rules run synchronously on the caller's
            // thread.
            CameraFeatureDependencyDefines.HandleCameraDependentFeatures(_deviceId, this, GetFeatureName(featureName), _notifyUpdate);
            return true;
        }
    }
}
