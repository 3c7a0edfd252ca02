/*
 * Event data for EventArrived carrying the payload object, which is set once in the constructor.
 */
using System;

namespace LensControlService.Utilities.Wrappers.EventWatcher
{
    public class ManagementEventArgs : EventArgs
    {
        public IManagementBaseObject ManagementBaseObject { get; }

        public ManagementEventArgs(IManagementBaseObject managementBaseObject)
        {
            ManagementBaseObject = managementBaseObject;
        }
    }
}
