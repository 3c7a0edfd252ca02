/*
 * Renders a device image with an optional status overlay and a row of up to four optional buttons,
 * all driven by parameters from the parent. Status chooses the overlay: Loading and Successful
 * each add their own icon and blur the device image, while any other value shows the image plain.
 * Each button appears only when its bool parameter is true, always in the same order. Connect and
 * the user guide are plain links, while the no-thanks and studio buttons run actions supplied by
 * the parent.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using ValviFen.Data;
using ValviFen.Localization;

namespace ValviFen.Shared
{
    public class DeviceImageWithButtons : ComponentBase
    {
        [Parameter] public bool ConnectButton { get; set; }
        [Parameter] public bool NoThanksButton { get; set; }
        [Parameter] public Action NoThanksAction { get; set; }
        [Parameter] public bool UserGuideButton { get; set; }
        [Parameter] public bool OpenValnenexStudioButton { get; set; }
        [Parameter] public Action OpenValnenexStudioAction { get; set; }
        [Parameter] public PairingStatus Status { get; set; }
        [Inject] private IStringLocalizer<StringsResources> Localizer { get; set; }
        /// <summary>
        /// Used as the device image source as given; the empty default gives an empty src.
        /// </summary>
        [Parameter] public string PathToImage { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "first-time-connect");
            builder.OpenElement(2, "div");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "frame-1633 images-parent");
            // The two overlays use different sequence numbers, 5 and 6, so the diff treats them as
            // distinct nodes when Status switches between them.
            if (Status == PairingStatus.Loading)
            {
                builder.AddMarkupContent(5, "<img class=\"image1 loading\" data-test=\"deviceImageWithButtons-img-loading\" src=\"./images/loading.png\">");
            }
            else if (Status == PairingStatus.Successful)
            {
                builder.AddMarkupContent(6, "<img class=\"image1\" data-test=\"deviceImageWithButtons-img-successful\" src=\"./images/successful.png\">");
            }
            builder.OpenElement(7, "img");
            // Matches the overlay choice: the device image is blurred exactly when an overlay icon
            // is drawn.
            builder.AddAttribute(8, "class", "image2 " + ((Status == PairingStatus.Loading || Status == PairingStatus.Successful) ? "blurred" : ""));
            builder.AddAttribute(9, "data-test", "deviceImageWithButtons-img-deviceImage");
            builder.AddAttribute(10, "src", PathToImage);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "frame-1653");

            // Button order is fixed here, not by the parameters: no thanks, connect, user guide,
            // then the studio button.
            if (NoThanksButton)
            {
                builder.OpenElement(13, "a");
                builder.AddAttribute(14, "class", "no-thanks");
                builder.AddAttribute(15, "data-test", "deviceImageWithButtons-button-nothanks");
                builder.AddAttribute(16, "href", "javascript:void(0);");
                // A null NoThanksAction makes the click do nothing; passing this as the receiver
                // re-renders this component after the action runs, not the component that supplied
                // the action.
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.NoThanksAction?.Invoke()));
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "no-thanks-button");
                builder.AddContent(20, this.Localizer["NoThanks"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (ConnectButton)
            {
                builder.OpenElement(21, "a");
                builder.AddAttribute(22, "class", "connect");
                builder.AddAttribute(23, "data-test", "deviceImageWithButtons-button-connect");
                // A plain link, so going to the pairing route is left to the router with no
                // handler here.
                builder.AddAttribute(24, "href", "/Pairing");
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "connect-button");
                builder.AddContent(27, this.Localizer["Connect"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (UserGuideButton)
            {
                builder.OpenElement(28, "a");
                builder.AddAttribute(29, "class", "user-guide");
                builder.AddAttribute(30, "data-test", "deviceImageWithButtons-button-userguide");
                builder.AddAttribute(31, "href", "https://www.support.example/us/en/support/products");
                // target _blank opens the support page in a new browser tab or window, leaving the
                // app's view in place.
                builder.AddAttribute(32, "target", "_blank");
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "user-guide-button");
                builder.AddContent(35, this.Localizer["UserGuide"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (OpenValnenexStudioButton)
            {
                builder.OpenElement(36, "a");
                builder.AddAttribute(37, "class", "open-valnenex-studio");
                builder.AddAttribute(38, "data-test", "deviceImageWithButtons-button-polystudio");
                builder.AddAttribute(39, "href", "javascript:void(0);");
                // A null OpenValnenexStudioAction makes the click a no-op, as with NoThanksAction.
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.OpenValnenexStudioAction?.Invoke()));
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "open-valnenex-studio-button");
                builder.AddContent(43, this.Localizer["OpenValnenexStudio"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the button row and the outer container opened at the start.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
