/*
 * Defines managed counterparts of Win32 process, security and token structures, and an interface
 * whose methods take the parameter lists of the Win32 functions named after their Call prefix.
 * Together they cover opening a process token, duplicating it, building an environment block for
 * it, creating a process with that token, and then destroying the block and closing the handles.
 * The bool results follow the Win32 convention, where false signals failure.
 */
using System;

namespace LensControlService.Interfaces;

/// <summary>
/// Receives handles to the new process and its main thread, along with their identifiers, through
/// the out parameter of CallCreateProcessAsUser.
/// </summary>
public struct PROCESS_INFORMATION {
    public IntPtr hProcess;
    public IntPtr hThread;
    public uint dwProcessId;
    public uint dwThreadId;
}

/// <summary>
/// As Win32 requires, nLength must hold this structure's size in bytes before the structure is
/// passed.
/// </summary>
public struct SECURITY_ATTRIBUTES {
    public uint nLength;
    public IntPtr lpSecurityDescriptor;
    public bool bInheritHandle;
}

/// <summary>
/// Member order gives the values 0 to 3, matching the Win32 levels from anonymous to delegation.
/// </summary>
public enum SECURITY_IMPERSONATION_LEVEL
{
    SecurityAnonymous,
    SecurityIdentification,
    SecurityImpersonation,
    SecurityDelegation
}

/// <summary>
/// cb must be set to this structure's size in bytes, as Win32 requires.
/// </summary>
public struct STARTUPINFO {
    public UInt32 cb;
    public string lpReserved;
    public string lpDesktop;
    public string lpTitle;
    public UInt32 dwX;
    public UInt32 dwY;
    public UInt32 dwXSize;
    public UInt32 dwYSize;
    public UInt32 dwXCountChars;
    public UInt32 dwYCountChars;
    public UInt32 dwFillAttribute;
    public UInt32 dwFlags;
    public Int16 wShowWindow;
    public Int16 cbReserved2;
    public IntPtr lpReserved2;
    public IntPtr hStdInput;
    public IntPtr hStdOutput;
    public IntPtr hStdError;
}

/// <summary>
/// The explicit values 1 and 2 match Win32, which has no zero member, so default(TOKEN_TYPE) is not
/// a named value.
/// </summary>
public enum TOKEN_TYPE {
    TokenPrimary = 1,
    TokenImpersonation = 2
}

public interface IImpersonationImportedMethodsHelper
{
    bool CallCloseHandle(IntPtr hObject);
    /// <summary>
    /// lpEnvironment is passed by ref so that the new block's pointer comes back through it; that
    /// pointer is later passed to CallDestroyEnvironmentBlock.
    /// </summary>
    bool CallCreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);
    bool CallCreateProcessAsUser(
        IntPtr hToken,
        string lpApplicationName,
        string lpCommandLine,
        ref SECURITY_ATTRIBUTES lpProcessAttributes,
        ref SECURITY_ATTRIBUTES lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        IntPtr lpEnvironment,
        string lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);
    bool CallDestroyEnvironmentBlock(IntPtr lpEnvironment);
    /// <summary>
    /// phNewToken is passed by ref, so the caller supplies the variable that receives the
    /// duplicated token handle.
    /// </summary>
    bool CallDuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, ref IntPtr phNewToken);
    bool CallOpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle);
}
