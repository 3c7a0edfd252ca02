/*
 * Supplies an optional channel name; the fallback constant is null, meaning no channel.
 */
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Utilities
{
    public interface IChannelProvider
    {
        public const string ChannelFallback = null;

        [MaybeNull, AllowNull]
        string Channel { get; }
    }
}
