using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Native audio scopes. The worker consumes a private copy of every shared chunk and publishes
/// a completed immutable snapshot; WPF only redraws the current snapshot.
/// </summary>
public sealed partial class AudioScopeView : Grid, IScopeColorInspection, IScopeView, IScopeFrameSource, IScopeRegionInspection, IAudioPlaybackScope, IScopeReferences, IScopeControls
{
    /// <summary>Describes the derived meter bitmap.</summary>
    private readonly partial record struct MeterDrawingKey : IEquatable<MeterDrawingKey>
    {
        /// <inheritdoc />
        public bool Equals(MeterDrawingKey other) => Width == other.Width
            && Height == other.Height
            && Channels == other.Channels
            && RoutingRevision == other.RoutingRevision
            && Hold == other.Hold
            && Alignment == other.Alignment
            && LoudnessTarget.Equals(other.LoudnessTarget)
            && DpiX.Equals(other.DpiX)
            && DpiY.Equals(other.DpiY);

        /// <summary>
        /// Unpacks all nine fields that Equals compares, so a caller can rebuild the bitmap from
        /// exactly the values that decide whether the cached one is still valid.
        /// </summary>
        public void Deconstruct(out int width, out int height, out int channels, out long routingRevision, out bool hold, out int alignment, out double loudnessTarget, out double dpiX, out double dpiY)
        {
            width = Width;
            height = Height;
            channels = Channels;
            routingRevision = RoutingRevision;
            hold = Hold;
            alignment = Alignment;
            loudnessTarget = LoudnessTarget;
            dpiX = DpiX;
            dpiY = DpiY;
        }
    }
    /// <summary>Minimal control draw surface. No layout participation or input handling.</summary>
    private sealed class Surface : FrameworkElement
    {
        private readonly Action<DrawingContext, Size> draw;
        private readonly string operation;
        public Surface(string operation, Action<DrawingContext, Size> draw) { this.operation = operation; this.draw = draw; }
        /// <summary>
        /// RenderSize is passed as the draw size because the surface takes no part in layout; it
        /// simply draws into whatever size its parent gives it.
        /// </summary>
        protected override void OnRender(DrawingContext context)
        {
            long startedAt = ScopeUiWork.Start();
            // The finally block closes the timing even when the draw delegate throws, so every
            // Start is matched by an End tagged with this surface's operation name.
            try { draw(context, RenderSize); } finally { ScopeUiWork.End(operation, startedAt); }
        }
    }
    /// <summary>
    /// Worker-only state for one registered source.
    /// </summary>
    private sealed class SourceState(SharedFrameSource source)
    {
        public SharedFrameSource Source { get; } = source;
        public AudioMeterAnalysis Analysis { get; } = new();
        public AudioLoudnessAnalysis Loudness { get; } = new();
        public AudioQualityAnalysis Quality { get; } = new();
        /// <summary>
        /// The three spectrum analysers are nullable and settable so the worker can swap one out
        /// when its settings change; the other analysers live for the whole lifetime of the source.
        /// </summary>
        public AudioSpectrumAnalysis? Spectrum { get; set; } = new(true, 16384, false, 30, true, null);
        public AudioSpectrumAnalysis? SecondSpectrum { get; set; } = new(true, 16384, false, 30, true, null);
        public AudioSpectrumAnalysis? StereoSum { get; set; } = new(true, 16384, false, 30, true, null);
        public AudioChannelSpectrumAnalysis ChannelSpectra { get; } = new(true);
        /// <summary>
        /// The read position in the shared source. Each SourceState keeps its own, so one source's
        /// progress never moves another's.
        /// </summary>
        public long Cursor;
        public long LastReceived;
        /// <summary>
        /// Starts at construction time, so a source that never delivers audio still has a reference
        /// point for judging how long it has gone without an update.
        /// </summary>
        public long LastUpdate = Stopwatch.GetTimestamp();
        public int SampleRate;
        public int AvailableChannels;
        public AudioChannelLayout Layout;
        /// <summary>
        /// A new source counts as silent until its first audio arrives.
        /// </summary>
        public bool NoSignal = true;
        /// <summary>
        /// -1 matches no published routing revision, so the first settings the worker sees always
        /// count as a routing change.
        /// </summary>
        public long ProgramRoutingRevision = -1;
        /// <summary>Immutable reading consumed by UI rendering. Replaced only by the worker; never mutated.</summary>
        public WorkerSnapshot? Snapshot;
    }
    /// <summary>
    /// One immutable payload published by the worker.
    /// </summary>
    private sealed partial record WorkerSnapshot(
        AudioMeterReading[] Levels,
        AudioLoudnessReading Loudness,
        AudioPhaseReading Phase,
        double[][]? Waveform,
        AudioSpectrumReading Spectrum,
        bool Stale,
        long Cursor,
        long RoutingRevision,
        long Revision,
        AudioSpectrumReading SecondSpectrum,
        AudioSurroundReading Surround,
        AudioQualityReading[] Quality,
        AudioSpectrumReading[] ChannelSpectra,
        AudioChannelWaterfallReading ChannelWaterfall);
    /// <summary>
    /// One level-history point: channel RMS in dBFS and loudness at a timestamp in seconds; a gap
    /// marks time without audio, which breaks the traces.
    /// </summary>
    internal readonly record struct HistorySample(long Sequence, double Time, double[] Rms,
        AudioLoudnessReading Loudness, bool Gap);
    /// <summary>Worker parameters captured from the view.</summary>
    private sealed record WorkerSettings(
        AudioMeterBallistics Ballistics,
        bool SpectrumEnabled,
        bool WaveformEnabled,
        int[] ProgramOne,
        int[] ProgramTwo,
        int[] PhaseOne,
        int[] PhaseTwo,
        long RoutingRevision,
        long ProgramRoutingRevision,
        bool ProgramCustomized,
        int ChannelCount,
        AudioSpectrumSignal SpectrumSignal,
        bool SurroundEnabled,
        int MatrixRows,
        int MatrixColumns,
        int FftSize,
        bool EnhancedBass,
        bool ChannelWaterfallEnabled);
}
