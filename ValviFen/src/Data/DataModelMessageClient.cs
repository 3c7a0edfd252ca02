/*
 * Connects the app to the Lens Control Service and registers it under a name built from the
 * current device. It exits the app when no ClientRegistered message arrives within a configured
 * wait, and also as soon as the connection is lost. InitializeCommunicationToLCS attaches the
 * Connected, Disconnected and ClientRegistered handlers and then calls Start.
 * HandleClientRegistered sets the appRegistered flag, which CloseAppIfUnregistered reads once the
 * wait ends. The shared DataModel is notified through Updated on both connect and disconnect.
 */
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ValviFen.Resources;
using ValviFen.Shared;

namespace ValviFen.Data;
public class DataModelMessageClient(DataModel model, IMessageClient<JsonMessage> messageClient, ILogger<DataModelMessageClient> logger, IResourcesManager resourcesManager, IAppLifetimeManager appLifetimeManager, IConfiguration config)
{
    private readonly DataModel model = model;
    private readonly IMessageClient<JsonMessage> messageClient = messageClient;
    public ILogger<DataModelMessageClient> Logger { get; } = logger;
    public IResourcesManager ResourcesManager { get; } = resourcesManager;
    public IAppLifetimeManager AppLifetimeManager { get; } = appLifetimeManager;
    /// <summary>
    /// Set only by HandleClientRegistered and never reset, so one registration reply is enough for
    /// the rest of the run.
    /// </summary>
    private bool appRegistered = false;
    /// <summary>
    /// GetValue returns 0 when the key is absent, which makes the registration check run straight
    /// after sending.
    /// </summary>
    readonly double timeForAppToRegisterInSeconds = config.GetValue<double>("TimeForAppToRegisterInSeconds");

    private const string HpPairRegistrationAppPrefix = "ValviFen";

    /// <summary>
    /// Example: MAC AA and ID 7 give "ValviFen_AA_7"; null parts become empty text.
    /// </summary>
    private static string PrepareHpPairName(string? macAddress, string? deviceId)
         => HpPairRegistrationAppPrefix + "_" + macAddress + "_" + deviceId;

    public void InitializeCommunicationToLCS()
    {
        // With reconnection off, a dropped connection goes to the Disconnected handler below, and
        // that handler exits the app.
        messageClient.ReconnectAutomatically = false;

        messageClient.Connected += async () =>
        {
            model.Updated();
            //Register client
            var registerClient = new RegisterClient()
            {
                Name = PrepareHpPairName(model.Device?.MacAddress, model.Device!.DeviceId),
            };
            _ = registerClient.SubscribeTo<ClientRegistered>();

            messageClient.Send(registerClient, registerClient: false);
            // If the setting is 5, a ClientRegistered reply must arrive within 5 seconds of
            // sending, or the check below closes the app.
            await Task.Delay(TimeSpan.FromSeconds(timeForAppToRegisterInSeconds));

            CloseAppIfUnregistered();
        };

        messageClient.Disconnected += () =>
        {
            // The order matters: listeners are notified first, then Device is replaced by an empty
            // one and ServiceDisconnected is raised, and only then does the app exit.
            Logger.LogError("Connection to LCS lost, closing app");
            model.Updated();
            model.ServiceDisconnectedEventHandler();
            AppLifetimeManager.ExitApp();
        };

        // The handler is registered before Start is called.
        messageClient.RegisterMessageHandler<ClientRegistered>(HandleClientRegistered);
        messageClient.Start();
    }

    private void HandleClientRegistered(ClientRegistered appRegistered)
    {
        this.appRegistered = true;
        Logger.LogInformation("App Registered Successfully");
    }

    private void CloseAppIfUnregistered()
    {
        if (appRegistered) return;

        Logger.LogError("Application cannot register, closing app");
        AppLifetimeManager.ExitApp();
    }
}
