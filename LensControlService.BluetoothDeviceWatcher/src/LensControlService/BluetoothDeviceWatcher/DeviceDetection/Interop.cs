/*
 * Wraps the Windows event-tracing calls and the kernel32 device calls behind IInterop, so the
 * listener and trace code go through an interface rather than calling Windows directly. Each Call
 * method forwards its arguments and fills the parameters the service never varies with fixed
 * values. The trace calls return their Win32 error code directly. CreateFile, DeviceIoControl and
 * CancelIoEx report failure through the last error instead, which CallGetLastPInvokeError reads.
 * EventTraceProperties.Create builds the properties block that StartTrace and ControlTrace both
 * take by reference.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// The advapi32 event-tracing calls and the kernel32 device calls, with their constants and the
    /// EVENT_TRACE_PROPERTIES layout.
    /// </summary>
    public class Interop : IInterop
    {
        /// <summary>
        /// The level byte given to CallEnableTrace; a provider delivers events at this level and at
        /// the more severe, lower-numbered ones.
        /// </summary>
        public enum TraceLevel : byte
        {
            TRACE_LEVEL_CRITICAL = 1,
            TRACE_LEVEL_ERROR = 2,
            TRACE_LEVEL_WARNING = 3,
            TRACE_LEVEL_INFORMATION = 4,
            TRACE_LEVEL_VERBOSE = 5
        }

        /// <summary>
        /// Bits OR-ed into EventTraceProperties.logFileMode.
        /// </summary>
        [Flags]
        public enum EventTraceFlags : uint
        {
            EVENT_TRACE_FILE_MODE_CIRCULAR = 0x00000002,
            EVENT_TRACE_NO_PER_PROCESSOR_BUFFERING = 0x10000000
        }

        /// <summary>
        /// Codes the trace calls return; StartTrace gives ERROR_ALREADY_EXISTS when a session with
        /// the same name is already running.
        /// </summary>
        public enum WinErrors : uint
        {
            ERROR_SUCCESS = 0,
            ERROR_ALREADY_EXISTS = 183,
            ERROR_MORE_DATA = 234
        }

        /// <summary>
        /// Values for the controlCode of CallControlTrace.
        /// </summary>
        public enum EVENT_TRACE_CONTROL : uint
        {
            EVENT_TRACE_CONTROL_QUERY = 0,
            EVENT_TRACE_CONTROL_STOP = 1,
            EVENT_TRACE_CONTROL_UPDATE = 2,
            EVENT_TRACE_CONTROL_FLUSH = 3
        }

        /// <summary>
        /// The field order and sizes must match the native WNODE_HEADER, because
        /// EventTraceProperties embeds it first and is marshaled field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WnodeHeader
        {
            public uint bufferSize;
            public uint providerId;
            public ulong historicalContext;
            public long timeStamp;
            public Guid guid;
            public uint clientContext;
            public uint flags;
        }

        /// <summary>
        /// EVENT_TRACE_PROPERTIES followed by the room for the session's name and its log file's
        /// name, whose offsets it holds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EventTraceProperties
        {
            /// <summary>
            /// Each name field holds up to 1024 UTF-16 characters, 2048 bytes; the marshaler
            /// truncates a longer name so that a terminating null still fits.
            /// </summary>
            private const int MaxNameLength = 1024;
            /// <summary>
            /// StartTrace needs this flag in wnode.flags.
            /// </summary>
            private const uint WnodeFlagTracedGuid = 0x00020000;
            /// <summary>
            /// clientContext 1 selects the query-performance-counter clock for event timestamps.
            /// </summary>
            private const uint QueryPerformanceCounterClock = 1;

            public WnodeHeader wnode;
            public uint bufferSize;
            public uint minimumBuffers;
            public uint maximumBuffers;
            public uint maximumFileSize;
            public EventTraceFlags logFileMode;
            public uint flushTimer;
            public uint enableFlags;
            public int ageLimit;
            public uint numberOfBuffers;
            public uint freeBuffers;
            public uint eventsLost;
            public uint buffersWritten;
            public uint logBuffersLost;
            public uint realTimeBuffersLost;
            /// <summary>
            /// Pointer-sized, so the offsets of the fields after it differ between 32-bit and
            /// 64-bit processes.
            /// </summary>
            public nint loggerThreadId;
            /// <summary>
            /// Both offsets count from the start of the structure and point into the inline name
            /// fields below, where the native call finds the names.
            /// </summary>
            public uint logFileNameOffset;
            public uint loggerNameOffset;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxNameLength)]
            public string loggerName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxNameLength)]
            public string logFileName;

            /// <summary>
            /// Marshal.OffsetOf gives offsets in the marshaled layout, which is what the native
            /// call receives, not the managed one.
            /// </summary>
            public static EventTraceProperties Create(string logFile, string sessionName)
            {
                var properties = new EventTraceProperties
                {
                    loggerName = sessionName,
                    logFileName = logFile,
                    loggerNameOffset = (uint)Marshal.OffsetOf<EventTraceProperties>(nameof(loggerName)),
                    logFileNameOffset = (uint)Marshal.OffsetOf<EventTraceProperties>(nameof(logFileName)),
                };
                // The size covers the fixed part and both 2048-byte name fields, which tells the
                // API how much room the names have.
                properties.wnode.bufferSize = (uint)Marshal.SizeOf<EventTraceProperties>();
                properties.wnode.flags = WnodeFlagTracedGuid;
                properties.wnode.clientContext = QueryPerformanceCounterClock;
                return properties;
            }
        }

        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareReadWrite = 0x00000003;
        private const uint OpenExisting = 3;
        /// <summary>
        /// With overlapped I/O, DeviceIoControl returns at once, usually reporting
        /// ERROR_IO_PENDING, and the result arrives later through the thread pool the handle is
        /// bound to.
        /// </summary>
        private const uint FileFlagOverlapped = 0x40000000;

        public uint CallStartTrace(out ulong session, string sessionName, ref EventTraceProperties properties) =>
            StartTrace(out session, sessionName, ref properties);

        /// <summary>
        /// Keyword masks and enable parameters are zero; a timeout of 0 starts the enable or
        /// disable and returns without waiting for it.
        /// </summary>
        public uint CallEnableTrace(ulong session, in Guid provider, uint enable, byte level) =>
            EnableTraceEx2(session, in provider, enable, level, 0, 0, 0, nint.Zero);

        public uint CallControlTrace(ulong session, string sessionName, ref EventTraceProperties properties, uint controlCode) =>
            ControlTrace(session, sessionName, ref properties, controlCode);

        /// <summary>
        /// Returns the error saved by the last P/Invoke declared with SetLastError, so it must be
        /// read right after the failing call.
        /// </summary>
        public int CallGetLastPInvokeError() => Marshal.GetLastPInvokeError();

        public SafeFileHandle CallCreateFile(string devicePath) =>
            CreateFile(devicePath, GenericRead | GenericWrite, FileShareReadWrite, nint.Zero, OpenExisting, FileFlagOverlapped, nint.Zero);

        /// <summary>
        /// The request has an output buffer only; the byte count comes with the overlapped
        /// completion, so bytesReturned is null.
        /// </summary>
        public bool CallDeviceIoControl(SafeFileHandle device, uint ioControlCode, nint outBuffer, uint outBufferSize, nint overlapped) =>
            DeviceIoControl(device, ioControlCode, nint.Zero, 0, outBuffer, outBufferSize, nint.Zero, overlapped);

        /// <summary>
        /// A null overlapped cancels every pending request on the handle, whichever thread issued
        /// it.
        /// </summary>
        public bool CallCancelIoEx(SafeFileHandle device) => CancelIoEx(device, nint.Zero);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartTraceW")]
        private static extern uint StartTrace(out ulong sessionHandle, string sessionName, ref EventTraceProperties properties);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint EnableTraceEx2(ulong traceHandle, in Guid providerId, uint controlCode, byte level,
            ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, nint enableParameters);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ControlTraceW")]
        private static extern uint ControlTrace(ulong sessionHandle, string sessionName, ref EventTraceProperties properties, uint controlCode);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, nint templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, nint inBuffer, uint inBufferSize,
            nint outBuffer, uint outBufferSize, nint bytesReturned, nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIoEx(SafeFileHandle device, nint overlapped);
    }
}
