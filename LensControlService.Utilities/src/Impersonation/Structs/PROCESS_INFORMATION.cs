/*
 * Sequential-layout mirror of Win32 PROCESS_INFORMATION, filled by process creation with new
 * handles and IDs.
 */
using System;
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Impersonation.Structs
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
}
