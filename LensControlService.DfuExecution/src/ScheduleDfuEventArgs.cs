/*
 * Event arguments that wrap a ScheduleDfuRequested payload, set once in the constructor and
 * exposed read-only.
 */
using LensControlService.Events;

namespace LensControlService.DfuExecution
{
    public class ScheduleDfuEventArgs : EventArgs
    {
        public ScheduleDfuRequested ScheduledDfuData { get; }
        
        public ScheduleDfuEventArgs(ScheduleDfuRequested eventData)
        {
            ScheduledDfuData = eventData;
        }
    }
}
