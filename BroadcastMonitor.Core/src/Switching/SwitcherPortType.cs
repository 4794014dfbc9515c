namespace BroadcastMonitor.Core.Switching;

/// <summary>
/// Broad classification of a switcher input port.
/// </summary>
public enum SwitcherPortType
{
    /// <summary>External input.</summary>
    External = 1702392942,

    /// <summary>Built-in black generator.</summary>
    Black = 1651269995,

    /// <summary>Built-in color bars.</summary>
    ColorBars = 1668246626,

    /// <summary>Built-in color generator.</summary>
    ColorGenerator = 1668246631,

    /// <summary>Media player FILL output.</summary>
    MediaPlayerFill = 1836082796,

    /// <summary>Media player CUT output.</summary>
    MediaPlayerCut = 1836082036,

    /// <summary>SuperSource output.</summary>
    SuperSource = 1936945763,

    /// <summary>Mix effect output port.</summary>
    MixEffectOutput = 1835360879,

    /// <summary>Aux bus output port.</summary>
    AuxOutput = 1635088495,

    /// <summary>Key CUT output.</summary>
    KeyCutOutput = 1801679983,

    /// <summary>Multiview output.</summary>
    Multiview = 1835824759,

    /// <summary>External-direct output port.</summary>
    ExternalDirect = 1701079410,
}
