/*
 * Library names to exclude, read from the JalreLix section; empty by default.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class JalreLixOptions
{
    public const string OptionsSection = "JalreLix";
    public string[] ExcludeLibraries { get; set; } = Array.Empty<string>();
}
