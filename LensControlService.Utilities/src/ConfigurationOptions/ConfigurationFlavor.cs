/*
 * Readable names for the five configuration flavors, kept as plain string constants.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class ConfigurationFlavor
{
    public const string LensDesktop = "Lens Desktop";
    public const string LensRoom = "Lens Room";
    public const string Vanilla = "Vanilla";
    public const string StandaloneDFU = "Standalone DFU";
    public const string ValnenexStudio = "Valnenex Studio";
}
