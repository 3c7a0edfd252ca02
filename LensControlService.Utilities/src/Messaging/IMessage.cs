/*
 * Base contract for messages: each carries a read-only Type string.
 */
using System;

namespace LensControlService.Utilities.Messaging
{
    public interface IMessage
    {
        public string Type { get;  }

    }
}
