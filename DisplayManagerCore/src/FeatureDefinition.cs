using System;

namespace DisplayManagerCore
{
    /// <summary>
    /// Common base of every feature: its id, label and kind, and the cached value that SetValueLocal fills
    /// only with values the feature accepts.
    /// </summary>
    public abstract class FeatureDefinition : IFeatureDefinition
    {
        /// <summary>
        /// The feature id, a FeatureName for display features or a CameraFeatureName for camera features.
        /// </summary>
        public object Name { get; }

        /// <summary>
        /// The label shown to clients; it also addresses a child inside a compound write.
        /// </summary>
        public string Label { get; }

        public DisplayFeatureType Type { get; }

        /// <summary>
        /// Display features never change it, so they are published as visible.
        /// </summary>
        public bool IsVisible { get; set; } = true;

        public virtual bool IsEnable => true;

        protected object Value { get; set; }

        protected FeatureDefinition(object featureName, string label, DisplayFeatureType type)
        {
            Name = featureName;
            Label = label;
            Type = type;
        }

        /// <summary>
        /// Caches a value without touching the device. An invalid value is not cached and gives false.
        /// </summary>
        public virtual bool SetValueLocal(object newValue)
        {
            if (!IsValidValue(newValue))
            {
                return false;
            }
            Value = newValue;
            return true;
        }

        public object GetValueLocal()
        {
            return Value;
        }
    }
}
