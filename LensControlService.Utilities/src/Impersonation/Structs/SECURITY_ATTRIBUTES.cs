/*
 * Sequential-layout mirror of Win32 SECURITY_ATTRIBUTES passed by ref to token duplication and
 * process creation.
 */
using System;
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Impersonation.Structs
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Under Win32 convention, nLength must hold the struct's size in bytes.
        /// </summary>
        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }
}
