using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Exceptions;
using Newtonsoft.Json;
using Serilog;

namespace DisplayManagerCore;

/// <summary>
/// Integer feature limited to the inclusive range MinValue..MaxValue.
/// </summary>
public abstract class IntFeatureDefinition : FeatureDefinition
{
    public int MaxValue { get; set; }
    public int MinValue { get; set; }
    public int StepValue { get; set; } = 1;

    /* === Constructors === */

    public IntFeatureDefinition(object featureName, string label, int min, int max)
        : base(featureName, label, DisplayFeatureType.Int)
    {
        MinValue = min;
        MaxValue = max;
        // Starts at the midpoint; with min 0 and max 100 the value is 50.
        Value = (MaxValue + MinValue) / 2;
    }

    /* === IGenericSetting implementation === */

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
        // 0xAAAA is always rejected, even inside the range.
        if(newValue is not int intValue || 0xAAAA == intValue)
        {
            return false;

        }
        return (intValue >= MinValue && intValue <= MaxValue);
    }

    public bool UpdateRange(int min, int max, int step)
    {
        // Needs min below max; equal bounds are refused. The step is kept for the clients.
        if(min >= max)
        {
            return false;
        }
        MinValue = min; MaxValue = max; StepValue = step;
        // An out-of-range or non-integer value resets to the midpoint, for example 15 for 10..20.
        if ((Value == null || Value is not int) || ((int)Value < MinValue || (int)Value > MaxValue))
        {
            Value = (MaxValue + MinValue) / 2; //Set value to the middle value.
        }
        return true;
    }
}
