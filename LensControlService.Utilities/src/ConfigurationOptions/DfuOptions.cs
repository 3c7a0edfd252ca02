/*
 * Timing settings for device firmware updates and related waits, bound from configuration. Only
 * the silent update delay has a default, 30 seconds. Every other value is 0 unless configuration
 * sets it.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class DfuOptions
{
    /// <summary>
    /// These still bind from configuration like any other property, but code that reads them gets a
    /// build warning.
    /// </summary>
    [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
    public double AutomaticNewerDFUCheckRetryIntervalInSeconds { get; set; }
    [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
    public double AutomaticNewerDFUCheckAllowedForceIntervalInSeconds { get; set; }
    [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
    public double AutomaticNewerDFUCheckMinimumIntervalInSeconds { get; set; }
    public double SilentUpdateInitialDelayInSeconds { get; set; } = 30;

    public double DisableValnenexServicesRetryTimeIntervalInSeconds { get; set; }

    public double WaitForDeviceSettingDataUpdateInSeconds { get; set; }

    public double PostponeDfuInHours { get; set; }

    public double PostponeSoftwareUpdateInHours { get; set; }

    public double AwaitForPoliciesMaxLengthInSeconds { get; set; }

    public double AwaitForPoliciesRetryIntervalInSeconds { get; set; }
}
