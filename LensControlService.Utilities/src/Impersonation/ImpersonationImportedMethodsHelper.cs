/*
 * Wraps the native calls the impersonation code needs behind IImpersonationImportedMethodsHelper,
 * so that callers such as ProcessServices hold an interface they can substitute instead of the
 * extern declarations. Each Call method passes its arguments on unchanged, ref and out ones
 * included, and returns the native flag. The handles and blocks these calls hand out belong to the
 * caller, who releases them with CallCloseHandle and CallDestroyEnvironmentBlock.
 */
using System.Runtime.InteropServices;
using LensControlService.Utilities.Impersonation.Enums;
using LensControlService.Utilities.Impersonation.Structs;

namespace LensControlService.Utilities.Impersonation
{
    /// <summary>
    /// The Windows token, environment and process calls, passed straight through; each returns the
    /// native success flag and leaves the error in Marshal.GetLastPInvokeError.
    /// </summary>
    public class ImpersonationImportedMethodsHelper : IImpersonationImportedMethodsHelper
    {
        public bool CallCloseHandle(nint hObject) => CloseHandle(hObject);

        /// <summary>
        /// With bInherit false the block holds only the token user's variables, not this process's;
        /// the caller must free it with CallDestroyEnvironmentBlock.
        /// </summary>
        public bool CallCreateEnvironmentBlock(ref nint lpEnvironment, nint hToken, bool bInherit) =>
            CreateEnvironmentBlock(ref lpEnvironment, hToken, bInherit);

        /// <summary>
        /// On success both handles in lpProcessInformation are open and belong to the caller, who
        /// must close them.
        /// </summary>
        public bool CallCreateProcessAsUser(nint hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
            uint dwCreationFlags, nint lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation) =>
            CreateProcessAsUser(hToken, lpApplicationName, lpCommandLine, ref lpProcessAttributes, ref lpThreadAttributes,
                bInheritHandles, dwCreationFlags, lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);

        public bool CallDestroyEnvironmentBlock(nint lpEnvironment) => DestroyEnvironmentBlock(lpEnvironment);

        /// <summary>
        /// phNewToken receives a new handle that the caller closes; the existing token stays open
        /// and is closed separately.
        /// </summary>
        public bool CallDuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, ref nint phNewToken) =>
            DuplicateTokenEx(hExistingToken, dwDesiredAccess, ref lpTokenAttributes, impersonationLevel, tokenType, ref phNewToken);

        public bool CallOpenProcessToken(nint processHandle, uint desiredAccess, ref nint tokenHandle) =>
            OpenProcessToken(processHandle, desiredAccess, ref tokenHandle);

        /// <summary>
        /// SetLastError = true on these imports keeps the native error code available to
        /// Marshal.GetLastPInvokeError after a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint hObject);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(ref nint lpEnvironment, nint hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(nint lpEnvironment);

        /// <summary>
        /// CharSet.Unicode with the W entry point passes the strings as UTF-16, as the
        /// wide-character function expects.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        private static extern bool CreateProcessAsUser(nint hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
            uint dwCreationFlags, nint lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, ref nint phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, ref nint tokenHandle);
    }
}
