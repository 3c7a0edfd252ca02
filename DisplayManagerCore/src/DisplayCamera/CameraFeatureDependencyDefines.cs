using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Lets a camera feature change push updates for the features that depend on it. The dependency
    /// table is empty, so no feature has dependents yet.
    /// </summary>
    public static class CameraFeatureDependencyDefines
    {
        private static readonly Dictionary<CameraFeatureName, List<CameraFeatureName>> _featureDependencyHandlers = new()
        {
        };

        private static readonly List<CameraFeatureName> _pendingFeatureRequests = new();
        private static int _requestProcessingWaitTime = 500;

        /// <summary>
        /// Debounce step. Each call blocks its thread for 500 ms. A second call for the same
        /// feature during that time makes the first call return true and skip its work, since
        /// Remove drops only one entry. The list has no lock.
        /// </summary>
        private static bool WaitAndCheckPendingRequest(CameraFeatureName feature)
        {
            _pendingFeatureRequests.Add(feature);
            System.Threading.Thread.Sleep(_requestProcessingWaitTime);
            _pendingFeatureRequests.Remove(feature);

            // If the feature is still pending, another request for the HandleCameraDependentFeatures is pending
            // and we should exit early
            return _pendingFeatureRequests.Contains(feature);
        }

        public static void HandleCameraDependentFeatures(string cameraDeviceId, IFeatureDevice display, CameraFeatureName feature, Action<string, DisplaySetting> updateNotification)
        {
            if (_featureDependencyHandlers.TryGetValue(feature, out var dependencyFeatures))
            {
                // Wait some time to allow for multiple requests in rapid succession to process and ignore the ones that trigger
                // a request to update these features in a sync request
                if (updateNotification != null && WaitAndCheckPendingRequest(feature))
                {
                    return;
                }

                // This is an update request (updateNotification != null), so we need to update these features
                // to reflect their true value.
                foreach (CameraFeatureName dependentFeature in dependencyFeatures)
                {
                    FeatureDefinition dependentFeatureDef = display.GetFeatureDefinition(dependentFeature);
                    if (dependentFeatureDef != null && updateNotification != null)
                    {
                        updateNotification(cameraDeviceId, DisplaySettingBuilder.CreateSetting(dependentFeatureDef));
                    }
                }
            }
        }
    }
}
