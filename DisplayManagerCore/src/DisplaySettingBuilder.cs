/*
 * Turns a feature definition into a DisplaySetting for client apps, along with the DisplayMeta
 * that describes its limits and choices. CreateSetting fills the value and calls CreateMeta for
 * the metadata, and both switch on the declared feature type. Compound features recurse into their
 * child definitions, and children that come back null are left out. Each method returns null when
 * the definition's class does not match a type it checks; CreateSetting checks only Compound
 * itself, so an Int, Enum or Bool mismatch still yields a setting whose DisplayMeta is null.
 */
using DisplayManagerCore.Features;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore
{
    /// <summary>
    /// Turns feature definitions into the setting and metadata objects sent to client apps.
    /// </summary>
    public class DisplaySettingBuilder
    {
        /// <summary>
        /// The result is null only for a Compound-typed definition that is not a
        /// CompoundFeatureDefinition; every other path returns a setting.
        /// </summary>
        public static DisplaySetting CreateSetting(FeatureDefinition featureDefinition)
        {
            // The type is read once and used both for the lowercased Type string and for the
            // switch, so the two always agree.
            DisplayFeatureType type = featureDefinition.Type;
            // Name and the metadata's Name both come from Label, and Type lowercases the enum
            // name, so DisplayFeatureType.Int becomes "int", the same text CreateMeta writes.
            DisplaySetting setting = new DisplaySetting()
            {
                Name = featureDefinition.Label,
                DisplayMeta = CreateMeta(featureDefinition),
                Type = type.ToString().ToLower(),
            };
            switch (type)
            {
                case DisplayFeatureType.Int:
                case DisplayFeatureType.Enum:
                case DisplayFeatureType.Bool:
                    // Int, Enum and Bool send the raw value; String also fills ValueString.
                    setting.Value = featureDefinition.GetValue();
                    break;
                case DisplayFeatureType.String:
                    // GetValue is called once for each assignment, so Value and ValueString each
                    // hold the result of their own call.
                    setting.Value = featureDefinition.GetValue();
                    setting.ValueString = featureDefinition.GetValue();
                    break;
                case DisplayFeatureType.Compound:
                    {
                        // This check is separate from the one in CreateMeta, which runs first in
                        // the initializer above and already logs its own error for the same
                        // mismatch.
                        if (featureDefinition is not CompoundFeatureDefinition compoundFeature)
                        {
                            Log.Error($"Feature '{featureDefinition.Label}' is defined as Compound but does not have a valid definition.");
                            // Null tells the parent compound to skip this entry.
                            return null;
                        }
                        var settings = compoundFeature.Settings;

                        // The list is created before the loop, so a compound with no children
                        // sends an empty list rather than null.
                        setting.ValueCompound = new List<DisplaySetting>();
                        foreach (var cs in settings)
                        {
                            // Children are built recursively; invalid ones are dropped while the
                            // rest still appear.
                            var compoundSetting = CreateSetting(cs);
                            if (compoundSetting != null)
                            {
                                setting.ValueCompound.Add(compoundSetting);
                            }
                        }
                    }
                    break;
                // Any other type returns with only Name, DisplayMeta and Type set, and Value left
                // unfilled.
                default:
                    break;
            }
            return setting;
        }

        /// <summary>
        /// Returns null when the definition's class does not match its declared type.
        /// </summary>
        protected static DisplayMeta CreateMeta(FeatureDefinition featureDefinition)
        {
            // These four fields are set for every type, including types the switch below does not
            // handle.
            DisplayMeta meta = new DisplayMeta()
            {
                Name = featureDefinition.Label,
                Type = featureDefinition.Type.ToString().ToLower(),
                Enable = featureDefinition.IsEnable,
                Visible = featureDefinition.IsVisible,
            };
            // There is no default case, so a type not listed returns the metadata with only the
            // common fields.
            switch (featureDefinition.Type)
            {
                case DisplayFeatureType.Int:
                    {
                        if (featureDefinition is not IntFeatureDefinition featureDef)
                        {
                            Log.Error($"Feature '{featureDefinition.Label}' is defined as Int but does not have a valid definition.");
                            return null;
                        }

                        // For a range of 0 to 100 with the default step, this gives RangeMin 0,
                        // RangeMax 100 and RangeStep 1.
                        meta.RangeMin = featureDef.MinValue;
                        meta.RangeMax = featureDef.MaxValue;
                        // Int features move in the step of their range, 1 unless one was given.
                        meta.RangeStep = featureDef.StepValue;
                        // The default shown is the maximum, not the starting middle value.
                        meta.DefaultValue = featureDef.MaxValue;
                        break;
                    }
                case DisplayFeatureType.Enum:
                    {
                        if (featureDefinition is not EnumFeatureDefinition featureDef)
                        {
                            Log.Error($"Feature '{featureDefinition.Label}' is defined as Enum but does not have a valid definition.");
                            return null;
                        }

                        // The list is passed on as the definition holds it, so FirstOrDefault
                        // below picks its first entry as the default.
                        meta.PossibleValues = featureDef.PossibleValues;
                        // Null when no possible values are known yet.
                        meta.DefaultValue = featureDef.PossibleValues.FirstOrDefault();
                        break;
                    }
                case DisplayFeatureType.Bool:
                    {
                        if (featureDefinition is not BoolFeatureDefinition featureDef)
                        {
                            Log.Error($"Feature '{featureDefinition.Label}' is defined as Bool but does not have a valid definition.");
                            return null;
                        }

                        // The choices are the strings "true" and "false", while DefaultValue is
                        // the boolean false rather than the string.
                        meta.PossibleValues = new List<string> { "true", "false" };
                        meta.DefaultValue = false;
                        break;
                    }
                case DisplayFeatureType.String:
                    // Strings are read-only, so no choices are offered.
                    meta.ReadOnly = true;
                    // An empty list rather than null tells clients there are no choices to show.
                    meta.PossibleValues = new List<string>() { };
                    meta.DefaultValue = string.Empty;
                    meta.DefaultValueString = string.Empty;
                    break;
                case DisplayFeatureType.Compound:
                    {
                        if (featureDefinition is not CompoundFeatureDefinition featureDef)
                        {
                            Log.Error($"Feature '{featureDefinition.Label}' is defined as Compound but does not have a valid definition.");
                            return null;
                        }

                        // Like ValueCompound in CreateSetting, this list exists even when there
                        // are no children, and its order follows Settings.
                        meta.Compound = new List<DisplayMeta>();
                        foreach (var s in featureDef.Settings)
                        {
                            // Child metadata mirrors ValueCompound, skipping invalid entries the
                            // same way.
                            var compoundMeta = CreateMeta(s);
                            if (compoundMeta != null)
                            {
                                meta.Compound.Add(compoundMeta);
                            }
                        }
                    }
                    break;
            }
            // On the Int, Enum, Bool and Compound paths, this is reached only after the class
            // check has passed.
            return meta;
        }
    }
}
