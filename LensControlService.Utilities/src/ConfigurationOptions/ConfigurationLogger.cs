/*
 * Logs a one-time report of the loaded configuration at Information level. The entry point gathers
 * config file errors, the providers in registration order, and each leaf key with its value and
 * the provider that supplied it into one StringBuilder. The whole report is logged as a single
 * entry. Source lookup scans providers from the last registered to the first, because later
 * providers override earlier ones.
 */
using System.Text;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.ConfigurationOptions;

public class ConfigurationLogger
{
    private static readonly int padRight = 60;
    private static readonly string indentation = "  ";
    private static readonly string unknownProviderName = "Unknown";

    public static void LogConfigurationSettings(ILogger logger, IConfiguration configuration, List<string> configFilesErrorMessages)
    {
        if (!logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        logger.LogInformation(
            "********************************************************************************************************************");

        // Only IConfigurationRoot exposes the provider list. For any other configuration the
        // report is replaced by an error, after the separator line has already been written.
        if (configuration is not IConfigurationRoot configurationRoot)
        {
            logger.LogError("Configuration is not an IConfigurationRoot");
            return;
        }

        var logBuilder = new StringBuilder();

        logBuilder.AppendLine("********** Service Configuration At Start *****************");

        AppendConfigFileErrors(logger, logBuilder, configFilesErrorMessages);

        logBuilder.AppendLine();

        AppendConfigProviders(logBuilder, configurationRoot);

        logBuilder.AppendLine();

        AppendConfigValues(logBuilder, configurationRoot, padRight);

        logBuilder.AppendLine();

        logBuilder.AppendLine("********** End Of Service Configuration At Start **********");

        logger.LogInformation(logBuilder.ToString());
    }

    private static void AppendConfigFileErrors(ILogger logger, StringBuilder logBuilder, List<string> configFilesErrorMessages)
    {
        // File errors are listed only when Error logging is on and there is at least one message;
        // each message goes on its own indented line.
        if (!logger.IsEnabled(LogLevel.Error) || configFilesErrorMessages.Count == 0)
        {
            return;
        }

        logBuilder.AppendLine("Config Files Errors:");
        configFilesErrorMessages.ForEach(error => logBuilder.AppendLine($"{indentation}{error}"));
    }

    private static void AppendConfigProviders(StringBuilder logBuilder, IConfigurationRoot configurationRoot)
    {
        logBuilder.AppendLine("Config Providers:");
        var count = 1;
        foreach (var provider in configurationRoot.Providers)
        {
            // Providers are numbered from 1 in registration order. JSON files show their path and
            // reload flag, and other providers fall back to ToString.
            logBuilder.AppendLine(provider is JsonConfigurationProvider ? $"{indentation}{count}. {((JsonConfigurationProvider) provider).Source.Path} (reloadOnChange: {((JsonConfigurationProvider) provider).Source.ReloadOnChange})" : $"{indentation}{count}. {provider}");
            count++;
        }
    }

    private static void AppendConfigValues(StringBuilder logBuilder, IConfigurationRoot configuration, int padRight)
    {
        logBuilder.AppendLine("Config Values:");
        // Depth-first walk with an explicit stack. A child's key is its parent's key, a double
        // underscore and its own key: Lens with child GraphQlTimeoutInSeconds gives
        // Lens__GraphQlTimeoutInSeconds. Because children are pushed and then popped, siblings
        // come out in reverse order.
        var stack = new Stack<(IConfigurationSection Section, string ParentKey)>(
            configuration
                .GetChildren()
                .Select(section => (section, ParentKey: string.Empty)));

        var providersOrdered = configuration.Providers.Reverse().ToList();

        while (stack.Count > 0)
        {
            var (currentSection, parentKey) = stack.Pop();

            var key = string.IsNullOrEmpty(parentKey)
                ? currentSection.Key
                : parentKey + "__" + currentSection.Key;

            foreach (var child in currentSection.GetChildren())
            {
                stack.Push((child, key));
            }

            if (!currentSection.GetChildren().Any())
            {
                AppendConfigSectionValue(logBuilder, currentSection, key, providersOrdered, padRight);
            }
        }
    }

    private static void AppendConfigSectionValue(StringBuilder logBuilder, IConfigurationSection section, string key, List<IConfigurationProvider> providersOrdered, int padRight)
    {
        var value = section.Value;
        // The double underscore is turned back into the colon separator so TryGet can find the
        // flat key, for example Lens:GraphQlTimeoutInSeconds.
        var keyToSearch = key.Replace("__", ":");
        var providers = providersOrdered.Where(p => p.TryGet(keyToSearch, out _)).ToList();
        var source = GetSourceDescription(providers);
        // The key and value part is padded to 60 characters so the sources line up. Longer entries
        // are not cut; they push the source column further right.
        logBuilder.AppendLine((indentation + key + ": " + value).PadRight(padRight) + "  | Source: " + source);
    }

    private static string GetSourceDescription(List<IConfigurationProvider> providersWithKey)
    {
        if (providersWithKey.Count == 0)
        {
            return unknownProviderName;
        }

        // The list runs newest-registered first, so the first provider holding the key is the one
        // whose value the configuration returns; the rest are the ones it overrides.
        var lowestPriorityWinner = GetProviderName(providersWithKey.First());
        var otherProviderNames = providersWithKey.Skip(1).Select(GetProviderName).ToList();

        var overridesClause = otherProviderNames.Any()
            ? " (also set in: '" + string.Join("', '", otherProviderNames) + "')"
            : string.Empty;

        return "'" + lowestPriorityWinner + "'" + overridesClause;
    }

    private static string GetProviderName(IConfigurationProvider provider)
    {
        return provider is JsonConfigurationProvider jsonConfigurationProvider
            ? jsonConfigurationProvider.Source?.Path ?? unknownProviderName
            : provider?.ToString() ?? unknownProviderName;
    }
}
