/*
 * Reads a legacy device ID from a JSON storage file through the object database, once, in the
 * constructor. The loaded record is kept in an immutable list that holds at most one entry, and
 * LegacyDeviceId returns that entry's IotDeviceId or an empty string when the list is empty.
 */
using System;
using System.Collections.Immutable;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities;

public class MacLegacyRepository : IMacLegacyRepository
{
    private const string LegacyStorageFileName = "browserStorage.json";

    private readonly ILogger<MacLegacyRepository> logger;
    private readonly IObjectDatabase database;
    private readonly string macOSLibraryApplicationSupportLegacyPath;

    private ImmutableList<MacLegacyDatabase.MacLegacyData> legacyProperties = ImmutableList<MacLegacyDatabase.MacLegacyData>.Empty;

    public MacLegacyRepository(ILogger<MacLegacyRepository> logger, IOptions<ConstantsOptions> constantsOptions,
        IObjectDatabase database)
    {
        this.logger = logger;
        this.database = database;
        this.macOSLibraryApplicationSupportLegacyPath = constantsOptions.Value.MacOSLibraryApplicationSupportLegacyPath;
        LoadLegacyDatabase();
    }

    private void LoadLegacyDatabase()
    {
        // Starts as a fresh instance, so if the read throws this default object is still added
        // below; only a null returned by the read leaves the list empty.
        MacLegacyDatabase.MacLegacyData? legacyData = new MacLegacyDatabase.MacLegacyData();

        try
        {
            // Locks on the shared database instance, so the read is serialised with any other code
            // that locks the same object.
            lock (database)
            {
                legacyData = database.Read<MacLegacyDatabase.MacLegacyData>(LegacyStorageFileName, this.macOSLibraryApplicationSupportLegacyPath);
            }
        }
        catch(Exception ex)
        {
            this.logger.LogError(ex, "Failed to load legacy properties from database: \"{Legacystoragefilename}\"", LegacyStorageFileName);
        }

        if (legacyData != null)
        {
            // Swaps the list atomically; as this runs only once per instance, the list ends with
            // zero or one entry.
            ImmutableInterlocked.Update(ref this.legacyProperties, list => list.Add(legacyData));
        }
    }

    public string LegacyDeviceId
    {
        get => !legacyProperties.IsEmpty ? legacyProperties[0].IotDeviceId : string.Empty;
    }
}
