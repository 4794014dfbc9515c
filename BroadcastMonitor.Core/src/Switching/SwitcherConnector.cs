using System;

namespace BroadcastMonitor.Core.Switching;

/// <summary>
/// Physical connector capability bitmask.
///
/// Multiple bits may be set when more than one connector is supported.
/// </summary>
[Flags]
public enum SwitcherConnector
{
    /// <summary>
    /// Zero means no connector bit is set. Test single connectors with a mask, since values
    /// combine.
    /// </summary>
    None      = 0,
    Sdi       = 1 << 0,
    Hdmi      = 1 << 1,
    Component = 1 << 2,
    Composite = 1 << 3,
    SVideo    = 1 << 4,
    Internal  = 1 << 5,
    Xlr       = 1 << 6,
    AesEbu    = 1 << 7,
    Rca       = 1 << 8,
    TsJack    = 1 << 9,
    Madi      = 1 << 10,
    Trs       = 1 << 11,
}
