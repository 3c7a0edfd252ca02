/*
 * Tracks which capture audio device each known softphone is using and raises
 * activeAudioDeviceChanged when a softphone's device is first seen or differs from the one last
 * recorded. A repeating timer, plus each softphone-started notification, runs
 * DetectSoftphonesActiveDevices. That method walks every capture device's audio sessions and
 * matches each session to a softphone by looking up the softphone's process names and comparing
 * process ids. The per-softphone device map is shared by timer threads and process-watcher
 * callbacks and is guarded by softphonesLock. A stopped notification drops the softphone's entry,
 * so its next detected device is reported again even if unchanged.
 */
using CallControl.Plugins;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace CallControl.Softphones
{
    public class SoftphoneActiveDeviceWatcher : ISoftphoneActiveDeviceWatcher, IDisposable
    {
        /// <summary>
        /// Polling interval for the timer; the first scan runs one period after construction unless
        /// a softphone-started event triggers one sooner.
        /// </summary>
        private const int softphonesActiveDevicesWatchPeriod = 2000; // ms

        private System.Timers.Timer? softphonesActiveDevicesWatchTimer;

        /// <summary>
        /// Last capture device reported per softphone; the change check compares against the ids
        /// stored here. Entries are removed only when the softphone process stops.
        /// </summary>
        private readonly Dictionary<SoftphoneProcessType, IDevice> softphoneType2ActiveAudioDevice = new();
        /// <summary>
        /// Process names searched for each softphone type; a type may list several names, all of
        /// which are tried. There are nine names in total, so resolving one session can take up to
        /// nine process lookups.
        /// </summary>
        private readonly Dictionary<SoftphoneProcessType, IEnumerable<string>> softphoneType2SoftphoneNames = new()
        {
                {
                    SoftphoneProcessType.AvayaOneXAgent,
                    new[]
                    {
                        "OneXAgentUI"
                    }
                },
                {
                    SoftphoneProcessType.Zoom,
                    new[]
                    {
                        "Zoom"
                    }
                },
                {
                    SoftphoneProcessType.Teams,
                    new[]
                    {
                        "ms-teams",
                        "msteams",
                        "Teams"
                    }
                },
                {
                    SoftphoneProcessType.Webex,
                    new[]
                    {
                        "Webex",
                        "CiscoCollabHost"
                    }
                },
                {
                    SoftphoneProcessType.Jabber,
                    new[]
                    {
                        "CiscoJabber"
                    }
                },
                {
                    SoftphoneProcessType.AvayaWorkplace,
                    new[]
                    {
                        "Avaya IX Workplace"
                    }
                }
        };

        private readonly IAudioDeviceWatcher deviceWatcher;
        private readonly ILogger<SoftphoneActiveDeviceWatcher> logger;
        private readonly ISoftphoneProcessWatcher softphoneProcessWatcher;
        private readonly IProcessProvider processProvider;

        /// <summary>
        /// Raised once per detected change, with the softphone, device id and friendly name.
        /// </summary>
        public event Action<ActiveAudioDeviceOnSoftphone>? activeAudioDeviceChanged;

        public SoftphoneActiveDeviceWatcher(
            ILoggerFactory loggerFactory,
            IAudioDeviceWatcher deviceWatcher,
            ISoftphoneProcessWatcher softphoneProcessWatcher,
            IProcessProvider processProvider)
        {
            this.logger = loggerFactory.CreateLogger<SoftphoneActiveDeviceWatcher>();
            this.deviceWatcher = deviceWatcher;
            this.softphoneProcessWatcher = softphoneProcessWatcher;
            this.processProvider = processProvider;

            // start monitoring plugin's softphone process state
            this.softphoneProcessWatcher.SoftphoneProcessStarted += this.OnSoftphoneProcessStarted;
            this.softphoneProcessWatcher.SoftphoneProcessStopped += this.OnSoftphoneProcessStopped;

            // periodically check active device marker for each softphone process
            softphonesActiveDevicesWatchTimer = new System.Timers.Timer();
            softphonesActiveDevicesWatchTimer.Interval = softphonesActiveDevicesWatchPeriod;
            softphonesActiveDevicesWatchTimer.AutoReset = true;
            // Elapsed fires on a thread-pool thread, so ticks can overlap with each other and with
            // process-watcher callbacks; softphonesLock serializes access to the map.
            softphonesActiveDevicesWatchTimer.Elapsed += (object? _, ElapsedEventArgs e) => this.DetectSoftphonesActiveDevices();
            softphonesActiveDevicesWatchTimer.Enabled = true;
        }

        public void Dispose()
        {
            softphonesActiveDevicesWatchTimer?.Dispose();
            softphonesActiveDevicesWatchTimer = null;
        }

        internal void DetectSoftphonesActiveDevices()
        {
            try
            {
                List<ActiveAudioDeviceOnSoftphone> changes = new();
                // Only reading devices and updating the map happen under the lock; changes are
                // collected in a local list so that, on the timer path, subscribers run after the
                // lock is released.
                lock (softphonesLock)
                {
                    IEnumerable<IDevice> devices = deviceWatcher.GetCaptureDeviceList();

                    // for each capture device in the list
                    foreach (IDevice device in devices)
                    {
                        // check audio sessions number
                        foreach (IDeviceAudioSession audioSession in device.Sessions)
                        {
                            // Only sessions whose State equals the enum's default value are
                            // matched to a softphone; others are skipped.
                            if (audioSession.State == default)
                            {
                                // find softphone which owns the found audio session owner process id
                                SoftphoneProcessType softphone = FindSoftphoneOwnerOfTheAudioSession(audioSession);

                                // Sessions owned by processes that match none of the listed names
                                // are ignored. Example: a Teams session on device A with no entry
                                // yields one change and stores A; a later scan finding it on
                                // device B replaces A with B and yields another change; further
                                // scans on B yield nothing.
                                if (softphone != SoftphoneProcessType.Unknown)
                                {
                                    // if this active audio device of the softphone is not stored in the softphoneType2ActiveAudioDevice dictionary
                                    // or softphone already has an device with different id assigned
                                    if (!softphoneType2ActiveAudioDevice.ContainsKey(softphone) ||
                                        (softphoneType2ActiveAudioDevice[softphone].GetId() != device.GetId()))
                                    {
                                        // then store this new entry within the dictionary and trigger the event
                                        softphoneType2ActiveAudioDevice[softphone] = device;

                                        changes.Add(new ActiveAudioDeviceOnSoftphone {
                                            softphone = softphone,
                                            deviceId = device.GetId(),
                                            deviceName = device.GetDeviceInterfaceFriendlyName()
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // notify subscribers about changes
                foreach (var change in changes)
                {
                    // A null check protects the no-subscriber case; an exception from a handler
                    // stops the remaining notifications and is logged by the catch below.
                    activeAudioDeviceChanged?.Invoke(change);
                }
            }
            catch (Exception exc)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exc, "Failed to detect softphones active devices");
                }
            }
        }

        /// <summary>
        /// Runs an immediate scan so a newly started softphone's device is reported without waiting
        /// for the next tick.
        /// </summary>
        private void OnSoftphoneProcessStarted(SoftphoneProcessType softphone)
        {
            try
            {
                // Monitor locks are reentrant, so the nested lock inside
                // DetectSoftphonesActiveDevices succeeds on this thread; on this path the change
                // events are raised while the lock is still held.
                lock (softphonesLock)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"Softphone {softphone} process started - start tracking active audio device");
                    }

                    // inspect whole list of capture devices once
                    DetectSoftphonesActiveDevices();
                }
            }
            catch (Exception exc)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exc, "Exception thrown");
                }
            }
        }

        private void OnSoftphoneProcessStopped(SoftphoneProcessType softphone)
        {
            try
            {
                // Removing the entry means the same device is reported again once the softphone
                // restarts and is detected.
                lock (softphonesLock)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"Softphone {softphone} process stopped - stop tracking active audio device");
                    }

                    // remove softphone from dictionary to get notification after it's replaced
                    softphoneType2ActiveAudioDevice.Remove(softphone);
                }
            }
            catch (Exception exc)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exc, "Exception thrown");
                }
            }
        }

        /// <summary>
        /// Resolves a session to a softphone by process id; returns the first softphone whose names
        /// yield a process with that id, or Unknown if none matches.
        /// </summary>
        private SoftphoneProcessType FindSoftphoneOwnerOfTheAudioSession(IDeviceAudioSession audioSession)
        {
            // The session's process id is cast to int so it can be compared with IProcess.Id.
            int sessionProcessPid = (int)audioSession.GetProcessID;

            foreach (var (softphone, softphoneNames) in softphoneType2SoftphoneNames)
            {
                foreach (var softphoneName in softphoneNames)
                {
                    IEnumerable<IProcess> processes = processProvider.GetProcessesByName(softphoneName);
                    // Processes are looked up again for every session and name, so the result
                    // reflects processes running at the moment of the scan.
                    if (processes.Any(p => p.Id == sessionProcessPid))
                    {
                        return softphone;
                    }
                }
            }

            return SoftphoneProcessType.Unknown;
        }

        /// <summary>
        /// Guards softphoneType2ActiveAudioDevice across timer and process-watcher threads.
        /// </summary>
        private object softphonesLock = new object();
    }
}
