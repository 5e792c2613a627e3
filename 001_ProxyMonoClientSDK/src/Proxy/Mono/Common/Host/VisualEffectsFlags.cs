using System;

namespace Proxy.Mono.Common.Host
{
    /// <summary>
    /// The host's visual effects to mute, sent and received as a 4-byte value; None mutes none.
    /// </summary>
    [Flags]
    public enum VisualEffectsFlags : uint
    {
        None = 0
    }
}
