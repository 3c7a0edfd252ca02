/*
 * Windows token kinds: primary is 1 and impersonation is 2, as in Win32.
 */
namespace LensControlService.Utilities.Impersonation.Enums
{
    public enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation = 2
    }
}
