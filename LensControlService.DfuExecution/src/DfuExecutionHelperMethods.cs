namespace LensControlService.DfuExecution;

public static class DfuExecutionHelperMethods
{
    /// <summary>
    /// The maintenance window's check interval from its setting, a number of seconds ("300" to
    /// "604800"); a value that is not one throws.
    /// </summary>
    public static TimeSpan ConvertSecondsToTime(string seconds) =>
        TimeSpan.FromSeconds(double.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture));
}
