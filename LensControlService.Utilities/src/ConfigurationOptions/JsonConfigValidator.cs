/*
 * Checks that a settings file parses as JSON and collects readable errors for the startup report.
 */
using System.Text.Json;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class JsonConfigValidator
{
    public static bool IsValid(string fileName, string path, List<string> configFilesErrorMessages)
    {
        try
        {
            var filePath = Path.Combine(path, fileName);
            // A missing file returns false without adding a message, so absence is not reported as
            // an error.
            if (!File.Exists(filePath))
            {
                return false;
            }
            // Trailing commas are allowed, and the parsed document is dropped at once because only
            // the syntax matters.
            using var jsonDocument = JsonDocument.Parse(File.ReadAllText(filePath), new JsonDocumentOptions { AllowTrailingCommas = true });
            return true;
        }
        catch (Exception e)
        {
            configFilesErrorMessages.Add($"Configuration file: {fileName} at path {path} failed to load with exception: {e.Message}");
            return false;
        }
    }
}
