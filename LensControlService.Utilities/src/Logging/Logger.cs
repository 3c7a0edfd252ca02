using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Helpers for log text: one-line JSON, values safe from log forging, and trace lines written only
/// when their content changes.
/// </summary>
public static class Logger
{
    private static readonly Regex LineBreaksWithIndentation = new(@"\s*[\r\n]+\s*", RegexOptions.Compiled);

    /// <summary>
    /// Joins indented, multi-line text (such as pretty-printed JSON) into one line.
    /// </summary>
    public static string RemoveFormatting(string? text)
    {
        return string.IsNullOrEmpty(text) ? string.Empty : LineBreaksWithIndentation.Replace(text, string.Empty);
    }

    /// <summary>
    /// Replaces control characters, such as line breaks, so that a value cannot forge log lines.
    /// </summary>
    public static string SanitizeForLogs(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return string.Create(text.Length, text, (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                span[i] = char.IsControl(source[i]) ? '_' : source[i];
            }
        });
    }

    /// <summary>
    /// Writes the trace line only when the formatted text differs from the last one written under
    /// the same key.
    /// </summary>
    public static void LogTraceOnChange(ILogger logger, ConcurrentDictionary<string, int> hashCache, string key,
        string message, params object?[] args)
    {
        var hash = HashCode.Combine(message, string.Join("|", args));
        if (hashCache.TryGetValue(key, out var lastHash) && lastHash == hash)
        {
            return;
        }

        hashCache[key] = hash;
        logger.LogTrace(message, args);
    }
}
