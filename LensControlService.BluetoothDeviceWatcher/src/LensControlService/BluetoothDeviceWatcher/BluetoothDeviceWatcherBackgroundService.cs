/*
 * Watches for devices that start pairing and launches the pairing UI app for each device that has
 * no registered client yet. ClientRegistered and ClientUnregistered events maintain a concurrent
 * set of client names. SystemInformationCollected decides whether to attach to and start the
 * filter driver listener or to stop the service. After that, each DeviceInitiatedPairing
 * notification is processed on a tracked task, which builds the expected client name and calls
 * UiAppStarter only when that name is absent. Shutdown detaches the handler, stops the listener
 * and disposes it.
 */
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using Microsoft.Extensions.Configuration;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities.Impersonation;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;

namespace LensControlService.BluetoothDeviceWatcher
{
    public sealed class BluetoothDeviceWatcherBackgroundService : EventHandlingBackgroundService
    {
        private const string HPBIOSManufacturerName = "IXVEVO";
        /// <summary>
        /// Used as a set of client names: the value is always true and only the keys are read.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> registeredClients = new ConcurrentDictionary<string, bool>();
        private readonly UiAppStarter uiAppStarter;
        private readonly IFilterDriverNotificationListener filterDriverNotificationListener;
        private readonly IEnvironmentProvider environmentProvider;
        private readonly bool? runHpPairOnNonHPBIOSManufacturer = false;

        public BluetoothDeviceWatcherBackgroundService(ILogger<BluetoothDeviceWatcherBackgroundService> logger,
            IBus eventBus, UiAppStarter uiAppStarter,
            IFilterDriverNotificationListener filterDriverNotificationListener,
            IConfiguration configuration, IEnvironmentProvider environmentProvider)
            : base(logger, nameof(BluetoothDeviceWatcherBackgroundService), eventBus, null)
        {
            this.uiAppStarter = uiAppStarter;
            this.filterDriverNotificationListener = filterDriverNotificationListener;
            this.environmentProvider = environmentProvider;

            // A missing key yields null, which ShouldNotWatchForBluetoothDevices treats the same
            // as false.
            this.runHpPairOnNonHPBIOSManufacturer = configuration.GetValue<bool?>("RunHpPairOnNonHPBIOSManufacturer");
            // The pairing listener is not attached here; it is attached only when
            // SystemInformationCollected arrives and passes the manufacturer check.
            this.subscription
                .RegisterBlocking<ClientRegistered>(this.HandleClientRegistered)
                .RegisterBlocking<ClientUnregistered>(this.HandleClientUnregistered)
                .RegisterBlocking<SystemInformationCollected>(this.HandleSystemInformationCollected);
        }

        /// <summary>
        /// The handler is detached first, so notifications raised while the listener stops no
        /// longer queue processing tasks; the token is passed through to the listener.
        /// </summary>
        protected override void Shutdown(CancellationToken ungracefulShutdownToken)
        {
            filterDriverNotificationListener.DeviceInitiatedPairing -= OnDeviceInitiatedPairing;
            filterDriverNotificationListener.StopFilterDriverListener(ungracefulShutdownToken);
            filterDriverNotificationListener.Dispose();
        }

        /// <summary>
        /// Returns true only when all three hold: the environment is not Development, the setting
        /// is null or false, and the base board manufacturer differs from the constant. For
        /// example, Production with the setting unset and another manufacturer gives true and the
        /// service stops; the setting set to true gives false in any environment.
        /// </summary>
        private bool ShouldNotWatchForBluetoothDevices(SystemInformationData systemInformation)
        {
            var isNotDevelopmentEnvironment = this.environmentProvider.Application != Environments.Development;
            return isNotDevelopmentEnvironment
                && (!this.runHpPairOnNonHPBIOSManufacturer.HasValue || !this.runHpPairOnNonHPBIOSManufacturer.Value)
                && systemInformation.BaseBoardManufacturer != HPBIOSManufacturerName;

        }

        private void HandleSystemInformationCollected(SystemInformationCollected systemInformationCollected)
        {
            if (ShouldNotWatchForBluetoothDevices(systemInformationCollected.SystemInformation))
            {
                this.logger.LogWarning("Stopping {ServiceName} due to non IXVEVO manufacturer", this.name);
                // The service stops itself and the listener is never started in this case.
                this.Stop();
                return;
            }
            this.filterDriverNotificationListener.DeviceInitiatedPairing += OnDeviceInitiatedPairing;
            // The listener task is handed to tasksTracker rather than awaited, so this handler
            // returns right away.
            this.tasksTracker.Add(this.filterDriverNotificationListener.StartFilterDriverListener());
        }

        /// <summary>
        /// TryRemove ignores a missing name and TryAdd ignores one already present, so duplicate or
        /// stray events leave the set unchanged.
        /// </summary>
        private void HandleClientUnregistered(ClientUnregistered unregistered) => this.registeredClients.TryRemove(unregistered.Name, out _);
        private void HandleClientRegistered(ClientRegistered registered) => this.registeredClients.TryAdd(registered.Name, true);

        private void OnDeviceInitiatedPairing(DetectedBluetoothDevice detectedDevice)
        {
            // Processing runs on a tracked task, so this callback returns without waiting for the
            // app start.
            this.tasksTracker.Run(() => ProcessBthDevice(detectedDevice));
        }

        private void ProcessBthDevice(DetectedBluetoothDevice detectedDevice)
        {
            this.logger.LogTrace("ProcessBthDevice: ({MacAddress}, {DeviceId}, {DevBtType})",
                detectedDevice.macAddress, detectedDevice.deviceId, detectedDevice.devBtType);
            var arguments = new[] { detectedDevice.macAddress, detectedDevice.deviceId, detectedDevice.devBtType };
            // The name uses only the MAC address and device id, so devBtType has no effect on
            // whether a running instance is found.
            var newRegisteredNamePrepared = AppNameRegistrationHelper.PrepareHpPairName(detectedDevice.macAddress, detectedDevice.deviceId);

            // Only names announced by ClientRegistered and not yet removed are skipped; starting
            // the app does not add the name itself.
            if (registeredClients.ContainsKey(newRegisteredNamePrepared))
            {
                this.logger.LogDebug("Application IXVEVO Pair is already running for device data: {MacAddress} {DeviceId}",
                    detectedDevice.macAddress, detectedDevice.deviceId);
                return;
            }
            this.logger.LogDebug("Collection doesn't have {NewRegisteredNamePrepared}, starting Hp Pair instance",
                newRegisteredNamePrepared);
            // Arguments go to the app in the order MAC address, device id, type code.
            this.uiAppStarter.TryStartHpPairApp(arguments);
        }
    }
}
