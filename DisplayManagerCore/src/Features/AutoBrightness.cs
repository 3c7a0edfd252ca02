using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Auto brightness on/off: the display sets its own brightness. The value is always a bool,
    /// since brightness and dynamic contrast read it as one.
    /// </summary>
    public class AutoBrightness : VcpToggleFeature
    {
        public AutoBrightness(IFeatureDevice device) : base(device, FeatureName.AutoBrightness)
        {
        }
    }
}
