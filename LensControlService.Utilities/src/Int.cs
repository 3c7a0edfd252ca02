using System;
using System.Globalization;

namespace LensControlService.Utilities;

/// <summary>
/// Extension methods on Int type
/// </summary>
public static class Int
{
    /// <summary>
    /// Gets hexadecimal string representation.
    /// </summary>
    /// <param name="value">The integer value.</param>
    /// <param name="padding">The expected length of the hexadecimal string if fewer characters are obtained the rest is padded with zeroes.</param>
    /// <param name="includePrefix">If true the resulting string is prefixed with "0x".</param>
    /// <returns>Returns the hexadecimal representation of the integer value.</returns>
    public static string ToHexString(this int value, int padding = 0, bool includePrefix = false)
    {
        // The prefix is not counted in the padding: value 10 with padding 4 and a prefix gives
        // "0x000a".
        return (includePrefix ? "0x" : "") + $"{value:x}".PadLeft(padding, '0');
    }

    /// <summary>
    /// Converts the string representation of a number in a specified style and culture-specific format to an <paramref name="value" /> 32-bit signed integer.
    /// <br/>
    /// Returns <c>null</c> if the conversion fails.
    /// </summary>
    /// <param name="value">A string containing the number to convert. The string will be interpreted using the <see cref="NumberStyles.HexNumber" />.</param>
    public static int? FromHexString(string value)
    {
        if(string.IsNullOrEmpty(value))
        {
            return null;
        }

        // HexNumber does not accept a "0x" prefix, so the prefix is removed by hand. Eight hex
        // digits with the top bit set, such as "ffffffff", parse to a negative value (-1).
        return int.TryParse(value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var intValue) ? intValue : null;
    }
}
