/*
 * A text feature that starts with an empty value and accepts any non-empty string, with Initialize
 * and Dispose only toggling IsInitialized.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Exceptions;
using Newtonsoft.Json;
using Serilog;
using System;

namespace DisplayManagerCore;

public abstract class StringFeatureDefinition : FeatureDefinition
{
    /* === Constructors === */

    public StringFeatureDefinition(FeatureName featureName, string label)
        : base(featureName, label, DisplayFeatureType.String)
    {
        Value = string.Empty;
    }

    /* === IGenericSetting implementation === */

    public override void Initialize()
    {
        IsInitialized = true;
    }

    public override void Dispose()
    {
        IsInitialized = false;
    }

    public override bool IsValidValue(object newValue)
    {
        // Null, non-string and empty values all fail, including the empty starting value.
        if (newValue is string str &&
                    !string.IsNullOrEmpty(str))
        {
            return true;
        }
        return false;
    }
}
