/*
 * An enumerated feature whose value must be one of a list of allowed strings. UpdatePossibleValues
 * replaces that list and pulls the current Value back into it when needed. Dispose clears the
 * list, so any later validation fails until the list is filled again.
 */
using HP.ExternalDisplayControl.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore;

public abstract class EnumFeatureDefinition : FeatureDefinition
{
    public List<string> PossibleValues { get; }

    /* === Constructors === */

    public EnumFeatureDefinition(object featureName, string label)
        : base(featureName, label, DisplayFeatureType.Enum)
    {
        PossibleValues = new List<string>();
        Value = string.Empty;
    }

    /* === IGenericSetting implementation === */

    public override void Initialize()
    {
        IsInitialized = true;
    }

    public override void Dispose()
    {
        PossibleValues.Clear();
        IsInitialized = false;
    }

    /* === Extend/Override methods === */

    public override bool IsValidValue(object newValue)
    {
        var str = newValue as string;
        // Null and empty strings are rejected even if the list contains an empty entry.
        if (str == null || string.IsNullOrEmpty(str))
        {
            return false;
        }
        return PossibleValues.Contains(str);
    }

    public bool UpdatePossibleValues(List<string> possibleValues)
    {
        // The list is cleared before the input is checked, so null or empty input leaves no
        // allowed values and returns false, with Value unchanged.
        PossibleValues.Clear();
        if (possibleValues == null || possibleValues.Count == 0)
        {
            return false;
        }
        PossibleValues.AddRange(possibleValues);
        // A current Value that is no longer allowed moves to the first new choice, e.g. Value "B"
        // with new list ["A","C"] becomes "A".
        if (!PossibleValues.Contains(Value as string))
        {
            Value = PossibleValues.FirstOrDefault();
        }
        return true;
    }
}
