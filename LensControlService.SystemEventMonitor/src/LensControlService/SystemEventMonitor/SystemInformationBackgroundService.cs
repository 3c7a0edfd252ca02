/*
 * Once at start-up, reads the motherboard's manufacturer through WMI, logs it and publishes it on
 * the bus as SystemInformationCollected. The query runs through a searcher built by the injected
 * factory. Any exception while building, querying or reading is logged and turned into a null
 * manufacturer, so the publish still happens.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemEventMonitor;

/// <summary>
/// Gathers the machine's system information through WMI once, at start, and publishes it. A
/// failed query leaves the manufacturer unknown.
/// </summary>
public sealed class SystemInformationBackgroundService : EventProducingBackgroundService
{
    private const string BaseBoardQuery = "SELECT Manufacturer FROM Win32_BaseBoard";

    /// <summary>
    /// Called once with BaseBoardQuery; the searcher it returns is disposed after its single Get.
    /// </summary>
    private readonly Func<string, IManagementObjectSearcher> searcherFactory;

    public SystemInformationBackgroundService(ILogger<SystemInformationBackgroundService> logger, IBus eventBus,
        Func<string, IManagementObjectSearcher> searcherFactory)
        : base(logger, nameof(SystemInformationBackgroundService), eventBus)
    {
        this.searcherFactory = searcherFactory;
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        var systemInformation = new SystemInformationData { BaseBoardManufacturer = GetBaseBoardManufacturer() };
        logger.LogInformation("Base board manufacturer: {Manufacturer}", systemInformation.BaseBoardManufacturer);
        subscription.Publish(new SystemInformationCollected { SystemInformation = systemInformation });
        return Task.CompletedTask;
    }

    private string? GetBaseBoardManufacturer()
    {
        try
        {
            using var searcher = searcherFactory(BaseBoardQuery);
            // Only the first result is read; with no rows, board is null and the manufacturer
            // stays null.
            using var board = searcher.Get().FirstOrDefault();
            // A missing property or null value gives null; Trim strips surrounding whitespace, so
            // a padded value is published without it.
            return board?.GetPropertyValue("Manufacturer")?.Trim();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Cannot read the base board's manufacturer");
            return null;
        }
    }
}
