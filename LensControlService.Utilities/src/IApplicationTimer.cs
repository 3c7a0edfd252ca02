/*
 * Timer abstraction that raises Elapsed and can be started, stopped and reset.
 */
using System.Timers;

namespace LensControlService.Utilities
{
    public interface IApplicationTimer
    {
        public event ElapsedEventHandler Elapsed;

        void Reset();

        void Start();

        void Stop();
    }
}
