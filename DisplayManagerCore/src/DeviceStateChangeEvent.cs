/*
 * An immutable event record for a device type and its connection status, with value equality so
 * that equal events can serve as the same dictionary or hash key.
 */
using HP.ExternalDisplayControl.Enumerations;
using System;

namespace DisplayManagerCore
{
    public sealed class DeviceStateChangeEvent
    {
        public DeviceType Type { get; }
        public ConnectionStatus Connection { get; }
        public DeviceStateChangeEvent(DeviceType type, ConnectionStatus connection)
        {
            Type = type;
            Connection = connection;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DeviceStateChangeEvent eventDevice))
            {
                return false;
            }

            return Type == eventDevice.Type && Connection == eventDevice.Connection;
        }

        public override int GetHashCode()
        {
            var hash = (int)Type;
            // Mixes both fields, e.g. Type 2 and Connection 1 give (2 * 397) ^ 1 = 795.
            hash = (hash * 397) ^ (int)Connection;

            return hash;
        }
    }
}
