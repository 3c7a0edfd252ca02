/*
 * Impersonation levels whose values 0 to 3 match the Windows SECURITY_IMPERSONATION_LEVEL
 * enumeration.
 */
namespace LensControlService.Utilities.Impersonation.Enums
{
    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }
}
