namespace Zenvarex.Transport;

/// <summary>How a video format's alpha samples relate to its color samples.</summary>
public enum AlphaMode
{
    /// <summary>No alpha: the raster is opaque.</summary>
    None = 0,
    /// <summary>Unassociated alpha: color is independent of alpha.</summary>
    Straight = 1,
    /// <summary>Associated alpha: color is already scaled by alpha.</summary>
    Premultiplied = 2,
}

public enum TrackKind { Video, Audio }

/// <summary>
/// The state of a source or track. Frames are published only in Ready and Running; Paused is a
/// live source with no signal (its preview is closed); Stopped and Faulted make it unavailable.
/// </summary>
public enum SourceState { Ready, Running, Paused, Stopped, Faulted }

public enum CompatibilityStatus { Compatible, CompatibleWithConversion, Incompatible, Unavailable }
