/*
 * Makes a short random ID from a GUID's Base64 text; lengths above 24 throw.
 */
using System;

namespace LensControlService.Utilities;

public static class Identifier
{
    public static string New(int lenght = 8)
    {
        return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, lenght);
    }
}
