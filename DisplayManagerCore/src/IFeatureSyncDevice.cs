using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// A device whose features OSDSyncManager polls for changes made on the device itself.
    /// </summary>
    public interface IFeatureSyncDevice
    {
        string GetDeviceId();

        List<object> GetFeatures();

        /// <summary>
        /// True, with the fresh value, when the device holds a value other than the cached one.
        /// </summary>
        bool CheckFeatureValueForUpdate(object feature, out object val);

        /// <summary>
        /// Takes a value the device already holds into the cache and tells the clients.
        /// </summary>
        bool FeatureValueChanged(object feature, object val);
    }
}
