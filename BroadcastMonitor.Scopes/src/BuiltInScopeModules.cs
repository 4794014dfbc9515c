using System;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Each module pairs a fixed Id, display name and description with a factory that builds a new view
/// on every CreateView call; ToString returns DisplayName so a list of modules shows that name.
/// </summary>
public sealed class ChromaticityScopeModule : IScopeModule
{
    public string Id => "chromaticity"; public string DisplayName => "Chromaticity (CIE xy)";
    public string Description => "CIE 1931 xy chromaticity density display";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) => new ChromaticityScopeView();
    public override string ToString() => DisplayName;
}

public sealed class ChannelPlotModule : IScopeModule
{
    public string Id => "channel-plot"; public string DisplayName => "Color Balance Plot";
    public string Description => "RGB gamut and channel-balance display";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) => new ChannelPlotView();
    public override string ToString() => DisplayName;
}

public sealed class HistogramModule : IScopeModule
{
    public string Id => "histogram"; public string DisplayName => "Histogram";
    public string Description => "Video component distribution histogram";
    /// <summary>
    /// The edition reaches both the view's constructor and ScopeReferenceSupport.Configure, and
    /// whatever Configure returns is the view handed back.
    /// </summary>
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) => ScopeReferenceSupport.Configure(new HistogramView(edition), edition);
    public override string ToString() => DisplayName;
}

public sealed class AudioScopeModule : IScopeModule
{
    public string Id => "audio"; public string DisplayName => "Audio";
    public string Description => "Multichannel RMS and peak meters with mixable stereo audio buses";
    /// <summary>
    /// AudioScopeView receives the edition directly, with no further configuration step after
    /// construction.
    /// </summary>
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) => new AudioScopeView(edition);
    public override string ToString() => DisplayName;
}

/// <summary>
/// Implementers must supply only SetAudioSource; the other members have default bodies, so a class
/// that doesn't override them reports support for separate audio and a visible selector.
/// </summary>
public interface ISeparateAudioScope
{
    void SetAudioSource(SharedFrameSource source);
    bool SupportsSeparateAudio => true;
    bool ShowAudioSelector => true;
    /// <summary>
    /// The default accessors discard handlers, so subscribing does nothing unless an implementer
    /// declares its own event.
    /// </summary>
    event Action? AudioSelectorVisibilityChanged { add { } remove { } }
}

public sealed class ClockModule : IScopeModule
{
    public string Id => "clock"; public string DisplayName => "Clock";
    public string Description => "Local time, UTC, source timecode, or playback position";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) => new ClockView();
    public override string ToString() => DisplayName;
}

public sealed class ChannelVsChannelModule : IScopeModule
{
    public string Id => "channel-vs-channel"; public string DisplayName => "Channel vs Channel";
    public string Description => "Relationship between two selectable video components";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) => new ChannelVsChannelView();
    public override string ToString() => DisplayName;
}

public sealed class QuadBalanceModule : IScopeModule
{
    public string Id => "quad-balance"; public string DisplayName => "Quad Balance";
    public string Description => "Four-quadrant channel balance and luma/saturation display";
    /// <summary>
    /// The gate asks EditionPolicy whether this edition may use the scope with Id "quad-balance";
    /// when it refuses, no view is built and an InvalidOperationException is thrown, otherwise a
    /// new QuadBalanceView is returned, which itself takes no edition.
    /// </summary>
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    { if (!EditionPolicy.AllowsScope(edition,Id)) throw new InvalidOperationException("Quad Balance requires Professional edition."); return new QuadBalanceView(); }
    public override string ToString() => DisplayName;
}
