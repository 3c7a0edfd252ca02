/*
 * A feature definition made of child feature definitions, each identified by its Label. Initialize
 * and Dispose pass down to every child. A value for the compound is a List<DisplaySetting>, where
 * each entry's Name selects the child with the same Label. Validation checks every entry before
 * SetValueLocal hands each value to its child.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Exceptions;
using HP.ExternalDisplayControl.Extensions;
using HP.ExternalDisplayControl.InformationElements;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore;

public abstract class CompoundFeatureDefinition : FeatureDefinition
{
    public List<FeatureDefinition> Settings { get; }

    /* === Constructors === */

    public CompoundFeatureDefinition(FeatureName featureName, string label)
        : base(featureName, label, DisplayFeatureType.Compound)
    {
        Settings = new List<FeatureDefinition>();
    }

    /* === IGenericSetting implementation === */

    public override void Dispose()
    {
        foreach (var setting in Settings)
        {
            setting.Dispose();
        }
        Settings.Clear();
        IsInitialized = false;
    }

    public override void Initialize()
    {
        IsInitialized = true;
        Settings.ForEach(setting =>
        {
            setting.Initialize();
            // The compound counts as initialized only if every child does: a single child left
            // uninitialized makes the AND false.
            IsInitialized &= setting.IsInitialized;
        });
    }

    /* === Extend/Override methods === */

    public void AddSetting(FeatureDefinition setting)
    {
        // A setting whose Label already exists is silently ignored, so labels stay unique within
        // the list.
        if (setting != null
            && !Settings.Any(s => (s.Label == setting.Label)))
        {
            Settings.Add(setting);
        }
    }

    public void RemoveSetting(FeatureDefinition setting)
    {
        if (setting != null)
        {
            // Matching is by Label, not by reference, so a different object with the same Label
            // removes the stored child.
            Settings.RemoveAll(s => (s.Label == setting.Label));
        }
    }

    public override bool IsValidValue(object newValue)
    {
        var settings = newValue as List<DisplaySetting>;

        // A null value or any type other than List<DisplaySetting> fails; an empty list passes,
        // since the loop finds nothing to reject.
        if(settings == null)
        {
            return false;
        }

        //Each given setting must match a known feature and hold a valid value.
        foreach (var setting in settings)
        {
            var feature = Settings.Find(s => s.Label == setting.Name);
            if (feature == null ||
                !feature.IsValidValue(setting.Value))
            {
                return false;
            }
        }

        return true;
    }

    public override bool SetValueLocal(object newValue)
    {
        if(!IsValidValue(newValue)) return false;

        bool ret = true;
        (newValue as List<DisplaySetting>).ForEach(newSetting =>
        {
            // Find cannot return null here because IsValidValue has already matched every name. A
            // failing child sets the result to false, but the remaining children are still
            // updated.
            if (!Settings.Find(v => v.Label == newSetting.Name).SetValueLocal(newSetting.Value))
                ret = false;
        });

        return ret;
    }
}
