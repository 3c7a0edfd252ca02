/*
 * Formats sizes as gibibytes with one decimal, dividing kibibytes by 2^20 and bytes by 2^30; for
 * example, 1,572,864 KiB gives "1.5 GiB".
 */
using System;

namespace LensControlService.Utilities;

public static class Units
{
    public static string KibibytesToHumanReadableGibibytes(double kibibytes)
    {
        // Math.Round rounds exact midpoints to even, and the interpolation uses the current
        // culture's decimal separator.
        var gibibytes = Math.Round(kibibytes / Math.Pow(2, 20), 1);
        return $"{gibibytes} GiB";
    }

    public static string BytesToHumanReadableGibibytes(double bytes)
    {
        var gibibytes = Math.Round(bytes / Math.Pow(2, 30), 1);
        return $"{gibibytes} GiB";
    }
}
