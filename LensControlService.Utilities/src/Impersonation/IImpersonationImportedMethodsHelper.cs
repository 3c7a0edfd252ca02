/*
 * Wraps the Win32 token, environment and process-creation functions that share its method names
 * without the Call prefix, so code that starts a process under another user's token can be tested
 * against a mock. Each method returns the native success flag. The ref and out arguments are slots
 * that the native call fills.
 */
using LensControlService.Utilities.Impersonation.Enums;
using LensControlService.Utilities.Impersonation.Structs;

namespace LensControlService.Utilities.Impersonation
{
    public interface IImpersonationImportedMethodsHelper
    {
        /// <summary>
        /// Under Win32 rules, token and process handles obtained through the other calls must each
        /// be released here.
        /// </summary>
        bool CallCloseHandle(nint hObject);

        /// <summary>
        /// A block created here is released through CallDestroyEnvironmentBlock.
        /// </summary>
        bool CallCreateEnvironmentBlock(ref nint lpEnvironment, nint hToken, bool bInherit);

        bool CallCreateProcessAsUser(nint hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes,
            ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, nint lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        bool CallDestroyEnvironmentBlock(nint lpEnvironment);

        /// <summary>
        /// phNewToken receives the duplicated token. It is a separate handle and needs its own
        /// CloseHandle.
        /// </summary>
        bool CallDuplicateTokenEx(
            nint hExistingToken,
            uint dwDesiredAccess,
            ref SECURITY_ATTRIBUTES lpTokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel,
            TOKEN_TYPE tokenType,
            ref nint phNewToken);

        bool CallOpenProcessToken(nint processHandle, uint desiredAccess, ref nint tokenHandle);
    }
}
