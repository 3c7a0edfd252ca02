using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Sharpness feature on a 0 to 100 scale, through the display's VCP code for it.
    /// </summary>
    public class DisplaySharpness : VcpLevelFeature
    {
        public DisplaySharpness(IFeatureDevice device) : base(device, FeatureName.Sharpness)
        {
        }
    }
}
