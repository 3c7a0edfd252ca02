/*
 * Turns the line-by-line text of a netsh wireless network listing into one bracketed,
 * comma-separated string with an entry per SSID. A first pass walks the lines, tracking the
 * current SSID and collecting its authentication and encryption values into sets and its strongest
 * BSSID signal. A second pass merges each SSID's sets into normalized tokens through the two merge
 * helpers and formats the entry. Only SSIDs that had at least one BSSID line appear in the result,
 * and an input with none yields "[]".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.Utilities.Networking
{
    /// <summary>
    /// Parses the raw output from the 'netsh wlan show networks mode=bssid' command.
    /// This is the primary "brain" of the scanner, designed to be backward compatible.
    /// </summary>
    public static class WifiOutputParser
    {
        private const string SsidPrefix = "SSID ";
        private const string AuthenticationPrefix = "Authentication";
        private const string EncryptionPrefix = "Encryption";
        private const string BssidPrefix = "BSSID";
        private const string SignalPrefix = "Signal";
        private const string EssTag = "[ESS]";
        private const string WpsTag = "[WPS]";
        /// <summary>
        /// Both formats are filled per SSID in the second pass: the merged auth and cipher fill
        /// EncryptionFormat, and the cipher alone fills this one.
        /// </summary>
        private const string RsnPskFormat = "[RSN-PSK-{0}]";
        private const string EncryptionFormat = "[{0}-PSK-{1}]";

        // Auth Types
        private const string OpenAuthUpper = "OPEN";
        private const string Wpa2Personal = "WPA2-PERSONAL";
        private const string WpaPersonal = "WPA-PERSONAL";
        private const string Wpa2 = "WPA2";
        private const string Wpa = "WPA";
        private const string Wpa2Enterprise = "WPA2-ENTERPRISE";
        private const string WpaEnterprise = "WPA-ENTERPRISE";

        // Encryption Types
        private const string EncryptionTkip = "TKIP";
        private const string EncryptionCcmp = "CCMP";
        private const string EncryptionCcmpTkip = "CCMP+TKIP";
        private const string EncryptionNone = "NONE";

        /// <summary>
        /// Parses the raw, multi-line text output from 'netsh'.
        /// </summary>
        /// <param name="lines">The raw output split by line.</param>
        /// <returns>A single string, backward-compatible with the MAC format.</returns>
        public static string ParseNetshOutputToSettingValue(string[] lines)
        {
            var settingValues = new List<string>();
            // Per SSID, holds the BSSID with the highest signal seen and that signal as a
            // percentage number; its keys decide which SSIDs are output.
            var ssidSignalStrangths = new Dictionary<string, (string bssid, int signalStrength)>();
            // Auth and cipher sets ignore case, so "CCMP" and "ccmp" from different BSSIDs count
            // once.
            var ssidSecurityTypes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var ssidEncryptionTypes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            // Holds the SSID that the following Authentication, Encryption and BSSID lines belong
            // to, until the next SSID line.
            string? currentSsid = null;

            // First pass: collect all unique SSIDs, their encryption types, and best signal
            for (int i = 0; i < lines.Length; i++)
            {
                var trimmedLine = lines[i].Trim();
                if (trimmedLine.StartsWith(SsidPrefix, StringComparison.OrdinalIgnoreCase) &&
                    trimmedLine.Contains(':'))
                {
                    // Start of a new SSID entry
                    var parts = trimmedLine.Split(':', 2);
                    // Splitting at the first colon only keeps any colons inside the SSID name; a
                    // blank name maps to the empty-string key.
                    currentSsid = parts.Length > 1 ? parts[1].Trim() : "";
                    if (string.IsNullOrEmpty(currentSsid))
                    {
                        currentSsid = "";
                    }

                    if (!ssidSecurityTypes.ContainsKey(currentSsid))
                    {
                        ssidSecurityTypes[currentSsid] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }

                    if (!ssidEncryptionTypes.ContainsKey(currentSsid))
                    {
                        ssidEncryptionTypes[currentSsid] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                else if (trimmedLine.StartsWith(AuthenticationPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // This is a "Security Type" (e.g., WPA2-Personal, Open)
                    var authType = trimmedLine.Split(':', 2)[1].Trim();
                    // Open is uppercased so it matches the constant MergeAuthTypes checks; other
                    // values keep their case until merging.
                    if (String.Equals(authType, "Open", StringComparison.OrdinalIgnoreCase))
                    {
                        authType = OpenAuthUpper;
                    }
                    ssidSecurityTypes[currentSsid].Add(authType);
                }
                else if (trimmedLine.StartsWith(EncryptionPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // This is a "Digital Cipher" (e.g., CCMP, TKIP, None)
                    var encType = trimmedLine.Split(':', 2)[1].Trim();
                    ssidEncryptionTypes[currentSsid].Add(encType);
                }
                else if (trimmedLine.StartsWith(BssidPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the first colon is the BSSID, since the value itself
                    // contains colons.
                    string? bssid = trimmedLine.Split(':', 2)[1].Trim();
                    // Stays 0 when no Signal line follows or its value fails to parse.
                    int signal = 0;

                    // Look ahead for the signal
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        var nextLine = lines[j].Trim();
                        if (nextLine.StartsWith(SignalPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            var signalStr = nextLine.Split(':', 2)[1].Trim().Replace("%", "");
                            int.TryParse(signalStr, out signal);
                            break;
                        }
                        else if (nextLine.StartsWith(BssidPrefix, StringComparison.OrdinalIgnoreCase) ||
                                 nextLine.StartsWith(SsidPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            break; // No signal found for this BSSID
                        }
                    }

                    // Save the strongest signal for this SSID
                    if (!ssidSignalStrangths.ContainsKey(currentSsid) ||
                        ssidSignalStrangths[currentSsid].signalStrength < signal)
                    {
                        // Replaces only on a strictly higher signal, so with equal signals the
                        // first BSSID listed is kept; a first BSSID is stored even at 0.
                        ssidSignalStrangths[currentSsid] = (bssid, signal);
                    }
                }
            }

            // Second pass: build the final setting values
            foreach (var ssid in ssidSignalStrangths.Keys)
            {
                var bssid = ssidSignalStrangths[ssid].bssid;
                var signal = ssidSignalStrangths[ssid].signalStrength;

                // Merge the authentication types
                var mergedAuth = MergeAuthTypes(ssidSecurityTypes[ssid]);
                var mergedEnc = MergeEncryptionTypes(ssidEncryptionTypes[ssid]);

                // Build the encryption_type string to match Mac's format
                var encryptionTypeString = string.Format(EncryptionFormat, mergedAuth, mergedEnc)
                                           + string.Format(RsnPskFormat, mergedEnc)
                                           + EssTag
                                           + WpsTag;

                // Build the final setting_value JSON-like string
                var settingValue = $"{{bssid:{bssid}," +
                                   $"encryption_type:{encryptionTypeString}," +
                                   $"network_id:-1," +
                                   $"signal_strength:{signal}," +
                                   $"ssid:{ssid}}}";

                settingValues.Add(settingValue);
            }

            return "[" + string.Join(",", settingValues) + "]";
        }

        /// <summary>
        /// Uppercases each auth value, maps the personal WPA forms to bare WPA2 and WPA, removes
        /// duplicates, drops WPA-ENTERPRISE when WPA2-ENTERPRISE is present and OPEN when anything
        /// else is present, then sorts and joins with "+". For {WPA-Personal, WPA2-Personal} the
        /// result is "WPA+WPA2", since only the enterprise pair is reduced.
        /// </summary>
        private static string MergeAuthTypes(HashSet<string> auths)
        {
            // Normalize to match Mac format
            var normalized = auths.Select(a =>
            {
                var upper = a.ToUpperInvariant();
                if (upper == Wpa2Personal) return Wpa2; // Match Mac
                if (upper == WpaPersonal) return Wpa;  // Match Mac
                return upper;
            }).Distinct().ToList();

            // This logic ensures WPA2 is preferred to WPA.
            if (normalized.Contains(Wpa2Enterprise) && normalized.Contains(WpaEnterprise))
            {
                normalized.Remove(WpaEnterprise);
            }
            // An SSID listed as only Open still returns "OPEN"; an empty set returns the empty
            // string.
            if (normalized.Contains(OpenAuthUpper) && normalized.Count > 1)
            {
                normalized.Remove(OpenAuthUpper);
            }

            return string.Join("+", normalized.OrderBy(a => a));
        }

        /// <summary>
        /// Uppercases and deduplicates the ciphers, replaces separate TKIP and CCMP with the single
        /// CCMP+TKIP token, drops NONE when other ciphers exist, then sorts and joins with "+".
        /// {ccmp, tkip} gives "CCMP+TKIP"; {NONE} stays "NONE".
        /// </summary>
        private static string MergeEncryptionTypes(HashSet<string> encryptions)
        {
            var normalized = encryptions.Select(e => e.ToUpperInvariant()).Distinct().ToList();
            bool hasTkip = normalized.Any(e => e.Contains(EncryptionTkip));
            bool hasCcmp = normalized.Any(e => e.Contains(EncryptionCcmp));

            if (hasTkip && hasCcmp)
            {
                normalized.RemoveAll(e => e == EncryptionTkip || e == EncryptionCcmp);
                normalized.Add(EncryptionCcmpTkip);
            }

            if (normalized.Contains(EncryptionNone) && normalized.Count > 1)
            {
                normalized.Remove(EncryptionNone);
            }

            return string.Join("+", normalized.OrderBy(e => e));
        }
    }
}
