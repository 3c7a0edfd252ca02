/*
 * Options for a policy loop's interval and response timeout, both in seconds.
 */
namespace LensControlService.Utilities.ConfigurationOptions
{
    public class PolicyRegistration
    {
        public double LoopIntervalInSeconds { get; set; }
        public double ResponseTimeoutInSeconds { get; set; }
    }
}
