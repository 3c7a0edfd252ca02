/*
 * Persists the device list through the object database as one file in the service's data folder,
 * whose path is read from ConstantsOptions once at construction. Both save methods write the whole
 * list, so saving after one device's change still rewrites every entry; loading returns whatever
 * the database reads, possibly null.
 */
using System.Collections.Immutable;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices;

/// <summary>
/// Keeps the device list as the object file "Devices" in the service's data folder.
/// </summary>
internal sealed class DevicesDatabase : IDevicesDatabase
{
    private const string FileName = "Devices";
    private readonly IObjectDatabase database;
    private readonly string serviceProgramDataPath;
    private readonly ILogger<DevicesDatabase> logger;

    public DevicesDatabase(IObjectDatabase database, IOptions<ConstantsOptions> constantsOptions, ILogger<DevicesDatabase> logger)
    {
        this.database = database;
        this.serviceProgramDataPath = constantsOptions.Value.ServiceProgramDataPath;
        this.logger = logger;
    }

    public async Task<IList<DeviceData>?> LoadHistoricalDevicesAsync(CancellationToken cancellationToken)
    {
        return await database.ReadAsync<List<DeviceData>>(FileName, cancellationToken, serviceProgramDataPath);
    }

    public async Task SaveDevicesToDatabaseAsync(IImmutableList<DeviceData> devices, CancellationToken cancellationToken)
    {
        // ToList copies the immutable list into a List<DeviceData>, the same type
        // LoadHistoricalDevicesAsync reads back.
        await database.SaveAsync(devices.ToList(), FileName, cancellationToken, serviceProgramDataPath);
    }

    public async Task SaveDeviceToDatabaseAsync(IImmutableList<DeviceData> devices, string deviceId, CancellationToken cancellationToken)
    {
        // deviceId only tags the log entry; what is saved does not depend on it.
        logger.LogDebug("[{DeviceId}] Saving the device list", deviceId);
        await SaveDevicesToDatabaseAsync(devices, cancellationToken);
    }
}
