/*
 * The page at /SuccessfulPairing shows the device with user-guide and open-studio buttons while
 * the device is attached, and the unattached view otherwise. On initialization it subscribes to
 * DataModel, so model updates trigger a re-render and a service disconnect forces a full reload of
 * the root page. Dispose removes both handlers. Clicking open-studio launches the studio and then
 * exits the app, whether or not the launch worked.
 */
using ValviFen.Data;
using ValviFen.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using LoggerExtensions = Microsoft.Extensions.Logging.LoggerExtensions;

namespace ValviFen.Pages;

[Route("/SuccessfulPairing")]
public class SuccessfulPairing : ComponentBase, IDisposable
{
    private readonly string pairingResult = "Loading";

    [Inject] public DataModel DataModel { get; set; } = default!;
    [Inject] public IAppLifetimeManager AppLifetimeManager { get; set; } = default!;
    [Inject] public ILogger<SuccessfulPairing> Logger { get; set; } = default!;
    [Inject] public NavigationManager NavigationManager { get; set; } = default!;
    [Inject] public IValnenexStudioOpener ValnenexStudioOpener { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Without the matching removal in Dispose, the model's events would keep calling into this
        // page after it is gone.
        DataModel.OnUpdated += OnModelUpdated;
        DataModel.ServiceDisconnected += OnServiceDisconnected;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (DataModel == null || DataModel.Device == null)
        {
            builder.AddMarkupContent(0, "<p data-test=\"successfulPairing-paragraph-loading\" class=\"text-center fst-italic mt-4\">Loading...</p>");
            return;
        }

        if (!DataModel.Device.Attached)
        {
            builder.OpenComponent<DeviceUnattached>(1);
            builder.CloseComponent();
            return;
        }

        // This is always true when reached, because the false case returned above.
        if (DataModel.Device.Attached)
        {
            builder.OpenComponent<DeviceImageWithButtons>(2);
            builder.AddComponentParameter(3, "PathToImage", DataModel.Device.PathToImage);
            builder.AddComponentParameter(4, "UserGuideButton", true);
            builder.AddComponentParameter(5, "OpenValnenexStudioButton", true);
            builder.AddComponentParameter(6, "OpenValnenexStudioAction", new Action(OnOpenValnenexStudioClick));
            builder.CloseComponent();
        }
    }

    private void OnOpenValnenexStudioClick()
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            LoggerExtensions.LogDebug(Logger, "Open Valnenex Studio button clicked");
        }
        
        try
        {
            // OpenValnenexStudio logs its own failures instead of throwing, so the app still exits
            // after the pause even when the launch fails.
            ValnenexStudioOpener.OpenValnenexStudio();
            // Blocks the calling thread for 500 ms before the exit.
            Task.Delay(500).Wait();
            AppLifetimeManager.ExitApp();
        }
        catch (Exception ex)
        {
            if (Logger.IsEnabled(LogLevel.Error))
            {
                LoggerExtensions.LogError(Logger, ex, "Failed to open Valnenex Studio");
            }
            AppLifetimeManager.ExitApp();
        }
    }

    private void OnServiceDisconnected()
    {
        // Device has already been reset to an empty one by the model before this event fires.
        // forceLoad reloads the root page from scratch.
        NavigationManager.NavigateTo("/", forceLoad: true);
    }

    private void OnModelUpdated()
    {
        // OnUpdated is raised from the message client's handlers, and StateHasChanged must run on
        // the renderer's context, which InvokeAsync provides.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        DataModel.OnUpdated -= OnModelUpdated;
        DataModel.ServiceDisconnected -= OnServiceDisconnected;
    }
}
