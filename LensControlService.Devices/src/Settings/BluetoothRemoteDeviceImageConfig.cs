/*
 * Builds a setting whose Value and ValueString both hold the URL of a "Bluetooth Remote" product
 * image taken from the GraphQL catalog query. The device is never read. A null catalog, product or
 * image collection yields null.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class BluetoothRemoteDeviceImageConfig(string settingName, IGraphQlQuery graphQlQuery) : SettingConfigBase(settingName)
{
    private readonly IGraphQlQuery graphQlQuery = graphQlQuery;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var catalogData = await this.graphQlQuery.GetDeviceCatalogDataAsync("Bluetooth Remote", CancellationToken.None);

        if (catalogData?.HardwareProduct?.ProductImages == null)
        {
            return null;
        }

        // Only the first edge is used. An empty edge list returns null, and an edge without a Node
        // gives a setting with a null value.
        var remoteProductImage = catalogData.HardwareProduct.ProductImages.Edges.FirstOrDefault();

        if (remoteProductImage == null)
        {
            // no image is available for Bluetooth remote.
            return null;
        }

        return new Setting()
        {
            Name = this.SettingName,
            Value = remoteProductImage.Node?.Url,
            ValueString = remoteProductImage.Node?.Url
        };
    }
}
