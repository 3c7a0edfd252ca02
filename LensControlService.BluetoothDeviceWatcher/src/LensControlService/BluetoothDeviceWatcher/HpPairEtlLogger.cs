/*
 * Runs an ETW trace session that records one provider (HpPairTraceControlId) into a circular .etl
 * file under a configured directory. The constructor prepares the directory, a timestamped file
 * name and the session properties. Start prunes old files, starts the session and enables the
 * provider; Stop disables the provider and stops the session. Start and Stop share the session
 * handle and traceProperties, so Stop works on whatever handle Start stored. Failures from the
 * interop calls and from setup are logged rather than thrown.
 */
using System.Runtime.InteropServices;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ComponentModel;

namespace LensControlService.BluetoothDeviceWatcher
{
    /// <summary>
    /// Collects ETL traces - should be enabled / disabled
    /// </summary>
    public class HpPairEtlLogger : IEtlLogger
    {
        public static readonly Guid HpPairTraceControlId = new Guid("b0093f2c-94ed-4d1f-b8c6-d8a88a1a9e4a");
        public static readonly string HpPairDriverTraceSessionName = "HpPair Event Trace Session";
        public static readonly string HpPairDriverLogNamePrefix = "HpPairDriver_";
        public static readonly uint HpPairDriverLogFileSizeInMb = 16;
        public static readonly uint HpPairDriverTraceLogBufferSizeInKb = 4;
        public static readonly uint HpPairDriverLogFlushTimerInSec = 10;
        /// <summary>
        /// PruneLogFiles keeps this many newest files each time Start runs.
        /// </summary>
        public static readonly int HpPairDriverMaxLogFilesToKeep = 5;
        /// <summary>
        /// Passed as the level both when enabling and when disabling the provider.
        /// </summary>
        public static readonly byte HpPairDriverLogLevel = (byte)Interop.TraceLevel.TRACE_LEVEL_INFORMATION;
        private readonly ILogger<HpPairEtlLogger> logger;
        private readonly IInterop interop;
        private readonly IFileSystem fileSystem;
        private readonly string hpPairDriverLogsProgramDataPath;
        private Interop.EventTraceProperties traceProperties;
        private ulong session;
        private readonly string traceSessionName = HpPairDriverTraceSessionName;
        /// <summary>
        /// Stays empty if the constructor's setup throws before the path is built.
        /// </summary>
        private readonly string logFile = string.Empty;

        public HpPairEtlLogger(ILogger<HpPairEtlLogger> logger, IOptions<ConstantsOptions> constantsOptions, IInterop interop, IFileSystem fileSystem)
        {
            this.logger = logger;
            this.interop = interop;
            this.fileSystem = fileSystem;
            this.hpPairDriverLogsProgramDataPath = constantsOptions.Value.HpPairDriverLogsProgramDataPath;

            // If any step throws, the error is only logged, and logFile and traceProperties keep
            // their defaults, which Start still passes to the session call.
            try
            {
                this.fileSystem.CreateDirectory(this.hpPairDriverLogsProgramDataPath);
                // The yyyy-MM-dd_HH-mm-ss UTC timestamp sorts as text in time order, which
                // PruneLogFiles relies on to find the oldest files.
                var fileName = HpPairDriverLogNamePrefix + DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss") + ".etl";
                this.logFile = Path.Combine(this.hpPairDriverLogsProgramDataPath, fileName);
                this.traceProperties = Interop.EventTraceProperties.Create(this.logFile, this.traceSessionName);
                this.traceProperties.bufferSize = HpPairDriverTraceLogBufferSizeInKb;
                // In circular mode the session overwrites its oldest events once the file reaches
                // maximumFileSize, instead of growing past it.
                this.traceProperties.logFileMode = Interop.EventTraceFlags.EVENT_TRACE_NO_PER_PROCESSOR_BUFFERING | Interop.EventTraceFlags.EVENT_TRACE_FILE_MODE_CIRCULAR;
                this.traceProperties.flushTimer = HpPairDriverLogFlushTimerInSec;
                this.traceProperties.maximumFileSize = HpPairDriverLogFileSizeInMb;
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error setting up ETL log directory and/or log files");
            }
        }

