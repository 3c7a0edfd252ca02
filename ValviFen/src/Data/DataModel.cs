using ValviFen.Resources;
using Microsoft.Extensions.Logging;

namespace ValviFen.Data;

public delegate void ModelUpdated();

public class DataModel
{
    public event Action? ServiceDisconnected;
    public event ModelUpdated? OnUpdated;
    private ILogger<DataModel> Logger { get; set; }

    /// <summary>
    /// Replaced with an empty Device on service loss, so any image path set by the constructor is
    /// dropped then.
    /// </summary>
    public Device? Device { get; set; } = new Device();

    public DataModel(ILogger<DataModel> logger, IResourcesManager resourcesManager)
    {
        Logger = logger;
        // The image path is set once, when the model is created, from the device id on the command
        // line (the device's PID).
        Device!.PathToImage = resourcesManager.GetDeviceImageFilePath(MauiProgram.BluetoothDeviceId);
    }

    public void Updated()
    {
        OnUpdated?.Invoke();
    }

    public void ServiceDisconnectedEventHandler()
    {
        // Resets the device before listeners run, so they see the empty state.
        Device = new Device();
        ServiceDisconnected?.Invoke();
    }
}
