/*
 * The root page renders from the shared DataModel. It shows a loading message until the model and
 * its device exist. When a MAC address is known or the device is attached, it shows the device
 * image with Connect and No Thanks buttons; otherwise it shows the unattached view. The checks run
 * in order, so a known MAC address wins over the Attached flag.
 */
using ValviFen.Data;
using ValviFen.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Pages;

[Route("/")]
public class Index : IndexBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (DataModel == null || DataModel.Device == null)
        {
            builder.AddMarkupContent(0, "<p data-test=\"index-paragraph-loading\" class=\"text-center fst-italic mt-4\" b-tk1u9f2g4f>Loading...</p>");
            return;
        }

        // Example: a non-empty MAC address with Attached false still shows the buttons.
        if (DataModel.Device?.MacAddress?.Length > 0)
        {
            builder.OpenComponent<DeviceImageWithButtons>(1);
            builder.AddComponentParameter(2, "PathToImage", DataModel.Device.PathToImage);
            builder.AddComponentParameter(3, "ConnectButton", true);
            builder.AddComponentParameter(4, "NoThanksButton", true);
            builder.AddComponentParameter(5, "NoThanksAction", new Action(CloseApplication));
            builder.CloseComponent();
            return;
        }

        // Reached only when the MAC address is empty or null.
        if (DataModel.Device?.Attached == false)
        {
            builder.OpenComponent<DeviceUnattached>(6);
            builder.CloseComponent();
            return;
        }

        // Device is non-null here and Attached is a plain bool, so this branch covers every
        // remaining case.
        if (DataModel.Device?.Attached ?? false)
        {
            builder.OpenComponent<DeviceImageWithButtons>(7);
            builder.AddComponentParameter(8, "PathToImage", DataModel.Device.PathToImage);
            builder.AddComponentParameter(9, "ConnectButton", true);
            builder.AddComponentParameter(10, "NoThanksButton", true);
            builder.AddComponentParameter(11, "NoThanksAction", new Action(CloseApplication));
            builder.CloseComponent();
        }
    }
}
