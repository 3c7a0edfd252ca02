/*
 * Builds the hardware product data the app shows from a product-catalog response, including a
 * support state for the device. ProcessProductCatalogResponse copies the URLs, name, images and
 * model from the response. It then hands the model and the running desktop version to
 * ProcessSupportData, which picks the client entry for the current OS and derives the state from
 * the launch date, the end-of-life date and the version.
 */
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;
using System;
using System.Linq;

namespace LensControlService.Devices
{
    public static class HardwareProductDataProcessor
    {
        public static SupportData ProcessSupportData(HardwareModel hardwareModel, string desktopProductVersion)
        {
            // Any OS other than Windows is treated as the Mac client.
            var osPids = OperatingSystem.IsWindows()
                   ? new string[] { "lens-desktop-windows" }
                   : new string[] { "lens-desktop-mac" };

            // Picks the first entry with a non-blank Version whose ProductId matches this OS; null
            // when there is no such entry or SupportedByClients is null.
            var supportedClient = hardwareModel.SupportedByClients?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Version) && osPids.Contains(x.ProductId));

            DeviceSupportState deviceSupportState;
            // Branch order matters here. A model with no dates and no client counts as Supported,
            // but a model with no launch date and a matching client falls through to ComingSoon
            // below.
            if (!hardwareModel.LaunchDate.HasValue && !hardwareModel.EndOfLifeDate.HasValue && supportedClient == null)
            {
                deviceSupportState = DeviceSupportState.Supported;
            }
            else if (hardwareModel.EndOfLifeDate.HasValue && hardwareModel.EndOfLifeDate.Value <= DateTime.UtcNow)
            {
                deviceSupportState = DeviceSupportState.EndOfLife;
            }
            else if (!hardwareModel.LaunchDate.HasValue || hardwareModel.LaunchDate.Value.Date > DateTime.UtcNow.Date || supportedClient == null)
            {
                // The launch date is compared by calendar day, so a launch dated today already
                // counts as launched; the end-of-life check above uses the exact UTC time.
                deviceSupportState = DeviceSupportState.ComingSoon;
            }
            else
            {
                // Example: launched yesterday with a client Version of "2.0". If Compare of the
                // desktop version against "2.0" returns -1, the device is Obsolete; any other
                // result makes it Supported.
                if (VersionsHelper.Compare(desktopProductVersion, supportedClient.Version) == -1)
                {
                    deviceSupportState = DeviceSupportState.Obsolete;
                }
                else
                {
                    deviceSupportState = DeviceSupportState.Supported;
                }
            }

            // Version is empty when no matching client was found.
            return new SupportData
            {
                Version = supportedClient?.Version ?? string.Empty,
                State = deviceSupportState
            };
        }

        public static HardwareProductData ProcessProductCatalogResponse(ProductCatalogResponse hardwareModel, string desktopProductVersion)
        {
            if (hardwareModel == null)
            {
                return null;
            }

            return new HardwareProductData
            {
                QuickStartUrl = hardwareModel.HardwareProduct.Metadata?.QuickStartUrl ?? string.Empty,
                UserGuideUrl = hardwareModel.HardwareProduct.Metadata?.UserGuideUrl ?? string.Empty,
                ProductName = hardwareModel.HardwareProduct.Name,
                ProductImages = hardwareModel.HardwareProduct.ProductImages,
                HardwareModel = hardwareModel.HardwareProduct.HardwareModel,
                SupportData = HardwareProductDataProcessor.ProcessSupportData(
                    hardwareModel.HardwareProduct.HardwareModel,
                    desktopProductVersion)
            };
        }
    }

    public class ProductCatalogData
    {
        public ProductCatalogResponse Data { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
