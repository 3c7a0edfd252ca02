using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities
{
    /// <summary>
    /// Utility that awaits for an event occurrence for a limited time.
    /// </summary>
    public interface IEventAwaiter
    {
        /// <summary>
        /// Awaits until an event happens.
        /// </summary>
        /// <param name="data">An instance of arguments class</param>
        /// <param name="cancellationToken">Cancels the waiting process</param>
        /// <returns>true if awaiting didn't fail</returns>
        Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken);
    }
}
