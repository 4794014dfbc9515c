/*
 * Subscribers that pass equal options and the same playback controller for a frame source share
 * one session, whose background loop evaluates about every 100 ms. Each pass feeds new audio
 * packets and the current analysis frame to the shot and audio analyzers and publishes a snapshot.
 * Region, selection and LUT changes, transport changes and model or pose configuration changes
 * move the analyzed state out of date. Snapshots tagged with that state are dropped on publish and
 * hidden on read. The file also holds the scope module factory and the builders for the
 * translucent overlay masks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
namespace BroadcastMonitor.Scopes;

public static class ShotEvaluationMonitor
{
    /// <summary>
    /// Keyed weakly by source, so each source's registry lives only as long as the source is
    /// reachable, with no explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<SharedFrameSource, Registry> Sources = [];

    public static ShotEvaluationSubscription Subscribe(SharedFrameSource source,
        ShotEvaluationOptions? options = null, IVideoPlayback? playback = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        options ??= new ShotEvaluationOptions();
        // Enum.IsDefined rejects integers cast to the enum that name no member.
        if (!Enum.IsDefined(options.Style)) throw new ArgumentOutOfRangeException(nameof(options));
        // ToArray copies the exclusions, so later edits to the caller's collection cannot change
        // how this session matches; a null list becomes empty.
        options = options with { ManualExclusions = Array.AsReadOnly(options.ManualExclusions?.ToArray() ?? []) };
        var registry = Sources.GetValue(source, _ => new Registry());
        lock (registry.Sync)
        {
            // Matches skips stopped sessions, so a subscriber arriving after the last release gets
            // a new session.
            var session = registry.Sessions.FirstOrDefault(value => value.Matches(options, playback));
            if (session is null)
            {
                session = new Session(source, options, playback);
                var created = session;
                // The closure captures this registry, so Release can remove the session under the
                // same lock that Subscribe uses.
                session.Remove = () => { lock (registry.Sync) registry.Sessions.Remove(created); };
                registry.Sessions.Add(session);
            }
            // The client count only changes under the registry lock, which keeps it consistent
            // with Release.
            session.Clients++;
            session.Start();
            return new ShotEvaluationSubscription(session);
        }
    }

    /// <summary>
    /// Holds the live sessions of one source; Sync guards both the list and every session's client
    /// count.
    /// </summary>
    private sealed class Registry
    {
        internal readonly Lock Sync = new();
        internal readonly List<Session> Sessions = [];
    }

    internal sealed class Session
    {
        private readonly SharedFrameSource source;
        private readonly ShotEvaluationOptions options;
        private readonly IVideoPlayback? playback;
        private readonly CancellationTokenSource stop = new();
        private readonly Lock lifetime = new();
        private readonly ShotAnalyzer analyzer = new();
        private readonly AudioQualityAnalysis audio = new();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Task? run;
        private Publication? latest;
        /// <summary>
        /// An identity of -1 means no frame is held as analyzed. audioCursor is the sequence of the
        /// last audio packet consumed, and 0 means none has been consumed yet.
        /// </summary>
        private long identity = -1, audioCursor;
        private double lastFresh;
        /// <summary>
        /// revision is bumped by Invalidate. workerRevision is the revision the analyzer state was
        /// built for. evidenceRevision rises on every reset, scene change or failure.
        /// </summary>
        private int revision = 0, workerRevision = -1, evidenceRevision;
        private object? model, pose;
        /// <summary>
        /// Holds the paused flag, the paused-while-seeking-or-buffering flag, the seek version and
        /// the restart version, as produced by ReadTransport.
        /// </summary>
        private (bool, bool, long, long) transport;
        internal Action Remove = null!;
        internal int Clients;
        internal Task Completion => run!;

        internal Session(SharedFrameSource source, ShotEvaluationOptions options, IVideoPlayback? playback)
        {
            this.source = source;
            this.options = options;
            this.playback = playback;
        }
        internal bool Matches(ShotEvaluationOptions value, IVideoPlayback? controller)
        {
            return !stop.IsCancellationRequested && ReferenceEquals(playback, controller) &&
                   options.Style == value.Style && options.AutoGraphics == value.AutoGraphics &&
                   options.AutoCamera == value.AutoCamera &&
                   options.CameraRegion == value.CameraRegion &&
                   options.ManualExclusions.SequenceEqual(value.ManualExclusions);
        }
        /// <summary>
        /// The ??= under the lock makes repeated Start calls from later subscribers reuse the one
        /// running loop.
        /// </summary>
        internal void Start() { lock (lifetime) run ??= Task.Run(Run); }

        internal void Release()
        {
            // Takes the same registry lock as Subscribe, so a new subscriber cannot pick this
            // session between the count reaching zero and its removal.
            lock (ShotEvaluationMonitor.Sources.GetValue(source, _ => new Registry()).Sync)
            {
                if (--Clients != 0) return;
                // Cancelling stops the loop and makes Matches reject the session; clearing latest
                // hides its last snapshot at once.
                lock (lifetime) { stop.Cancel(); Volatile.Write(ref latest, null); }
                Remove();
            }
        }
        /// <summary>
        /// Bumping revision makes Publish and Latest reject any snapshot whose analysis began
        /// before the change.
        /// </summary>
        private void Invalidate() { lock (lifetime) { Interlocked.Increment(ref revision); Volatile.Write(ref latest, null); } }
        private async Task Run()
        {
            using var worker = new AnalysisWorkerThread();
            source.AnalysisRegionChanged += Invalidate;
            source.AnalysisSelectionChanged += Invalidate;
            source.LutChanged += Invalidate;
            // Each pass runs Evaluate on the worker thread and then waits 100 ms. A stop during
            // the wait throws, and the filter swallows only that case.
            try { while (!stop.IsCancellationRequested) { await worker.RunAsync(Evaluate).ConfigureAwait(false); await Task.Delay(100, stop.Token).ConfigureAwait(false); } }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            finally { source.AnalysisRegionChanged -= Invalidate; source.AnalysisSelectionChanged -= Invalidate; source.LutChanged -= Invalidate; analyzer.Dispose(); worker.Dispose(); await worker.Completion.ConfigureAwait(false); }
        }
        /// <summary>
        /// Without a playback controller the result is (false, false, 0, 0). The second flag can
        /// only be true while paused, for example when paused with a pending seek target or while
        /// the source is buffering.
        /// </summary>
        private ValueTuple<bool, bool, long, long> ReadTransport()
        { var state = playback?.PlaybackState; var paused = state is { IsPlaying: false }; return (paused, paused && (state!.SeekTarget is not null || source.IsBuffering), state?.SeekVersion ?? 0L, state?.RestartVersion ?? 0L); }

        private void Evaluate()
        {
            // The pass is skipped entirely while the source needs decode headroom.
            if (stop.IsCancellationRequested || source.NeedsDecodeHeadroom) return;
            EvaluatorActivity.Current?.Record(EvaluatorConsumer.Shot, EvaluatorEvent.Requests);
            // A null slot means the shared analysis render slots are taken; the pass is counted as
            // a busy skip instead of waiting.
            using var slot = RealtimeScopeView.AnalysisRenderSlots.TryEnter();
            if (slot is null) { EvaluatorActivity.Current?.Record(EvaluatorConsumer.Shot, EvaluatorEvent.BusySkips); return; }
            EvaluatorActivity.Current?.Record(EvaluatorConsumer.Shot, EvaluatorEvent.Starts);
            using var measured = OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Shot evaluator", "CPU and shared analysis") { Stage = PerformanceStage.Processing });
            // Captured before any work, so a change arriving mid-pass makes this pass's publish
            // fail its generation check.
            var analysisRevision = Volatile.Read(ref revision);
            try
            {
                var modelIdentity = PicturePausedSapiens.ConfigurationIdentity; var poseIdentity = ShotPoseInference.ConfigurationIdentity;
                var requestedTransport = ReadTransport();
                // A change in revision, transport or model or pose configuration discards all
                // accumulated video and audio state and starts a new evidence revision.
                if (workerRevision != analysisRevision || transport != requestedTransport || model != modelIdentity ||
                    pose != poseIdentity) { analyzer.Reset(); audio.Reset(); audioCursor = 0; identity = -1; evidenceRevision++; workerRevision = analysisRevision; transport = requestedTransport; model = modelIdentity; pose = poseIdentity; }
                var nextAudio = source.Audio.ReadAfter(audioCursor);
                for (var i = 0; i < nextAudio.Length; i++)
                {
                    var read = nextAudio[i];
                    // A sequence gap resets audio analysis so readings never span missing packets;
                    // for example, cursor 41 followed by packet 43 resets.
                    if (audioCursor > 0 && read.Sequence != audioCursor + 1) audio.Reset();
                    audioCursor = read.Sequence;
                    // Packets received more than one second ago reset the audio state instead of
                    // being processed.
                    if (Stopwatch.GetElapsedTime(read.ReceivedAt).TotalSeconds > 1) audio.Reset();
                    else audio.Process(read.Packet);
                }
                // If the buffer is empty, or its newest packet arrived over a second ago, the
                // audio readings are cleared as stale.
                var available = source.Audio.ReadAfter(0);
                if (available.Length == 0 || Stopwatch.GetElapsedTime(available[^1].ReceivedAt)
                    .TotalSeconds > 1) audio.Reset();
                using var frame = source.AcquireForAnalysis();
                var region = source.AnalysisRegion;
                // Normalises the region to fractions of the source size; for example, X 480 of
                // width 1920 gives 0.25. Without a region the whole frame is used.
                var regionBounds = region is null ? new Rect(0, 0, 1, 1) : new Rect((double)region.Bounds.X / region.SourceWidth, (double)region.Bounds.Y / region.SourceHeight, (double)region.Bounds.Width / region.SourceWidth, (double)region.Bounds.Height / region.SourceHeight);
                ShotResult[]? results = null;
                var sceneChanged = false;
                var frameTimer = Stopwatch.StartNew();
                string status;
                // Checked in order: paused seek or buffering, no signal, unsupported colour
                // encoding, same frame as last time, then a new frame.
                if (requestedTransport.Item2) { analyzer.Reset(); identity = -1; status = "Waiting for paused seek / buffering"; }
                else if (frame is null || !frame.HasSignal) { analyzer.Reset(); identity = -1; status = "No current signal"; }
                else if (!VectorscopeReference.SupportsSkinGuide(frame)) { analyzer.Reset(); identity = -1; status = "SDR Rec.709 required • transform HDR/log before evaluation"; }
                else if (identity == frame.Identity)
                {
                    var previous = Latest;
                    // For an unchanged frame, the previous snapshot is republished with current
                    // audio while frozen or paused, or for up to 10 s after the last fresh frame.
                    // After that the analyzer is reset and the status reports waiting.
                    if (previous is not null && (frame.IsAnalysisFrozen || requestedTransport.Item1 || clock.Elapsed.TotalSeconds - lastFresh < 10))
                    { Publish(new ShotEvaluationSnapshot(previous.Status, previous.Performance, previous.Sequence, previous.Timestamp, false, previous.Video, audio.Readings, regionBounds, previous.Camera, previous.Graphics, evidenceRevision), analysisRevision, requestedTransport, modelIdentity, poseIdentity); measured.Complete(); return; }
                    analyzer.Reset(); status = "Waiting for a fresh frame";
                }
                else
                {
                    identity = frame.Identity; lastFresh = clock.Elapsed.TotalSeconds;
                    results = analyzer.Analyze(frame, options.Style, options.AutoGraphics, options.ManualExclusions, options.AutoCamera, options.CameraRegion, requestedTransport.Item1);
                    // A null result ends the pass without publishing anything for it.
                    if (results is null) return;
                    sceneChanged = analyzer.SceneChanged;
                    // A detected scene change starts a new evidence revision.
                    if (sceneChanged) evidenceRevision++;
                    EvaluatorActivity.Current?.Record(EvaluatorConsumer.Shot, EvaluatorEvent.ProcessedFrames);
                    EvaluatorActivity.Current?.Record(EvaluatorConsumer.Shot, analyzer.FullEvaluation ? EvaluatorEvent.FullEvaluations : EvaluatorEvent.TemporalUpdates);
                    status = frame.IsAnalysisFrozen || requestedTransport.Item1 ? $"{(frame.IsAnalysisFrozen ? "Frozen selection" : "Paused source")} • static measurements{(analyzer.UsedSubjectSegmentation ? " • Sapiens2 skin / regions" : "")} • temporal evidence unavailable"
                        : $"{options.Style} • SDR Rec.709 • {(analyzer.UsedSubjectSegmentation ? "Sapiens2 skin / regions • " : "")}{(sceneChanged ? "New shot · evidence reset • " : "")}{analyzer.GraphicsMask.Coverage:P0} excluded";
                }
                var performance = $"Shared below-normal worker • {frameTimer.Elapsed.TotalMilliseconds:0} ms • full ≤1 Hz / steadiness ≤10 Hz";
                // The transport, model and pose fields equal this pass's requested values, having
                // been set in the reset block when they differed. Camera and graphics regions are
                // only included when results exist.
                Publish(new ShotEvaluationSnapshot(status, performance, frame?.Sequence ?? 0, frame?.Timestamp ?? TimeSpan.Zero, sceneChanged, results, audio.Readings, regionBounds, results is null ? null : analyzer.CameraRegion, results is null ? [] : analyzer.GraphicsMask.Regions, evidenceRevision), analysisRevision, transport, model!, pose!);
                measured.Complete();
            }
            catch (Exception error)
            {
                // All state is reset and identity set to -1, so the next pass analyzes its frame
                // from scratch; the error snapshot carries a new evidence revision.
                analyzer.Reset(); audio.Reset(); audioCursor = 0; identity = -1;
                EvaluatorActivity.Current?.Record(EvaluatorConsumer.Shot, EvaluatorEvent.Failures);
                Publish(new ShotEvaluationSnapshot("Analysis unavailable • " + error.Message, "Shared worker", 0, TimeSpan.Zero, false, null, [], new Rect(0, 0, 1, 1), null, [], ++evidenceRevision), analysisRevision, transport, model!, pose!);
            }
        }
        /// <summary>
        /// Stores the snapshot only if the session is running and the revision, live transport and
        /// configuration identities still equal those the analysis began with. The lock is shared
        /// with Invalidate and Release, so a stale store cannot land after them.
        /// </summary>
        private void Publish(ShotEvaluationSnapshot snapshot, int generation, (bool, bool, long, long) current, object configuration, object poseConfiguration)
        {
            lock (lifetime)
            { if (stop.IsCancellationRequested || generation != Volatile.Read(ref revision) || current != ReadTransport() || !ReferenceEquals(configuration, PicturePausedSapiens.ConfigurationIdentity) || !ReferenceEquals(poseConfiguration, ShotPoseInference.ConfigurationIdentity)) return; Volatile.Write(ref latest, new Publication(snapshot, generation, current, configuration, poseConfiguration)); }
            EvaluatorActivity.Current?.Record(EvaluatorConsumer.Shot, EvaluatorEvent.PublishedUpdates);
        }
        private sealed record Publication(ShotEvaluationSnapshot Snapshot, int Generation,
            (bool, bool, long, long) Transport, object Model, object Pose);
        /// <summary>
        /// Repeats the publish checks at read time, so a stored snapshot disappears as soon as
        /// transport or configuration changes, even before the next pass runs.
        /// </summary>
        internal ShotEvaluationSnapshot? Latest { get { var value = Volatile.Read(ref latest); return value is not null && value.Generation == Volatile.Read(ref revision) && value.Transport == ReadTransport() && ReferenceEquals(value.Model, PicturePausedSapiens.ConfigurationIdentity) && ReferenceEquals(value.Pose, ShotPoseInference.ConfigurationIdentity) ? value.Snapshot : null; } }
    }
}
public sealed class ShotEvaluatorModule : IScopeModule
{
    public string Id => "shot-evaluator";
    public string DisplayName => "Shot Evaluator";
    public string Description => "Style-aware shot exposure, color, focus, lighting, composition and temporal guides";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    {
        // Throws when the edition policy does not allow this scope's id.
        if (!EditionPolicy.AllowsScope(edition, Id)) throw new InvalidOperationException("Shot Evaluator requires Professional edition.");
        return new ShotEvaluatorView();
    }
    public override string ToString() => DisplayName;
}
/// <summary>
/// Pairs a frozen Pbgra32 overlay bitmap with the bounds it covers; the recoloured positive variant
/// is built once and cached.
/// </summary>
internal sealed class ShotMask
{
    private ShotMask? positive;
    internal Rect Bounds { get; }
    internal BitmapSource Image { get; }
    private ShotMask(Rect bounds, BitmapSource image) { Bounds = bounds; Image = image; }
        internal ShotMask AsPositive()
    {
        if (positive is not null) return positive;
        var bytes = new byte[Image.PixelWidth * Image.PixelHeight * 4];
        Image.CopyPixels(bytes, Image.PixelWidth * 4, 0);
        // Recolours each pixel from its alpha in premultiplied form, keeping alpha. For alpha 112,
        // blue and red become 21 and green becomes 90.
        for (var i = 0; i < bytes.Length; i += 4) { bytes[i] = bytes[i + 2] = (byte)(bytes[i + 3] * 50 / 255); bytes[i + 1] = (byte)(bytes[i + 3] * 205 / 255); }
        var result = BitmapSource.Create(Image.PixelWidth, Image.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, bytes, Image.PixelWidth * 4); result.Freeze(); return positive = new(Bounds, result);
    }
    internal ShotMask(Rect bounds, int width, int height, byte[] selected)
    {
        Bounds = bounds; var bytes = new byte[width * height * 4];
        // Each nonzero entry of selected gives a premultiplied pixel with green, red and alpha 112
        // and blue 0; other pixels stay transparent.
        for (var i = 0; i < selected.Length; i++) if (selected[i] != 0) { bytes[i * 4 + 1] = bytes[i * 4 + 2] = bytes[i * 4 + 3] = 112; }
        Image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, bytes, width * 4); Image.Freeze();
    }
}
internal sealed class ShotMaskBuilder
{
    private readonly Rect bounds; private readonly int width; private readonly int height; private readonly byte[] pixels;
    public ShotMaskBuilder(Rect bounds, int width, int height)
    {
        this.bounds = bounds; this.width = width; this.height = height; pixels = new byte[width * height];
    }
        /// <summary>
        /// Coordinates are clamped to the edges, so a point at x = -3 marks column 0 instead of
        /// throwing.
        /// </summary>
        internal void Set(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)] = 255;
    internal ShotMask? Build()
    {
        // A mask with no marked pixel yields null rather than an empty overlay.
        if (!pixels.Any(static value => value != 0)) return null;
        return new ShotMask(bounds, width, height, pixels);
    }
}
