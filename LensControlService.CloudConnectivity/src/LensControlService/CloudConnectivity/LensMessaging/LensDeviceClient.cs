/*
 * Wraps one IDeviceClient to send JSON events, receive and complete cloud-to-device messages,
 * update reported twin properties, and upload zipped logs through blob storage. The client is
 * either supplied through Initialize or built by InitializeAsync, which first disposes any current
 * one through ResetAsync. Twin updates and event sends throw IOException when no client is set.
 * Receive, complete, upload and handler registration use the null-forgiving operator, so they
 * assume one of the initialize methods ran first.
 */
namespace LensControlService.CloudConnectivity.LensMessaging;

using System.Text;
using System.Text.Json;
using Azure.Storage.Blobs.Models;
using BlobStorageClient;
using DeviceClient;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Utilities;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Message = Microsoft.Azure.Devices.Client.Message;

public class LensDeviceClient(
    ILogger<LensDeviceClient> logger,
    IBlobClientFactory factory)
    : ILensDeviceClient, IAsyncDisposable
{
    private IDeviceClient? deviceClient;

    public void Initialize(IDeviceClient deviceClient)
    {
        this.deviceClient = deviceClient;
    }

    public async Task InitializeAsync(string assignedHub, IAuthenticationMethod authenticationMethod)
    {
        logger.LogInformation("Initializing iot hub client to {Assignedhub}", assignedHub);
        // Resetting first means an existing client is disposed before the field is replaced,
        // instead of simply being overwritten.
        await this.ResetAsync();
        this.deviceClient = new AzureDeviceClient(assignedHub, authenticationMethod);
    }

    public async Task ResetAsync()
    {
        if (this.deviceClient is null)
        {
            return;
        }

        // The field is cleared before awaiting disposal, so calls made while disposal runs find no
        // client instead of the one being torn down.
        var disposeTask = this.deviceClient.DisposeAsync();
        this.deviceClient = null;
        await disposeTask;
    }

    public async Task UpdateDeviceTwinAsync(TwinCollection twinCollection)
    {
        if (this.deviceClient is null)
        {
            throw new IOException("Device client is not initialized");
        }

        await this.deviceClient.UpdateDeviceTwinReportedPropertiesAsync(twinCollection);
    }

    public async Task SendMessageAsync(object message, CancellationToken cancellationToken)
    {
        if (this.deviceClient is null)
        {
            throw new IOException("Device client is not initialized");
        }

        // The bytes sent are built with DefaultJsonOptions.Serialize and encoded as UTF-8, which
        // is what the content type and encoding set below declare.
        var jsonMessage = JsonSerializer.Serialize(message, DefaultJsonOptions.Serialize);
        var messageBytes = Encoding.UTF8.GetBytes(jsonMessage);
        using var deviceClientMessage = new Message(messageBytes);
        // The trace copy uses separate log options, so the logged text can differ from the bytes
        // actually sent.
        logger.LogTrace("{Message}", JsonSerializer.Serialize(message, DefaultJsonOptions.SerializeForLogs));
        deviceClientMessage.ContentType = "application/json";
        deviceClientMessage.ContentEncoding = "utf-8";

        await this.deviceClient.SendEventAsync(deviceClientMessage, cancellationToken);
    }

    public async Task<Message> ReceiveMessageAsync(CancellationToken cancellationToken)
    {
        return await this.deviceClient!.ReceiveCloudToDeviceMessageAsync(cancellationToken);
    }

    public async Task CompleteAsync(Message message, CancellationToken cancellationToken)
    {
        await this.deviceClient!.CompleteAsync(message, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (this.deviceClient is null)
        {
            return;
        }

        await this.deviceClient.DisposeAsync();
        this.deviceClient = null;
    }

    /// <summary>
    /// Gets a SAS URI for the blob name from the hub, uploads the stream to that blob, then reports
    /// the outcome to the hub under the SAS correlation id. Only RequestFailedException is turned
    /// into a failure notification; any other exception propagates without one.
    /// </summary>
    public async Task<UploadDiagnosticsData> UploadLogFilesToBlobStorage(Stream zippedLogs, string zipFileName,
        CancellationToken cancellation)
    {
        var uploadRequest = new FileUploadSasUriRequest { BlobName = zipFileName };
        var sasUri = await this.deviceClient!.GetFileUploadSasUriAsync(uploadRequest, cancellation);
        var blobUri = sasUri.GetBlobUri();
        try
        {
            logger.LogDebug("Uploading file {Zipfilename} to Azure Storage", zipFileName);
            var blob = factory.CreateBlobClient(blobUri);
            // Rewinds the stream so the whole zip is uploaded even when the caller has just
            // finished writing it.
            zippedLogs.Position = 0;

            // The service will fail any chunk >4MB with an internal server error. Dial down the chunk size to stay within the comfort zone of the service.
            var transferOptions = new Azure.Storage.StorageTransferOptions
            {
                MaximumConcurrency = 2,
                InitialTransferSize = 1 * 1024 * 1024, // 1 MB
                MaximumTransferSize = 1 * 1024 * 1024  // 1 MB
            };

            // With 1 MB initial and maximum transfer sizes and concurrency 2, a 3 MB zip goes up
            // as three 1 MB blocks with at most two in flight.
            var uploadOptions = new BlobUploadOptions { TransferOptions = transferOptions };
            await blob.UploadAsync(zippedLogs, uploadOptions, cancellation);
        }
        catch (Azure.RequestFailedException e)
        {
            var status = e.Status;
            var message = e.Message;
            logger.LogError(e, "Failed to upload file to Azure Storage");
            var notification = new FileUploadCompletionNotification
            {
                CorrelationId = sasUri.CorrelationId, IsSuccess = false, StatusCode = status, StatusDescription = message
            };

            // The storage status and message are sent to the hub and the same pair is returned to
            // the caller.
            await this.deviceClient.CompleteFileUploadAsync(notification, cancellation);
            logger.LogDebug("Notified IoT Hub that the file upload failed");
            return new UploadDiagnosticsData { StatusCode = status, Data = message };
        }

        logger.LogDebug("Successfully uploaded the file to Azure Storage");
        var successNotification = new FileUploadCompletionNotification
        {
            CorrelationId = sasUri.CorrelationId, IsSuccess = true, StatusCode = 200, StatusDescription = "Success"
        };
        await this.deviceClient.CompleteFileUploadAsync(successNotification, cancellation);
        logger.LogDebug("Notified IoT Hub that the file upload succeeded");
        return new UploadDiagnosticsData { StatusCode = 200 };
    }

    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler)
    {
        // The handler is attached to the current client only; a client later created by
        // InitializeAsync does not carry it over.
        this.deviceClient!.SetConnectionStatusChangesHandler(handler);
    }
}
