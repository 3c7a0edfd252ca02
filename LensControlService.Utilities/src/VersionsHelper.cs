/*
 * Compares dotted numeric version strings. Compare rejects two blank inputs, ranks a blank one
 * lowest, turns '-', '_' and '+' into dots, splits both strings into segments and compares them as
 * integers. Equal-length versions go straight to the segment-by-segment loop; for unequal lengths
 * the common prefix is compared first, and then any positive extra segment makes the longer
 * version greater, so "1.2" equals "1.2.0". A segment that is not an integer, such as "beta" or an
 * empty segment from "1..2", throws ArgumentException.
 */
using System;
using System.Text.RegularExpressions;

namespace LensControlService.Utilities;
public static class VersionsHelper
{
    /// <summary>
    /// Returns 1, 0 or -1 rather than a difference, and throws only when both inputs are blank or a
    /// segment fails to parse.
    /// </summary>
    public static int Compare(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            if (string.IsNullOrWhiteSpace(second))
            {
                throw new ArgumentException("Arguments are empty or null");
            }
            return -1;
        }
        if (string.IsNullOrWhiteSpace(second))
        {
            return 1;
        }

        // After this, "1.2-3" and "1.2.3" split into the same segments.
        var r = new Regex(@"[-_+]");
        first = r.Replace(first, ".");
        second = r.Replace(second, ".");

        var firstSegment = first.Split('.');
        var secondSegment = second.Split('.');

        if (firstSegment.Length != secondSegment.Length)
        {
            return CompareDifferentLengthsValues(firstSegment, secondSegment);
        }
        return CompareSameLengthStringArrays(firstSegment, secondSegment);
    }

    public static bool IsEmptyOrZero(this string version)
    {
        // Any version whose segments are all zero counts, so "0.0.0" is treated like "0".
        return string.IsNullOrWhiteSpace(version) || Compare(version, "0") == 0;
    }

    /// <summary>
    /// The loop runs over the second array's length, so callers must pass either equal lengths or
    /// the longer array first.
    /// </summary>
    private static int CompareSameLengthStringArrays(string[] longerSegment, string[] shorterSegment)
    {
        for (int i = 0; i < shorterSegment.Length; i++)
        {
            if (!int.TryParse(longerSegment[i], out var firstInt) ||
                !int.TryParse(shorterSegment[i], out var secondInt))
            {
                throw new ArgumentException($"Parts of the version can't be parsed into digits, longerVersion: {string.Join('.', longerSegment)}, shorterVersion:{string.Join('.', shorterSegment)}, part's that throw exception - of the first: {longerSegment[i]}, second: {shorterSegment[i]}");
            }
            if (firstInt > secondInt)
            {
                return 1;
            };

            if (firstInt < secondInt)
            {
                return -1;
            }
        }
        return 0;
    }

    private static int CompareDifferentLengthsValues(string[] firstSegment, string[] secondSegment)
    {
        if (firstSegment.Length > secondSegment.Length)
        {
            return CompareLongerWithShorterStringsArrays(firstSegment, secondSegment);
        }

        // The helper always takes the longer array first, so when the first version is shorter its
        // answer is flipped: Compare("1.2", "1.2.1") gets 1 back and returns -1.
        var compareResult = CompareLongerWithShorterStringsArrays(secondSegment, firstSegment);
        if (compareResult < 0)
        {
            return 1;
        }
        if (compareResult > 0)
        {
            return -1;
        }
        return compareResult;
    }

    private static int CompareLongerWithShorterStringsArrays(string[] longerSegment, string[] shorterSegment)
    {
        var compareResult = CompareSameLengthStringArrays(longerSegment, shorterSegment);
        if (compareResult != 0)
        {
            return compareResult;
        }

        return CheckRestOfLongerStringArray(longerSegment, shorterSegment);
    }

    /// <summary>
    /// Extra zero segments are ignored and the first positive one returns 1; it never returns -1,
    /// since the dot replacement above leaves no negative segments.
    /// </summary>
    private static int CheckRestOfLongerStringArray(string[] longerSegment, string[] shorterSegment)
    {
        int zero = 0;
        for (int i = shorterSegment.Length; i < longerSegment.Length; i++)
        {
            if (!int.TryParse(longerSegment[i], out var isInt))
            {
                throw new ArgumentException($"Parts of the version can't be parsed into digits, firstVersion: {string.Join('.', longerSegment)}, part's that throw exception - of the first: {longerSegment[i]}");
            }
            if (isInt > zero)
            {
                return 1;
            }
        }
        return 0;
    }
    public static string TrimPrecedingLetterVFromVersionString(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return string.Empty;
        }
        // Removes every leading 'v' or 'V', so "vV1.0" becomes "1.0"; letters elsewhere are kept.
        return version.TrimStart('v', 'V');
    }
}
