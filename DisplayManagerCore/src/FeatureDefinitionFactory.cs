/*
 * Builds feature definition objects from a feature name through a static table that maps each
 * supported FeatureName to a constructor delegate. A caller passes the device, a cameras handler
 * and the name. The matching delegate creates a fresh definition bound to that device, and a name
 * missing from the table yields null. The table is built once, when the class is first used, and
 * is only read after that, so adding support for a new feature means adding one entry here.
 */
using DisplayManagerCore.Defines;
using DisplayManagerCore.Features;
using HP.ExternalDisplayControl.Capabilities;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Exceptions;
using HP.ExternalDisplayControl.Extensions;
using HP.ExternalDisplayControl.InformationElements;
using Serilog;
using System;
using System.Collections.Generic;

namespace DisplayManagerCore
{
    public class FeatureDefinitionFactory
    {
        /// <summary>
        /// Each delegate receives the device as d and the cameras handler as c. Only the
        /// CamerasList entry passes c on. Every other entry ignores it, so the cameras handler may
        /// be null for those features. Each call constructs a new instance, so two calls with the
        /// same name return distinct objects that share nothing apart from the device.
        /// </summary>
        private static readonly Dictionary<FeatureName, Func<IFeatureDevice, DisplayCamera.IDisplayCamerasHandler, FeatureDefinition>> _featureMap = new()
                                                                {
                                                               
                                                                { FeatureName.Brightness, (d, c) => new DisplayBrightness (d) },
                                                                { FeatureName.Contrast, (d, c) => new DisplayContrast(d) },
                                                                { FeatureName.Sharpness,(d, c) => new DisplaySharpness(d) },
                                                                { FeatureName.DynamicContrast,  (d, c) => new DynamicContrast(d) },
                                                                { FeatureName.BlackStretch,   (d, c) => new BlackStretch(d) },
                                                                { FeatureName.InputSource, (d, c) => new InputSource(d) },
                                                                { FeatureName.ColorPreset, (d, c) => new ColorPreset(d) },
                                                                { FeatureName.CustomRGB, (d, c) => new CustomRGB(d) },
                                                                { FeatureName.PowerConsumption, (d, c) => new PowerConsumption(d) },
                                                                { FeatureName.HotPlugDetection, (d, c) => new HotPlugDetection(d) },
                                                                { FeatureName.AutoSwitchInputSource, (d, c) => new AutoSwitchInputSource(d) },
                                                                { FeatureName.PowerMode, (d, c) => new PowerMode(d) },
                                                                { FeatureName.ResolutionAndRefreshRate, (d, c) => new ResolutionAndRefreshRate(d) },
                                                                { FeatureName.CamerasList, (d, c) =>new DisplayManagerCore.Features.CamerasList(d, c) },
                                                                { FeatureName.SystemVolume, (d, c) => new SystemVolume(d)},
                                                                { FeatureName.SystemMute, (d, c) =>new SystemMute(d) },
                                                                { FeatureName.AINoiseCancellation, (d, c) =>new AINoiseCancellation(d) },
                                                                { FeatureName.HardwareRevision, (d, c) =>new HardwareRevision(d) },
                                                                { FeatureName.MacAddress, (d, c) =>new MacAddress(d) },
                                                                { FeatureName.ResponseTime, (d, c) => new ResponseTime(d)},
                                                                { FeatureName.AutoSleep, (d, c) => new AutoSleep(d)},
                                                                { FeatureName.FactoryReset, (d, c) => new FactoryReset(d)},
                                                                { FeatureName.UsbcConfigurationStatus, (d, c) => new UsbcConfigurationStatus(d)},
                                                                { FeatureName.AutoBrightness, (d, c) => new AutoBrightness(d)},
            };




        /// <summary>
        /// The device and handler are passed straight to the matching constructor without checks
        /// here. Callers must handle a null result, which means the feature name has no entry in
        /// the table.
        /// </summary>
        public static FeatureDefinition CreateFeatureDefinition(IFeatureDevice device, DisplayCamera.IDisplayCamerasHandler camerasHandler, FeatureName feature)
        {
            // A hit invokes the stored delegate immediately; a miss falls through to the null
            // return.
            if (_featureMap.TryGetValue(feature, out Func<IFeatureDevice, DisplayCamera.IDisplayCamerasHandler, FeatureDefinition> _createFeatureDefinition))
                return _createFeatureDefinition(device, camerasHandler);

            return null;
        }
    }
}
