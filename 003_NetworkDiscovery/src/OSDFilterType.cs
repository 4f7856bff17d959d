using System;

namespace NetworkDiscovery
{
    /// <summary>
    /// Platform filter of a request's listType; eAll passes every platform, the others match by
    /// their shared bits.
    /// </summary>
    [Flags]
    internal enum OSDFilterType
    {
        eAll = 0,
        eWindows = 1,
        eUnknownPlatformOS = 2
    }
}