        public void Start()
        {
            // Pruning runs before the session creates its new file, so the five kept files are in
            // addition to the one this session writes.
            this.PruneLogFiles();

            uint resultStart = this.interop.CallStartTrace(out this.session, this.traceSessionName, ref this.traceProperties);
            // A session with this name is already running, so Start returns without enabling the
            // provider.
            if (resultStart == (uint)Interop.WinErrors.ERROR_ALREADY_EXISTS)
            {
                this.logger.LogWarning("There is a trace session: '{TraceSessionName}' already in progress", this.traceSessionName);
                return;
            }
            else if (resultStart != (uint)Interop.WinErrors.ERROR_SUCCESS)
            {
                // The message comes from the last P/Invoke error, not from resultStart itself.
                var pInvokeError = this.interop.CallGetLastPInvokeError();
                var ex = new Win32Exception(pInvokeError);
                this.logger.LogError("Failed to start trace: {Message} ({Result:X8})", ex.Message, ex.HResult);
                return;
            }

            // Enable flag 1 turns the provider on at information level; Stop passes 0 with the
            // same level to turn it off.
            var resultEnable = this.interop.CallEnableTrace(this.session, in HpPairTraceControlId, 1, HpPairDriverLogLevel);
            if (resultEnable != (uint)Interop.WinErrors.ERROR_SUCCESS)
            {
                var pInvokeError = this.interop.CallGetLastPInvokeError();
                var ex = new Win32Exception(pInvokeError);
                this.logger.LogError("Failed to enable trace logging: {Message} ({Hresult:X8})", ex.Message, ex.HResult);
                // Tears down the session just started, so it is not left running without its
                // provider.
                this.Stop();
            }
        }

        public void Stop()
        {
            // Both steps run even if disabling fails. Start also calls this method after an enable
            // failure.
            var pkernel32enabletrace = this.interop.CallEnableTrace(this.session, in HpPairTraceControlId, 0, HpPairDriverLogLevel);
            if (pkernel32enabletrace != (uint)Interop.WinErrors.ERROR_SUCCESS)
            {
                var pInvokeError = this.interop.CallGetLastPInvokeError();
                var ex = new Win32Exception(pInvokeError);
                this.logger.LogWarning("Failed to disable trace logging: {Message} ({Hresult:X8})", ex.Message, ex.HResult);
            }

            pkernel32enabletrace = this.interop.CallControlTrace(this.session, this.traceSessionName, ref this.traceProperties, (uint)Interop.EVENT_TRACE_CONTROL.EVENT_TRACE_CONTROL_STOP);
            // ControlTrace can report ERROR_MORE_DATA when the properties buffer is too small for
            // the returned names while the session still stops, so that code counts as success.
            if (pkernel32enabletrace != (uint)Interop.WinErrors.ERROR_SUCCESS && pkernel32enabletrace != (uint)Interop.WinErrors.ERROR_MORE_DATA)
            {
                var pInvokeError = this.interop.CallGetLastPInvokeError();
                var ex = new Win32Exception(pInvokeError);
                this.logger.LogError("Failed to stop trace log session: {Message} ({Result:X8})", ex.Message, ex.HResult);
                return;
            }
        }

        public void PruneLogFiles()
        {
            try
            {
                // Matches every file that starts with the prefix, not only .etl files.
                var allLogs = this.fileSystem.GetFiles(this.hpPairDriverLogsProgramDataPath, HpPairDriverLogNamePrefix + "*");
                int allLogsLength = allLogs.Length;

                if (allLogsLength > HpPairDriverMaxLogFilesToKeep)
                {
                    // Sorting and then reversing puts the newest timestamp first, so indices from
                    // 5 onward are the oldest. For example, with 8 files, indices 5 to 7 (the 3
                    // oldest) are deleted.
                    Array.Sort(allLogs);
                    Array.Reverse(allLogs);
                    for (int i = HpPairDriverMaxLogFilesToKeep; i < allLogsLength; i++)
                    {
                        this.logger.LogDebug("Deleting: {Entry}", allLogs[i]);
                        try
                        {
                            this.fileSystem.DeleteFile(allLogs[i]);
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is logged and the loop moves on to the next file.
                            this.logger.LogError(ex, "Failed to delete file: '{Entry}'", allLogs[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to prune files from: '{HpPairDriverLogsProgramDataPath}'", this.hpPairDriverLogsProgramDataPath);
            }
        }
    }
}
