/*
 * Validates and manipulates MAC addresses written as 17 characters of colon-separated hex pairs.
 * SubtractOneFromMacAddress first checks the format with IsValidMacAddress, then decrements the
 * address as one hexadecimal number in a stack-allocated copy, borrowing leftwards and skipping
 * colons; an invalid input or an all-zero address gives an empty string.
 */
using System;

namespace LensControlService.Utilities;

public static class MacAddressHelpers
{
    public static string SubtractOneFromMacAddress(ReadOnlySpan<char> macAddress)
    {
        if (!IsValidMacAddress(macAddress))
        {
            return string.Empty;
        }

        const int macLength = 17; // MAC addresses always have 17 characters
        const int lastMacIndex = 16; // Last index of the MAC address

        Span<char> result = stackalloc char[macLength];
        macAddress.CopyTo(result);

        int index = lastMacIndex;

        // Walks from the last digit leftwards; for example "aa:bb:cc:dd:ee:00" turns both trailing
        // zeros into 'f', skips the colon, decrements 'e' to 'd' and stops, giving
        // "aa:bb:cc:dd:ed:ff".
        while (index >= 0)
        {
            if (result[index] == '0')
            {
                // A zero borrows from the digit to its left; the new 'f' is always lower case,
                // whatever the input's case.
                result[index] = 'f';
                index--;
            }
            else
            {
                if (result[index] == ':')
                {
                    index--;
                    continue;
                }

                if ((result[index] >= 'a' && result[index] <= 'f') || (result[index] >= 'A' && result[index] <= 'F'))
                {
                    if (result[index] == 'a' || result[index] == 'A')
                    {
                        // Hex a minus one crosses from letters to digits, so it becomes '9' rather
                        // than the character before 'a'.
                        result[index] = '9';
                        break;
                    }

                    var isLowercase = char.IsLower(result[index]);
                    result[index] = (char)(result[index] - 1);
                    result[index] = isLowercase ? char.ToLowerInvariant(result[index]) : char.ToUpperInvariant(result[index]);
                    break;
                }

                // Only the digits 1 to 9 reach this line, since zero, colons and letters are
                // handled above.
                result[index]--;
                break;
            }
        }

        // The index falls below zero only when every digit was zero and borrowed, so there is
        // nothing to subtract from.
        return index < 0 ? string.Empty : new string(result);
    }

    public static bool IsValidMacAddress(ReadOnlySpan<char> macAddress)
    {
        if (macAddress.Length != 17)
            return false;

        // Visits the start of each pair (0, 3, ..., 15); every pair but the last must be followed
        // by a colon, so dash-separated addresses are rejected.
        for (int i = 0; i < 17; i += 3)
        {
            if (i < 15 && macAddress[i + 2] != ':')
                return false;

            if (macAddress[i] is not (>= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f') ||
                macAddress[i + 1] is not (>= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f'))
                return false;
        }

        return true;
    }
}
