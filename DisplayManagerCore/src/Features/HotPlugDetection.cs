using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Hot plug detection on/off: whether the display signals its inputs to the source.
    /// </summary>
    public class HotPlugDetection : VcpToggleFeature
    {
        public HotPlugDetection(IFeatureDevice device) : base(device, FeatureName.HotPlugDetection)
        {
        }
    }
}
