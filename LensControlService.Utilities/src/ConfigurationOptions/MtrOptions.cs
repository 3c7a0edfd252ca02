/*
 * Named pipe name, bound from the Mtr configuration section.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class MtrOptions
{
    public const string Mtr = "Mtr";
    public string PipeName { get; set; }
}
