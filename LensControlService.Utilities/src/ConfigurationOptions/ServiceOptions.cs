/*
 * Service display name and description, the flavor name, and the IncludeAllDevices flag that the
 * Windows context provider reads.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class ServiceOptions
{
    public const string Service = "Service";

    public string DisplayName { get; set; }

    public string Description { get; set; }

    public string ConfigurationFlavor { get; set; }

    public bool IncludeAllDevices { get; set; }
}
