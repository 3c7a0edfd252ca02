/*
 * Implements IWtsMethods with terminal-services imports: each method checks its session id, calls
 * wtsapi32 or kernel32, and turns a native failure into -1, false or an empty string, so callers
 * never receive a native error from it.
 */
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Impersonation
{
    /// <summary>
    /// The wtsapi32 and kernel32 session calls behind IWtsMethods.
    /// </summary>
    public class NativeMethods : IWtsMethods
    {
        private const int WTSUserName = 5;
        /// <summary>
        /// Zero is the handle for the local server.
        /// </summary>
        private static readonly nint WtsCurrentServerHandle = nint.Zero;

        public int GetActiveConsoleSessionId()
        {
            // 0xFFFFFFFF while the console is being attached or detached.
            var sessionId = WTSGetActiveConsoleSessionId();
            return sessionId == uint.MaxValue ? -1 : (int)sessionId;
        }

        public bool QueryUserToken(int sessionId, out nint token)
        {
            // Assigned first because a negative id skips the native call and the out value must
            // still be set; the -1 from GetActiveConsoleSessionId therefore yields false.
            token = nint.Zero;
            return sessionId >= 0 && WTSQueryUserToken((uint)sessionId, out token);
        }

        public string QuerySessionUserName(int sessionId)
        {
            if (sessionId < 0 || !WTSQuerySessionInformation(WtsCurrentServerHandle, (uint)sessionId, WTSUserName, out var buffer, out _))
            {
                return string.Empty;
            }

            // The string is copied into managed memory before the finally block frees the native
            // buffer.
            try
            {
                return Marshal.PtrToStringUni(buffer) ?? string.Empty;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out nint phToken);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
        private static extern bool WTSQuerySessionInformation(nint hServer, uint sessionId, int wtsInfoClass, out nint ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(nint pMemory);
    }
}
