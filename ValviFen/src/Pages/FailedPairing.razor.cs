/*
 * Shows the failed-pairing view and, when the route value is "true", counts down and then reloads
 * the pairing page on its own. OnInitializedAsync subscribes to the shared data model and starts
 * HandleTryAgainCounterAsync. That method lowers TryAgainCounter once a second and re-renders, so
 * the Try again button shows the count. Dispose unsubscribes and cancels the token the countdown
 * waits on, which ends the countdown without navigating. While the model's device is missing a
 * loading line is rendered, while it is detached the failure view is rendered, and once it is
 * attached nothing is.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ValviFen.Data;
using Microsoft.Extensions.DependencyInjection;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Localization;
using ValviFen.Localization;

namespace ValviFen.Pages
{
    /// <summary>
    /// The second route binds its segment to FirstTry; through the first route FirstTry stays null,
    /// so no automatic retry starts.
    /// </summary>
    [Route("/FailedPairing")]
    [Route("/FailedPairing/{firstTry}")]
    public class FailedPairing : ComponentBase, IDisposable
    {
        private const string BluetoothSettingsLink = "bthprops.cpl";
        /// <summary>
        /// Shared between the countdown and Dispose: cancelling it is the only way the countdown
        /// ends before it navigates.
        /// </summary>
        private readonly CancellationTokenSource countdownCancellation = new CancellationTokenSource();
        [Inject] public IServiceProvider ServiceProvider { get; set; }        
        [Inject] public DataModel DataModel { get; set; }
        [Inject] public NavigationManager NavigationManager { get; set; }
        [Inject] private IStringLocalizer<StringsResources> Localizer { get; set; }
        [Inject] public ILogger<FailedPairing> Logger { get; set; }
        /// <summary>
        /// Seconds left in the automatic retry; the button shows it in parentheses only while it is
        /// above zero, so 0 and the final -1 show no number.
        /// </summary>
        public int TryAgainCounter { get; set; }
        [Parameter] public string FirstTry { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // Subscribed before the countdown starts, so model updates and a service disconnect
            // are handled while it runs; Dispose removes both handlers so the model holds no
            // delegates to this page.
            this.DataModel.OnUpdated += OnModelUpdated;
            this.DataModel.ServiceDisconnected += OnServiceDisconnected;

            // An ordinal string comparison against the route segment: only the exact lowercase
            // "true" starts the countdown, while "True" or "false" leave the page waiting for the
            // user.
            if (FirstTry == "true")
            {
                if (this.Logger.IsEnabled(LogLevel.Debug))
                {
                    this.Logger.LogDebug($"Pairing failed, will try again automatically.");
                }
                // Awaited here, so initialization does not finish until the countdown navigates or
                // is cancelled; Blazor still renders the page when the first delay yields, showing
                // the starting count.
                await HandleTryAgainCounterAsync(3);            
            }
        }

        /// <summary>
        /// Opens the Bluetooth settings target through the shell when the user clicks its button;
        /// an IProcess is resolved from the service provider at each click rather than injected.
        /// </summary>
        private void OpenBluetoothSettings()
        {
            string bluetoothSettingsLink = BluetoothSettingsLink;
            IProcess process = ServiceProvider.GetRequiredService<IProcess>();

            if (this.Logger.IsEnabled(LogLevel.Debug))
            {
                this.Logger.LogDebug($"Bluetooth settings button clicked, bluetoothSettingsLink: {bluetoothSettingsLink}");
            }

            process.StartInfo.FileName = bluetoothSettingsLink;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Shell execution lets the operating system open the target by its file association
            // instead of running it as a program; output and error redirection stay off because
            // they cannot be combined with shell execution.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.WorkingDirectory = null;
            process.EnableRaisingEvents = true;

            process.Start();                        
        }

        /// <summary>
        /// Counts down recursively, one call per second: with 3 it sets the counter to 3, 2, 1 and
        /// 0, waiting a second and re-rendering after each, then the call with -1 navigates, so
        /// about four seconds pass before the pairing page loads.
        /// </summary>
        private async Task HandleTryAgainCounterAsync(int leftSeconds)
        {
            this.TryAgainCounter = leftSeconds;
            if (this.TryAgainCounter >= 0)
            {
                // The delay is cancelled when the page is disposed, so no navigation to Pairing
                // happens after leaving this page.
                try
                {
                    await Task.Delay(1000, this.countdownCancellation.Token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                // StateHasChanged must run on the renderer's dispatcher; InvokeAsync makes that
                // hold whatever context the delay resumed on.
                await InvokeAsync(StateHasChanged);
                await HandleTryAgainCounterAsync(leftSeconds - 1);
            }
            else
            {
                // forceLoad true makes a full browser reload of the pairing route rather than a
                // client-side route change.
                this.NavigationManager.NavigateTo("/Pairing/false", true);
            }
        }

        private void OnServiceDisconnected()
        {
            // A disconnected service forces a full reload of the root path.
            this.NavigationManager.NavigateTo("/", true);
        }

        private void OnModelUpdated()
        {
            // The re-render is dispatched through InvokeAsync so it runs on the renderer's context
            // whichever thread raised the event; the task is discarded, so the handler does not
            // wait for the render.
            _ = InvokeAsync(() => { StateHasChanged(); });
        }

        public void Dispose()
        {
            this.DataModel.OnUpdated -= OnModelUpdated;
            this.DataModel.ServiceDisconnected -= OnServiceDisconnected;
            this.countdownCancellation.Cancel();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Three states: no model or device yet shows a loading line, a detached device shows
            // the failure view, and an attached device renders nothing.
            if (DataModel == null || DataModel.Device == null)
            {
                builder.AddMarkupContent(0, "<p data-test=\"failedPairing-paragraph-loading\" class=\"text-center fst-italic mt-4\">Loading...</p>");
            }
            else if (!DataModel.Device.Attached)
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "failed-pairing-container");

                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "first-time-connect");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "frame-1633 images-parent");
                builder.AddMarkupContent(7, "<img class=\"image2\" data-test=\"failedPairing-img-pairingFailed\" src=\"./images/pairingfailed.png\">");
                builder.OpenElement(8, "p");
                builder.AddAttribute(9, "data-test", "failedPairing-paragraph-unsuccessful");
                builder.AddAttribute(10, "class", "pairing-unsuccessful");
                builder.AddContent(11, Localizer["PairingUnsuccessful"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "frame-1653");
                builder.OpenElement(14, "div");

                builder.OpenElement(15, "a");
                builder.AddAttribute(16, "class", "connect");
                builder.AddAttribute(17, "href", "/Pairing/false");
                builder.AddAttribute(18, "data-test", "failedPairing-anchor-tryAgain");
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "try-again-button");
                builder.AddContent(21, Localizer["TryAgain"].Value);
                builder.AddContent(22, " ");
                // Example: a counter of 2 renders "Try again (2)"; at 0 only the text and its
                // trailing space remain.
                builder.AddContent(23, this.TryAgainCounter > 0 ? $"({this.TryAgainCounter})" : "");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(24, "a");
                builder.AddAttribute(25, "class", "explore bth-settings");
                builder.AddAttribute(26, "data-test", "failedPairing-anchor-bluetoothSettings");
                builder.AddAttribute(27, "href", "javascript:void(0);");
                // Passing this as the receiver makes Blazor re-render this page after the click
                // handler runs.
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBluetoothSettings()));
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "bluetooth-settings-button");
                builder.AddContent(31, Localizer["BluetoothSettings"].Value);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
