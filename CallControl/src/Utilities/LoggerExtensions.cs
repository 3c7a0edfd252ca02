/*
 * Each method asks IsEnabled for its level and only then forwards the same template and arguments
 * to the matching LogX call. The params array is still built at the call site before the check, so
 * only the formatting is skipped.
 */
using Microsoft.Extensions.Logging;

namespace CallControl;

/// <summary>
/// Logging that skips formatting the message when its level is off.
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// The arguments fill the template's placeholders in order: "Call {Id}" with one argument logs
    /// that value for Id.
    /// </summary>
    public static void LogDebugIfEnabled(this ILogger logger, string message, params object?[] args)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug(message, args);
        }
    }

    public static void LogInformationIfEnabled(this ILogger logger, string message, params object?[] args)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(message, args);
        }
    }

    public static void LogWarningIfEnabled(this ILogger logger, string message, params object?[] args)
    {
        if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning(message, args);
        }
    }

    public static void LogErrorIfEnabled(this ILogger logger, string message, params object?[] args)
    {
        if (logger.IsEnabled(LogLevel.Error))
        {
            logger.LogError(message, args);
        }
    }

    /// <summary>
    /// Same check as the overload above, but passes the exception on as LogError's first argument.
    /// </summary>
    public static void LogErrorIfEnabled(this ILogger logger, Exception exception, string message, params object?[] args)
    {
        if (logger.IsEnabled(LogLevel.Error))
        {
            logger.LogError(exception, message, args);
        }
    }
}
