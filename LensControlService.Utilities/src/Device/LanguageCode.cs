namespace LensControlService.Utilities.Device;

/// <summary>
/// Device prompt languages; the values are the Windows locale identifiers that
/// LanguageCodeExtensions maps to names.
/// </summary>
public enum LanguageCode
{
    None = 0,
    Unknown = -1,
    Default = -2,
    Danish = 1030,
    German = 1031,
    EnglishUS = 1033,
    Spanish = 1034,
    French = 1036,
    Italian = 1040,
    Japanese = 1041,
    Korean = 1042,
    Norwegian = 1044,
    Russian = 1049,
    Swedish = 1053,
    Thai = 1054,
    Indonesian = 1057,
    Mandarin = 2052,
    EnglishUK = 2057,
    Cantonese = 3076,
}
