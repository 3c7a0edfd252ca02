/*
 * Converts between LanguageCode values and readable language names through one table keyed by the
 * enum's numeric value.
 */
namespace LensControlService.Utilities.Device;

public static class LanguageCodeExtensions
{
    private static readonly Dictionary<int, string> languageDictionary = new Dictionary<int, string>()
    {
        {1030, "Danish"},
        {1031, "German"},
        {1033, "English US"},
        {1036, "French"},
        {1040, "Italian"},
        {1041, "Japanese"},
        {1042, "Korean"},
        {1044, "Norwegian"},
        {1049, "Russian"},
        {1053, "Swedish"},
        {1054, "Thai"},
        {1057, "Indonesian"},
        {2052, "Mandarin"},
        {2057, "English UK"},
        {3076, "Cantonese"},
        {1034, "Spanish"}
    };

    public static string ToLanguageString(this LanguageCode languageCode)
    {
        if (languageDictionary.TryGetValue((int)languageCode, out string value))
        {
            return value;
        }

        // Values missing from the table fall back to the enum member's name, or to its number if
        // the value is undefined.
        return languageCode.ToString();
    }

    public static LanguageCode ToLanguageCode(this string? languageString)
    {
        // Matching is exact and case-sensitive. For example, German finds 1031, which is returned
        // only if LanguageCode defines that value. Otherwise the result is Unknown, as it is for
        // null, blank or unlisted names.
        if (string.IsNullOrWhiteSpace(languageString) || !languageDictionary.ContainsValue(languageString)) return LanguageCode.Unknown;
        int languageCode = languageDictionary.FirstOrDefault(x => x.Value == languageString).Key;
        return Enum.IsDefined(typeof(LanguageCode), languageCode) ? (LanguageCode) languageCode : LanguageCode.Unknown;
    }
}
