/*
 * A boolean feature definition that starts at false and accepts only bool values, with Initialize
 * and Dispose only toggling IsInitialized.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Exceptions;
using Newtonsoft.Json;
using Serilog;

namespace DisplayManagerCore;

public abstract class BoolFeatureDefinition : FeatureDefinition
{
    /* === Constructors === */
    public BoolFeatureDefinition(object featureName, string label)
        : base(featureName, label, DisplayFeatureType.Bool)
    {
        Value = false;
    }

    public override void Dispose()
    {
        IsInitialized = false;
    }

    public override void Initialize()
    {
        IsInitialized = true;
    }

    public override bool IsValidValue(object newValue)
    {
        // Only a boxed bool passes; text such as "true" or a number such as 1 is rejected.
        return (newValue is bool);
    }
}
