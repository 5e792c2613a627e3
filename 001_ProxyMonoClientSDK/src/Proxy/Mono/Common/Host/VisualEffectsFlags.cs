using System;

namespace Proxy.Mono.Common.Host
{
    /// <summary>
    /// The host's visual effects to mute, sent and received as a 4-byte value; None mutes none.
    /// The viewer manages the effects as one switch (the app's Manage Visual Effects), so it asks
    /// for All or None, and reads any nonzero answer as managed.
    /// </summary>
    [Flags]
    public enum VisualEffectsFlags : uint
    {
        None = 0,
        All = 0xFFFFFFFF
    }
}
