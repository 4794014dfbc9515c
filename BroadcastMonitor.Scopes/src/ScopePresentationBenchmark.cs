/*
 * Measures how smoothly visible scope views present frames from a test-pattern source. It builds a
 * window holding one to four copies of picture, waveform and vectorscope views, and can add
 * evaluator views. A Probe on each view's output surface maps output revisions to frame sequences
 * and receipt times. Warm-up lasts until every probe has published frames and finished GPU
 * queries, then measurement runs for at least three seconds. A dispatcher timer polls the GPU
 * queries, samples dispatcher lag and can end the run early; cleanup always runs in the finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.Wpf;

namespace BroadcastMonitor.Scopes;

internal static class ScopePresentationBenchmark
{
    internal const string Version = "1080p2997-picture-waveform-vector-explicit-quality-v2";
    /// <summary>
    /// Watches one view's drawing surface: an event query times GPU completion, and each newly
    /// published frame sequence yields the gap since the previous publication and its age since
    /// receipt.
    /// </summary>
    private sealed class Probe : IDisposable
    {
        internal readonly RealtimeScopeView View;
        /// <summary>
        /// Shared with MeasureAsync: maps a frame sequence to the Stopwatch timestamp at which the
        /// source delivered it.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> receipts;
        private Vortice.Direct3D11.ID3D11Query? query;
        private Vortice.Direct3D11.ID3D11DeviceContext? context;
        /// <summary>
        /// pending is the timestamp when the event query was issued, zero meaning none is
        /// outstanding; last is the previous counted publication time, zero before the first.
        /// </summary>
        private long pending, last;
        internal readonly List<double> Gaps = [], Ages = [], GpuTimes = [];
        /// <summary>
        /// Maps an output revision expected to carry a frame to that frame's sequence and receipt
        /// time; Draw keeps only recent revisions.
        /// </summary>
        private readonly Dictionary<long, (long Sequence, long Receipt)> revisions = [];
        /// <summary>
        /// Starts at -1 so the first recorded sequence is never mistaken for a repeat, provided
        /// sequences are non-negative.
        /// </summary>
        private long sequence = -1;
        internal int Published, Completions;

        internal Probe(RealtimeScopeView view, ConcurrentDictionary<long, long> receipts)
        {
            View = view; this.receipts = receipts;
            view.OutputSurface.LoadContent += Loaded;
            view.OutputSurface.UnloadContent += Unloaded;
            view.OutputSurface.Draw += Draw;
            view.OutputSurface.FramePublished += PublishedFrame;
        }
        private void Loaded(object? sender, DrawingSurfaceEventArgs args)
        {
            context = args.Context;
            // An event query completes once the GPU has processed the commands issued before its
            // End call.
            query = ((ID3D11Device)args.Device).CreateQuery(new(QueryType.Event));
        }
        private void Unloaded(object? sender, DrawingSurfaceEventArgs args)
        {
            // Clearing pending and context makes Poll return early and keeps Draw from ending a
            // query until Loaded runs again.
            query?.Dispose(); query = null; context = null; pending = 0;
        }
        private void Draw(object? sender, PhysicalDrawEventArgs args)
        {
            // Only one query is outstanding at a time, so a GPU time spans from End in a draw to
            // completion seen by a 16 ms timer tick, polling delay included.
            if (pending == 0)
            { context!.End(query!); pending = Stopwatch.GetTimestamp(); }
            // The presented metadata is filed under the revision after the current OutputRevision,
            // taken as the one this draw produces; sequences already pruned from receipts are
            // skipped.
            if (View.PresentedMetadata is { } metadata &&
                receipts.TryGetValue(metadata.Sequence, out long metadataReceipt))
                revisions[View.OutputSurface.OutputRevision + 1] = (metadata.Sequence, metadataReceipt);
            // Drops entries more than 8 revisions behind, e.g. at revision 100 keys below 92 go;
            // ToArray snapshots the keys so the dictionary is not changed while being enumerated.
            foreach (long revision in revisions.Keys.Where(revision =>
                         revision < View.OutputSurface.OutputRevision - 8).ToArray())
                revisions.Remove(revision);
        }
        internal void Poll()
        {
            if (pending == 0 || context is null) return;
            // DoNotFlush keeps polling from forcing a command flush; a code of 0 means the event
            // was reached, while a still-pending query returns a non-error code that CheckError
            // lets through.
            var result = context.GetData(query!, nint.Zero, 0,
                AsyncGetDataFlags.DoNotFlush);
            result.CheckError();
            if (result.Code == 0)
            {
                GpuTimes.Add(Stopwatch.GetElapsedTime(pending).TotalMilliseconds);
                Completions++; pending = 0;
            }
        }
        private void PublishedFrame(long now)
        {
            // Unrecorded revisions and repeat publications of the same sequence are ignored, so
            // Published counts distinct frames.
            if (!revisions.TryGetValue(View.OutputSurface.PublishedRevision, out var item) ||
                item.Sequence == sequence)
                return;
            sequence = item.Sequence; Published++;
            if (last != 0) Gaps.Add(Stopwatch.GetElapsedTime(last, now).TotalMilliseconds);
            last = now;
            Ages.Add(Stopwatch.GetElapsedTime(item.Receipt, now).TotalMilliseconds);
        }
        /// <summary>
        /// Revisions, sequence and any outstanding query are kept, so a query issued during warm-up
        /// can still complete inside the measurement window.
        /// </summary>
        internal void Reset()
        { Published = Completions = 0; last = 0; Gaps.Clear(); Ages.Clear(); GpuTimes.Clear(); }
        public void Dispose()
        {
            View.OutputSurface.LoadContent -= Loaded;
            View.OutputSurface.UnloadContent -= Unloaded;
            View.OutputSurface.Draw -= Draw;
            View.OutputSurface.FramePublished -= PublishedFrame;
            query?.Dispose(); query = null;
        }
    }

    /// <summary>
    /// Must run on a dispatcher thread. inference runs during the measurement window with a linked
    /// token; continueMeasurement receives metrics about every half second, and returning false
    /// cancels the run, which then ends in a cancellation exception instead of a result.
    /// </summary>
    internal static async Task<PresentationMetrics> MeasureAsync(
        ScopeDisplay display,
        string adapter,
        Func<CancellationToken, Task>? inference,
        CancellationToken token,
        string format = "1080p2997",
        int scopeCopies = 1,
        Func<PresentationMetrics, bool>? continueMeasurement = null,
        bool includeEvaluators = false)
    {
        if (format is not ("1080p2997" or "2160p2997")) throw new ArgumentOutOfRangeException(nameof(format));
        // Each copy adds three views, so four copies give twelve.
        if (scopeCopies is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(scopeCopies));
        // Evaluator mode detects warm-up through the collector's observation counts.
        if (includeEvaluators && !OperationPerformanceCollector.Shared.IsEnabled)
            throw new InvalidOperationException("Evaluator fixtures require enabled pipeline observations.");
        token.ThrowIfCancellationRequested();
        Dispatcher.CurrentDispatcher.VerifyAccess();
        var generator = new TestPatternInputProvider();
        IVideoInputSource source = await generator.CreateAsync(
            (await generator.DiscoverAsync(token)).First(), default);
        using var hub = new VideoFrameHub(); using var shared = new SharedFrameSource(hub);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var receipts = new ConcurrentDictionary<long, long>();
        long produced = 0;
        // Runs on the source's thread. Receipt time is stored before the frame is published, so a
        // probe drawing it can find it; entries 256 sequences old are pruned, e.g. at sequence
        // 1000 keys below 744.
        Action<VideoFrame> frameArrived = frame =>
        {
            receipts[frame.Sequence] = Stopwatch.GetTimestamp();
            Interlocked.Increment(ref produced);
            foreach (long sequence in receipts.Keys.Where(sequence => sequence < frame.Sequence - 256).ToArray())
                receipts.TryRemove(sequence, out _);
            hub.Publish(frame);
        };
        source.FrameArrived += frameArrived;
        var audio = includeEvaluators ? source as IAudioInputSource : null;
        if (audio is not null)
            audio.AudioArrived += shared.Audio.Publish;
        // Within each copy the order is preview, waveform, vectorscope; layout and warm-up both
        // rely on index % 3.
        RealtimeScopeView[] views = Enumerable.Range(0, scopeCopies).SelectMany(_ =>
            new RealtimeScopeView[] { new VideoPreviewView(), new WaveformView(new LumaWaveformMode()),
                new VectorscopeView() }).ToArray();
        IScopeView[] evaluators = includeEvaluators
            ? [new FacesScopeView(), new ShotEvaluatorView()] : [];
        var warmPower = OperationPerformanceCollector.Shared.PowerState;
        // Baseline of end-to-end observation counts per operation at the current power state, so
        // EvaluatorCountsAdvanced can require observations made after this point.
        var warmCounts = includeEvaluators
            ? OperationPerformanceCollector.Shared.Snapshot()
                .Where(summary => summary.Power == warmPower &&
                    summary.Workload.Stage is PerformanceStage.EndToEnd)
                .GroupBy(summary => summary.Workload.Operation)
                .ToDictionary(group => group.Key, group => group.Sum(summary => summary.Count))
            : new Dictionary<string, long>();
        var window = new Window
        {
            Title = "Hardware profile · visible scope benchmark", Width = 1280, Height = 800,
            ShowActivated = false, ShowInTaskbar = false
        };
        window.SetValue(ScopeDisplayRouting.BenchmarkProperty, true);
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new());
        for (int row = 0; row < scopeCopies * 2; row++) grid.RowDefinitions.Add(new());
        for (int index = 0; index < views.Length; index++)
        {
            ScopeGpuSelection.SetAdapter(views[index], adapter);
            views[index].SetSource(shared);
            grid.Children.Add(views[index]);
            // Previews take a copy's first row across both columns; waveform and vectorscope share
            // its second row. E.g. index 4, the second copy's waveform, lands on row 4 / 3 * 2 + 1
            // = 3, column 0.
            System.Windows.Controls.Grid.SetRow(views[index], index / 3 * 2 + (index % 3 == 0 ? 0 : 1));
            System.Windows.Controls.Grid.SetColumn(views[index], index % 3 == 2 ? 1 : 0);
            if (index % 3 == 0) System.Windows.Controls.Grid.SetColumnSpan(views[index], 2);
        }
        if (includeEvaluators)
        {
            // A third column holds the evaluator panel, spanning all scope rows.
            grid.ColumnDefinitions.Add(new());
            var side = new System.Windows.Controls.Grid();
            side.RowDefinitions.Add(new()); side.RowDefinitions.Add(new());
            for (int index = 0; index < evaluators.Length; index++)
            {
                evaluators[index].SetSource(shared);
                side.Children.Add(evaluators[index].Element);
                System.Windows.Controls.Grid.SetRow(evaluators[index].Element, index);
            }
            grid.Children.Add(side);
            System.Windows.Controls.Grid.SetColumn(side, 2);
            System.Windows.Controls.Grid.SetRowSpan(side, scopeCopies * 2);
        }
        window.Content = grid; bool closing = false;
        // closing tells a user closing the window, which cancels the run, apart from the close
        // done during cleanup.
        window.Closed += (_, _) => { if (!closing) lifetime.Cancel(); };
        var probes = new List<Probe>(); var dispatcher = new List<double>();
        long expected = 0, first = 0; bool measuring = false;
        var elapsed = new Stopwatch();
        // The first continueMeasurement call comes after one second of measuring, later ones every
        // half second.
        double nextObservation = 1;
        var frameTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        frameTimer.Tick += (_, _) =>
        {
            long now = Stopwatch.GetTimestamp();
            // Lag is lateness past the 16 ms interval, floored at zero; ticks 25 ms apart record 9
            // ms.
            if (measuring && expected != 0)
                dispatcher.Add(Math.Max(0, Stopwatch.GetElapsedTime(expected, now).TotalMilliseconds - 16));
            expected = now;
            foreach (var probe in probes) probe.Poll();
            if (measuring && continueMeasurement is not null &&
                elapsed.Elapsed.TotalSeconds >= nextObservation)
            {
                nextObservation = elapsed.Elapsed.TotalSeconds + 0.5;
                if (!continueMeasurement(GetMetrics()))
                    lifetime.Cancel();
            }
        };
        Exception? failure = null; PresentationMetrics? result = null;
        try
        {
            var settings = new Dictionary<string, string> { ["format"] = format };
            if (includeEvaluators) settings["pattern"] = "scene-conference";
            await ((IVideoInputConfiguration)source).ApplySettingsAsync(settings);
            // Probes subscribe before the window is shown so LoadContent reaches them and creates
            // the query.
            foreach (var view in views) probes.Add(new(view, receipts));
            window.Show(); DisplayTopology.Position(window, display); window.UpdateLayout();
            await source.StartAsync(lifetime.Token);
            frameTimer.Start();
            var settled = Stopwatch.StartNew();
            // Warm-up needs every probe to have published at least 5 distinct frames and finished
            // 2 GPU queries, plus new evaluator observations, within 20 seconds.
            while (probes.Any(probe => probe.Published < 5 || probe.Completions < 2) ||
                   !EvaluatorCountsAdvanced())
            {
                if (settled.Elapsed > TimeSpan.FromSeconds(20))
                    throw new IOException("The visible scopes or evaluators did not finish warming up on this GPU.");
                await Task.Delay(50, lifetime.Token);
            }
            // Clears warm-up samples; first marks the produced count that publication loss is
            // measured against.
            foreach (var probe in probes) probe.Reset();
            dispatcher.Clear(); measuring = true;
            expected = Stopwatch.GetTimestamp();
            first = Volatile.Read(ref produced);
            elapsed.Start();
            var inferenceTask = inference?.Invoke(lifetime.Token) ?? Task.CompletedTask;
            try
            {
                // Measurement lasts three seconds or as long as inference runs, whichever is
                // longer; elapsed is the rate denominator.
                await Task.WhenAll(inferenceTask, Task.Delay(TimeSpan.FromSeconds(3), lifetime.Token));
                lifetime.Token.ThrowIfCancellationRequested();
                // A layout/topology failure must stop inference too. Waiting for it before
                // cancelling would keep a running Stream session alive after measurement aborts.
                if (window.WindowState == WindowState.Minimized ||
                    DisplayTopology.ForWindow(window) != display ||
                    !DisplayTopology.Read(true).Contains(display))
                    throw new IOException(
                        $"Display configuration changed or the benchmark window moved. " +
                        $"Run the profile again. Expected {display}; current {DisplayTopology.ForWindow(window)}");
                // Every view must have published without error on the requested adapter.
                if (probes.Any(probe => probe.View.OutputSurface.PublicationError is not null ||
                        probe.View.OutputSurface.RenderingAdapterId != adapter))
                    throw new IOException("A scope failed to present on the requested GPU.");
                result = GetMetrics();
            }
            catch (Exception exception) { failure = exception; }
            // Cancelled on success too, stopping inference; its cancellation is swallowed and any
            // earlier failure is rethrown with its original stack.
            lifetime.Cancel();
            try { await inferenceTask; }
            catch (OperationCanceledException) { }
            if (failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            return result!;
        }
        catch (Exception exception) { failure = exception; }
        finally
        {
            // closing is set before Close so the Closed handler does not cancel lifetime.
            frameTimer.Stop(); closing = true; window.Close();
            await source.StopAsync(CancellationToken.None);
            source.FrameArrived -= frameArrived;
            await source.DisposeAsync();
            if (audio is not null)
                audio.AudioArrived -= shared.Audio.Publish;
            foreach (var probe in probes) probe.Dispose();
            foreach (var view in views) { view.SetSource(null); (view as IDisposable)?.Dispose(); }
            foreach (var evaluator in evaluators) { evaluator.SetSource(null); (evaluator as IDisposable)?.Dispose(); }
        }
        // Reached only after the outer catch stored a failure; rethrowing keeps its stack trace.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure!).Throw();
        throw new InvalidOperationException("Unreachable presentation benchmark state");

        // Nearest-rank 95th percentile: for 90 values the index is ceil(85.5) - 1 = 85. An empty
        // list gives infinity, so a probe with no samples reads as worst.
        static double P95(List<double> values) => values.Count == 0 ? double.PositiveInfinity :
            values.Order().ElementAt((int)Math.Ceiling(values.Count * 0.95) - 1);
        // True without evaluators; otherwise both operations must have counts above their
        // baseline.
        bool EvaluatorCountsAdvanced()
        {
            return !includeEvaluators || new[] { "Faces evaluator", "Shot evaluator" }.All(operation =>
                OperationPerformanceCollector.Shared.Snapshot()
                    .Where(summary => summary.Power == warmPower &&
                        summary.Workload.Operation == operation &&
                        summary.Workload.Stage == PerformanceStage.EndToEnd)
                    .Sum(summary => summary.Count) >
                    warmCounts.GetValueOrDefault(operation));
        }
        // Per-probe values are combined worst-first. Loss is 1 - published / frames produced since
        // first, clamped to [0, 1] with a denominator of at least 1; 85 published of 90 produced
        // gives about 0.056.
        PresentationMetrics GetMetrics() => new(
            Elapsed: elapsed.Elapsed.TotalSeconds,
            WorstPublishRate: probes.Min(probe => probe.Published / elapsed.Elapsed.TotalSeconds),
            PublicationLoss: probes.Max(probe => Math.Clamp(1 - probe.Published /
                (double)Math.Max(1, Volatile.Read(ref produced) - first), 0, 1)),
            CadenceIntervalMilliseconds95: probes.Max(probe => P95(probe.Gaps)),
            PublicationAgeMilliseconds95: probes.Max(probe => P95(probe.Ages)),
            DispatcherLagMilliseconds95: P95(dispatcher),
            GpuMilliseconds95: probes.Max(probe => P95(probe.GpuTimes)),
            PublishedTotal: probes.Sum(probe => probe.Published),
            GpuCompletionTotal: probes.Sum(probe => probe.Completions),
            PublicationPath: string.Join(" / ", views.Select(view => view.OutputSurface.PublicationPath).Distinct()))
        {
            // Takes each view's PerformanceText up to its first '•', trimmed.
            RenderingMethods = includeEvaluators
                ? views.Select(view => view.PerformanceText.Split('•')[0].Trim()).ToArray() : null,
            Activity = includeEvaluators ? EvaluatorActivity.Current?.Snapshot() : null
        };
    }
}
