/*
 * Null-tolerant helpers: a substring that returns the input unchanged when it cannot be taken, and
 * equality tests for values, sequences and jagged arrays where null equals only null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.Utilities;

public static class Utilities
{
    public static string TrySubstring(string input, int startIndex, int length)
    {
        // A blank or too-short input is returned as it is, so TrySubstring("abc", 1, 5) gives
        // "abc"; a negative index or length still throws from Substring.
        if (string.IsNullOrWhiteSpace(input) || (input.Length < startIndex + length))
        {
            return input;
        }

        return input.Substring(startIndex, length);
    }

    public static bool NullableEquals<T>(T? first, T? second)
    {
        if (first == null && second == null)
        {
            return true;
        }

        if (first == null && second != null || first != null && second == null)
        {
            return false;
        }

        // Both values are non-null here, so the type's own Equals decides.
        return first!.Equals(second);
    }

    public static bool NullableSequenceEquals<T>(IEnumerable<T>? first, IEnumerable<T>? second)
    {
        if (first == null || second == null)
        {
            // When either side is null, this is true only if both are null.
            return first == second;
        }

        return first.SequenceEqual(second);
    }

    public static bool NullableJaggedArrayEquals<T>(T[][]? first, T[][]? second)
    {
        if (first == null || second == null)
        {
            return first == second;
        }

        if (first.Length != second.Length)
        {
            return false;
        }

        for (var i = 0; i < first.Length; i++)
        {
            // Rows are compared one by one with element-wise sequence equality, so a null row
            // matches only a null row.
            if (!NullableSequenceEquals(first[i], second[i]))
            {
                return false;
            }
        }

        return true;
    }
}
