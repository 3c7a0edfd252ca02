using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Black stretch on/off: deepens dark shades.
    /// </summary>
    public class BlackStretch : VcpToggleFeature
    {
        public BlackStretch(IFeatureDevice device) : base(device, FeatureName.BlackStretch)
        {
        }
    }
}
