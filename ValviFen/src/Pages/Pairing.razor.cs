using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.HotReload;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using static Microsoft.AspNetCore.Components.Web.RenderMode;
namespace ValviFen.Pages
{
    [Route("/Pairing")]
    [Route("/Pairing/{firstTry}")]
    public class Pairing : ComponentBase, IDisposable
    {
        /// <summary>
        /// Any value other than false, including the default, is treated as a first attempt.
        /// </summary>
        [Parameter]
        public string? FirstTry { get; set; } = "true";

        [Inject]
        public ValviFen.Data.DataModel? DataModel { get; set; }

        [Inject]
        public NavigationManager? NavigationManager { get; set; }

        [Inject]
        private LensControlService.BluetoothPairing.IBluetoothPair? BluetoothPair { get; set; }

        [Inject]
        private Microsoft.Extensions.Logging.ILogger<Pairing>? Logger { get; set; }

        [Inject]
        private LensControlService.Utilities.IApplicationTimer? ApplicationTimer { get; set; }

        [Inject]
        private IDeviceWatcherService? DeviceWatcherService { get; set; }

        // In progress from the first render: pairing starts as the page initializes, and PairingComponent
        // draws the loading overlay for InProgress only.
        private LensControlService.Utilities.PairingResultStatus pairingResult = LensControlService.Utilities.PairingResultStatus.InProgress;

        protected override async Task OnInitializedAsync()
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Pairing initialized");
            }
            // Timer and watcher are paused for the pairing call so neither closes the app
            // mid-pair.
            ApplicationTimer?.Stop();
            DeviceWatcherService?.StopWatcher();

            DataModel!.OnUpdated += OnModelUpdated;
            DataModel.ServiceDisconnected += OnServiceDisconnected;

            try
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug($"About to pair device {DataModel.Device.MacAddress}");
                }

                Windows.Devices.Enumeration.DevicePairingResultStatus resultStatus = await BluetoothPair.PairAsync(DataModel.Device.MacAddress, DataModel.Device.PairingType);

                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug($"Bluetooth Pairing Result {resultStatus}");
                }
                // Maps the platform status into the app's own result enum that drives the branches
                // below.
                pairingResult = LensControlService.BluetoothPairing.PairingStatusesMapper.ConvertOriginalToCustom(resultStatus);
            }
            catch (Exception ex)
            {
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError($"Error trying to pair device {DataModel.Device.MacAddress}, current result: {pairingResult}, ex: {ex}");
                }
                // Any exception is reported as ConnectError, which takes the failure route below.
                pairingResult = LensControlService.Utilities.PairingResultStatus.ConnectError;
            }
            // Restarts the app timeout and the paused watcher once pairing finishes, successful or not.
            ApplicationTimer?.Reset();
            DeviceWatcherService?.StartWatcher(DataModel.Device.MacAddress, DataModel.Device.PairingType);

            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug($"Paired device {DataModel.Device.MacAddress} with result: {pairingResult}");
            }

            // Disconnecting and AlreadyPaired (the device is paired already) count as success
            // alongside Paired.
            if (pairingResult == LensControlService.Utilities.PairingResultStatus.Disconnecting ||
                pairingResult == LensControlService.Utilities.PairingResultStatus.Paired ||
                pairingResult == LensControlService.Utilities.PairingResultStatus.AlreadyPaired)
            {
                DataModel.Device.Attached = true;
                // PairingComponent draws the success overlay for Successful, not for Paired.
                pairingResult = LensControlService.Utilities.PairingResultStatus.Successful;
                OnModelUpdated();
                // Short pause so the attached state renders before the forced navigation reloads
                // the page.
                await Task.Delay(300);
                NavigationManager.NavigateTo("/SuccessfulPairing", true);
            }

            // Every other result fails: the mapper's NotPaired, ConnectionSlow and Failed as well as
            // ConnectError and ConnectionFailed.
            else
            {
                DataModel.Device.Attached = false;
                // A FirstTry of false routes with /false, anything else with /true, so the failure
                // page can tell a retry from a first try.
                string firstTry = string.Equals(FirstTry, "false", StringComparison.OrdinalIgnoreCase) ? "/false" : "/true";
                string route = "/FailedPairing" + firstTry;
                NavigationManager.NavigateTo(route, true);
            }
        }

        private void OnServiceDisconnected()
        {
            NavigationManager.NavigateTo("/", true);
        }

        private void OnModelUpdated()
        {
            _ = InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }


        public void Dispose()
        {
            DataModel.OnUpdated -= OnModelUpdated;
            DataModel.ServiceDisconnected -= OnServiceDisconnected;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PairingComponent>(0);
            // Passed as nullable to match the child component's parameter type.
            builder.AddComponentParameter(1, "PairingResult", (LensControlService.Utilities.PairingResultStatus?)pairingResult);
            builder.AddComponentParameter(2, "PathToDeviceImage", DataModel.Device.PathToImage);
            builder.CloseComponent();
        }
    }
}
