/*
 * Sequential-layout mirror of Win32 STARTUPINFO, describing the new process's window and standard
 * handles. CharSet.Unicode marshals the string fields as UTF-16, matching the wide-character form
 * of the native structure.
 */
using System;
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Impersonation.Structs
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// Must hold the struct's own size, for example from Marshal.SizeOf, or the native call
        /// rejects it.
        /// </summary>
        public uint cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        /// <summary>
        /// Only the fields selected by these STARTF flags are honored, such as wShowWindow or the
        /// std handles.
        /// </summary>
        public uint dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }
}
