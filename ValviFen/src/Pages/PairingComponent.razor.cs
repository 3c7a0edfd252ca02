/*
 * Shows pairing progress for a device image: a loading state while the result is null or in
 * progress, and the successful state once it succeeds. Any other result renders nothing.
 */
using ValviFen.Data;
using ValviFen.Shared;
using LensControlService.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Pages;
public class PairingComponent : ComponentBase
{
    /// <summary>
    /// Defaults to InProgress, so a parent that omits the parameter gets the loading view.
    /// </summary>
    [Parameter] public PairingResultStatus? PairingResult { get; set; } = PairingResultStatus.InProgress;
    [Parameter] public string PathToDeviceImage { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (PairingResult == null || PairingResult == PairingResultStatus.InProgress)
        {
            builder.OpenComponent<DeviceImageWithButtons>(0);
            builder.AddComponentParameter(1, "PathToImage", PathToDeviceImage);
            builder.AddComponentParameter(2, "Status", PairingStatus.Loading);
            builder.CloseComponent();
            return;
        }

        // Any status other than null, InProgress or Successful falls through and renders no
        // markup.
        if (PairingResult == PairingResultStatus.Successful)
        {
            builder.OpenComponent<DeviceImageWithButtons>(3);
            builder.AddComponentParameter(4, "PathToImage", PathToDeviceImage);
            builder.AddComponentParameter(5, "Status", PairingStatus.Successful);
            builder.CloseComponent();
        }
    }
}
