/*
 * Shows a fixed three-line message asking the user to reconnect the device or to check that the
 * background service is running. It takes no parameters or services, so its output never changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Shared
{
    public class DeviceUnattached : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<p data-test=\"deviceUnattached-paragraph-information\" class=\"text-center fst-italic mt-4\">No device is attached, Please reconnect your device...</p>");
            builder.AddMarkupContent(1, "<p class=\"text-center fst-italic mt-4\">OR</p>");
            builder.AddMarkupContent(2, "<p data-test=\"deviceUnattached-paragraph-hint\" class=\"text-center fst-italic mt-4\">Please check if Lens Control Service is running...</p>");
        }
    }
}
