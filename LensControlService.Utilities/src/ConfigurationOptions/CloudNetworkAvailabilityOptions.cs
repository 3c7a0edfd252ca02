/*
 * Cloud network check settings; each request times out after 5 seconds by default.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class CloudNetworkAvailabilityOptions
{
    public const string Section = "Lens:CloudNetwork";

    public double PerRequestTimeoutSeconds { get; set; } = 5.0;
}
