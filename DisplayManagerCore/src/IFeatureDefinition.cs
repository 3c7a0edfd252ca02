/*
 * An abstract contract for a feature: support and initialization flags, an Initialize/Dispose
 * lifecycle, value get, set and validation, and reading or writing the value on the display.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Exceptions;
using HP.ExternalDisplayControl.Extensions;
using HP.ExternalDisplayControl.Utility.Win.Devices;
using Newtonsoft.Json;
using Serilog;
using System;

namespace DisplayManagerCore
{
    public abstract class IFeatureDefinition : IDisposable
    {
        public bool IsSupported { get; set; }

        public bool IsInitialized { get; set; }


        public abstract void Initialize();

        public abstract void Dispose();

        public abstract bool SetValue(object newValue);

        public abstract object GetValue();

        public abstract bool IsValidValue(object newValue);

        /// <summary>
        /// Returns whether the read worked, with the value in the out parameter.
        /// </summary>
        public abstract bool GetFeatureValueFromDisplay(out object value);
        public abstract bool SetFeatureValueToDisplay(object value);
    };
}
