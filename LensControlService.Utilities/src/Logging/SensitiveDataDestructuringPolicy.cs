/*
 * Masks sensitive values when Serilog destructures an object. It reflects over the public,
 * readable, non-indexed instance properties and, when any name matches, builds a structure tagged
 * with the type's name. Matched properties show the mask, and the others are destructured
 * normally. Otherwise it declines.
 */
using System.Reflection;
using Serilog.Core;
using Serilog.Events;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Masks passwords, secrets and tokens when an object that carries them is destructured into a log
/// event; other objects are left to the default destructuring.
/// </summary>
public class SensitiveDataDestructuringPolicy : IDestructuringPolicy
{
    private const string Mask = "***";
    private static readonly string[] SensitiveNames = ["Password", "Secret", "Token"];

    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
    {
        var properties = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
            .ToList();
        // Returning false lets Serilog try its other policies or its default destructuring.
        if (!properties.Any(IsSensitive))
        {
            result = null!;
            return false;
        }

        // Passing true destructures nested objects too, so they also pass through this policy.
        result = new StructureValue(
            properties.Select(property => new LogEventProperty(property.Name,
                IsSensitive(property)
                    ? new ScalarValue(Mask)
                    : propertyValueFactory.CreatePropertyValue(property.GetValue(value), true))),
            value.GetType().Name);
        return true;
    }

    private static bool IsSensitive(PropertyInfo property)
    {
        // This is a case-insensitive substring match, so "refreshToken" and "TokenType" are both
        // masked.
        return SensitiveNames.Any(name => property.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
    }
}
