using System;

namespace BroadcastMonitor.Core.Switching;

/// <summary>
/// Per-source mask of the destinations a source is available on (mix effect buses,
/// AUX buses, multiview, SuperSource components, or key CUT).
/// </summary>
[Flags]
public enum SwitcherAvailability
{
    None            = 0,
    MixEffect1      = 1 << 0,
    MixEffect2      = 1 << 1,
    Aux             = 1 << 2,
    Multiview       = 1 << 3,
    SuperSourceArt  = 1 << 4,
    SuperSourceBox  = 1 << 5,
    KeyCut          = 1 << 6,
    /// <summary>
    /// MixEffect3 takes bit 7, after KeyCut, so mix effect buses are not contiguous bits.
    /// </summary>
    MixEffect3      = 1 << 7,
    MixEffect4      = 1 << 8,
    /// <summary>
    /// Bits 9 to 11 are unused. Aux1 and Aux2 are separate from the general Aux bit 2.
    /// </summary>
    Aux1            = 1 << 12,
    Aux2            = 1 << 13,
}
