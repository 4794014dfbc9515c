/*
 * Hosts a scope view on its own STA thread with a private WPF dispatcher, lays it out in a hidden
 * off-screen window and polls it every 16 ms to capture output frames for callers on other
 * threads. Callers push Configuration records through Update, and each timer tick takes the newest
 * one, applies only what differs from the current one, then captures a GPU frame or a CPU frame
 * plus an overlay. Frames are published under the sync lock and handed out through Acquire by the
 * Capture methods, while Revision, Error and the statistics are read without the lock. Dispose
 * flags the renderer, posts the stop action to the dispatcher and joins the thread, whose finally
 * block tears down the view, window, capture and frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class OffscreenScopeRenderer : IDisposable
{
    /// <summary>
    /// Inherited attached flag set on the host Border, so any element placed under it reads true
    /// through IsOffscreen.
    /// </summary>
    internal static readonly DependencyProperty OffscreenProperty = DependencyProperty.RegisterAttached(
        "Offscreen", typeof(bool), typeof(OffscreenScopeRenderer),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// unchecked is required because this bit pattern does not fit in a positive int.
    /// </summary>
    private const int PopupWindowStyle = unchecked((int)0x80000000);

    /// <summary>
    /// Guards disposed and the three published frame fields; pending is swapped with Interlocked
    /// instead.
    /// </summary>
    private readonly Lock sync = new();
    private readonly bool forceCpuCapture;
    private readonly Thread thread;
    private readonly TaskCompletionSource<Dispatcher> ready;
    /// <summary>
    /// Newest configuration the render thread has not applied yet; only the latest one survives,
    /// because Update disposes any unapplied predecessor.
    /// </summary>
    private Configuration? pending;
    private ScopeFrame? latestCpu;
    private ScopeFrame? latestOverlay;
    private GpuScopeFrame? latestGpu;
    private bool disposed;
    /// <summary>
    /// Bumped only when a tick publishes a CPU frame or a different GPU frame reference, so callers
    /// can compare values to detect new output.
    /// </summary>
    private long revision;
    /// <summary>
    /// Last failure text; cleanup failures are appended to it rather than replacing it.
    /// </summary>
    private string? error;
    private string? performance;
    private AudioScopeStatistics? audioStatistics;
    private Action? requestStop;
    private GpuQueueStatistics? gpuQueueStatistics;

    internal static bool IsOffscreen(DependencyObject element) => (bool)element.GetValue(OffscreenProperty);

    public long Revision => Interlocked.Read(in revision);

    public string? Error => Volatile.Read(in error);

    public string? Performance => Volatile.Read(in performance);

    public AudioScopeStatistics? AudioStatistics => Volatile.Read(in audioStatistics);

    public GpuQueueStatistics? GpuQueueStatistics => Volatile.Read(in gpuQueueStatistics);

    /// <summary>
    /// The thread starts at once, so the first tick can run before the constructor's caller
    /// continues; waitForContent holds capture back until the view has shown real content.
    /// </summary>
    public OffscreenScopeRenderer(Func<IScopeView> create, Configuration configuration, bool waitForContent = false)
    {
        forceCpuCapture = AppContext.TryGetSwitch("BroadcastMonitor.CpuOutputCapture", out bool enabled) && enabled;
        // Continuations are kept off the render thread when the dispatcher is published.
        ready = new TaskCompletionSource<Dispatcher>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first tick finds this with current still null, so Apply pushes every setting.
        pending = configuration;
        thread = new Thread(() => Run(create, waitForContent))
        {
            IsBackground = true,
            Name = "Scope output renderer"
        };
        // WPF dispatchers and visuals require a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Takes ownership of configuration: after disposal it is disposed at once; otherwise it
    /// replaces pending. Two Updates between ticks mean the first is disposed unapplied and only
    /// the second reaches the view.
    /// </summary>
    public void Update(Configuration configuration)
    {
        lock (sync)
        {
            if (disposed)
            {
                configuration.Dispose();
                return;
            }

            Interlocked.Exchange(ref pending, configuration)?.Dispose();
        }
    }

    /// <summary>
    /// Both frames are read under one lock, so they come from the same publication; either is null
    /// until a tick has published one.
    /// </summary>
    public ScopeFrame? Capture(out GpuScopeFrame? gpu)
    {
        lock (sync)
        {
            gpu = latestGpu?.Acquire();
            return latestCpu?.Acquire();
        }
    }

    public ScopeFrame? Capture(out GpuScopeFrame? gpu, out ScopeFrame? overlay)
    {
        lock (sync)
        {
            gpu = latestGpu?.Acquire();
            overlay = latestOverlay?.Acquire();
            return latestCpu?.Acquire();
        }
    }

    public ScopeFrame? CaptureOverlay()
    {
        lock (sync)
        {
            return latestOverlay?.Acquire();
        }
    }

    /// <summary>
    /// Drops the published frames without touching revision; the next successful tick publishes
    /// fresh ones.
    /// </summary>
    public void Reset()
    {
        lock (sync)
        {
            ClearImages();
        }
    }

    /// <summary>
    /// Callers must hold sync. Fields are nulled before release, so a throwing Dispose leaves no
    /// released frame reachable.
    /// </summary>
    private void ClearImages()
    {
        var cpu = latestCpu;
        var overlay = latestOverlay;
        var gpu = latestGpu;
        latestCpu = latestOverlay = null;
        latestGpu = null;
        ReleaseImages(cpu, gpu, overlay);
    }

    /// <summary>
    /// Each frame is disposed even if an earlier one throws; all failures are then raised together.
    /// </summary>
    private static void ReleaseImages(ScopeFrame? cpu, GpuScopeFrame? gpu, ScopeFrame? overlay)
    {
        List<Exception>? errors = null;
        try
        {
            cpu?.Dispose();
        }
        catch (Exception exception)
        {
            (errors ??= new List<Exception>()).Add(exception);
        }

        try
        {
            gpu?.Dispose();
        }
        catch (Exception exception)
        {
            (errors ??= new List<Exception>()).Add(exception);
        }

        try
        {
            overlay?.Dispose();
        }
        catch (Exception exception)
        {
            (errors ??= new List<Exception>()).Add(exception);
        }

        if (errors != null)
        {
            throw new AggregateException("Could not release scope output images.", errors);
        }
    }

    private static void AttemptCleanup(Action cleanup, List<Exception> errors)
    {
        try
        {
            cleanup();
        }
        catch (Exception exception)
        {
            errors.Add(exception);
        }
    }

    /// <summary>
    /// Appends to any earlier error so a tick failure is not lost behind cleanup failures.
    /// </summary>
    private void ReportCleanupErrors(List<Exception> errors)
    {
        if (errors.Count == 0)
        {
            return;
        }

        string? previous = Error;
        string report = new AggregateException("Scope output cleanup failed.", errors).ToString();
        Volatile.Write(ref error, previous == null ? report : previous + Environment.NewLine + report);
    }

    /// <summary>
    /// Equal only with the same count and every key of first mapping to an equal string in second;
    /// {a:1} and {a:1,b:2} differ by count alone.
    /// </summary>
    private static bool SameSettings(IReadOnlyDictionary<string, string> first, IReadOnlyDictionary<string, string> second) =>
        first.Count == second.Count &&
        first.All(item => second.TryGetValue(item.Key, out var value) && value == item.Value);

    /// <summary>
    /// Pushes only what changed from current, or everything when current is null. Sources and
    /// playback are compared by reference, so an equal but new object is still reapplied.
    /// </summary>
    private static void Apply(IScopeView view, Border host, Configuration next, Configuration? current)
    {
        if (current is null || next.Adapter != current.Adapter)
        {
            ScopeGpuSelection.SetAdapter(view.Element, next.Adapter);
        }

        if (current is null || !ReferenceEquals(current.Source, next.Source))
        {
            view.SetSource(next.Source);
        }

        if (view is IComparisonScope comparison &&
            (current is null || !ReferenceEquals(current.SecondSource, next.SecondSource)))
        {
            comparison.SetSecondSource(next.SecondSource);
        }

        if (view is ISeparateAudioScope audio &&
            (current is null || !ReferenceEquals(current.AudioSource, next.AudioSource)))
        {
            audio.SetAudioSource(next.AudioSource);
        }

        if (view is IPlaybackScope playback &&
            (current is null || !ReferenceEquals(current.Playback, next.Playback)))
        {
            playback.SetPlayback(next.Playback);
        }

        if (current is null || !SameSettings(current.Settings, next.Settings))
        {
            ScopeReferenceSupport.Restore(view, next.Settings);
        }

        // State is applied on every configuration, changed or not.
        next.State.Apply(view);
        if (current is null || current.Suspended != next.Suspended)
        {
            view.SetDisplaySuspended(next.Suspended);
        }

        if (current is null || next.Width != current.Width || next.Height != current.Height)
        {
            // The host Border gets the same size so the explicit layout in the tick matches the
            // output resolution.
            view.SetOutputResolution(next.Width, next.Height);
            host.Width = next.Width;
            host.Height = next.Height;
        }
    }

    /// <summary>
    /// Body of the render thread: builds the view and off-screen host, runs the dispatcher loop
    /// until requestStop shuts it down, then tears everything down.
    /// </summary>
    private void Run(Func<IScopeView> create, bool waitForContent)
    {
        using var performanceRequest = ScopePerformanceRequest.Acquire();
        bool collectStatistics = SignalPathTrace.Enabled ||
            AppContext.TryGetSwitch("BroadcastMonitor.ScopeStatistics", out bool enabled) && enabled;
        IScopeView? view = null;
        HwndSource? presentation = null;
        ScopeOutputCapture? capture = null;
        DispatcherTimer? timer = null;
        Configuration? current = null;
        Border? host = null;
        bool contentReady = false;
        Dispatcher? dispatcher = null;
        bool running = false;
        try
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            // Records the failure, marks it handled so the loop keeps running, and stops further
            // ticks.
            dispatcher.UnhandledException += (_, args) =>
            {
                Volatile.Write(ref error, args.Exception.ToString());
                args.Handled = true;
                timer?.Stop();
            };
            // Lets the awaits in requestStop resume on this dispatcher thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
            view = create();
            // Only these view types gate on FrameReady; contentReady stays false until the first
            // one fires.
            if (waitForContent && view is FacesScopeView or ShotEvaluatorView or AudioScopeView or AvSyncView)
            {
                view.FrameReady += _ => contentReady = true;
            }

            host = new Border
            {
                Child = view.Element,
                Visibility = Visibility.Hidden,
                IsHitTestVisible = false
            };
            host.SetValue(OffscreenProperty, true);
            // A 1×1 popup far off screen gives the visual tree a presentation source without
            // showing anything.
            presentation = new HwndSource(new HwndSourceParameters("Scope output host")
            {
                WindowStyle = PopupWindowStyle,
                PositionX = -32000,
                PositionY = -32000,
                Width = 1,
                Height = 1
            });
            capture = new ScopeOutputCapture(view);
            view.SetOutputEnabled(true);
            timer = new DispatcherTimer(ScopeScheduling.AdmissionPriority)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            // Each tick applies pending configuration, refreshes statistics, lays out the host and
            // publishes a new frame; any exception records Error and stops the timer for good.
            timer.Tick += (_, _) =>
            {
                try
                {
                    var next = Interlocked.Exchange(ref pending, null);
                    if (next is not null)
                    {
                        try
                        {
                            // Measured before current is replaced; the first configuration always
                            // counts as a resize.
                            bool resized = current is null || next.Width != current.Width || next.Height != current.Height;
                            Apply(view, host, next, current);
                            if (resized)
                            {
                                capture.Dispose();
                            }

                            // The old configuration is disposed only after Apply succeeded;
                            // nulling next leaves the finally to dispose it only when Apply threw.
                            current?.Dispose();
                            current = next;
                            next = null;
                        }
                        finally
                        {
                            next?.Dispose();
                        }
                    }

                    // Nothing is measured or captured until a configuration has been applied.
                    if (current is null)
                    {
                        return;
                    }

                    Volatile.Write(ref performance, view.PerformanceText);
                    Volatile.Write(ref gpuQueueStatistics, ScopeSnapshot.GetGpuQueueStatistics(view));
                    if (collectStatistics && view is AudioScopeView audioView)
                    {
                        Volatile.Write(ref audioStatistics, audioView.CaptureStatistics());
                    }

                    // The root visual is attached lazily on the first tick that has a
                    // configuration.
                    presentation.RootVisual ??= host;
                    // Explicit layout at the configured size, because the 1×1 hidden window would
                    // not size the host.
                    host.Measure(new Size(current.Width, current.Height));
                    host.Arrange(new Rect(0, 0, current.Width, current.Height));
                    host.UpdateLayout();
                    // Realtime views wait until they have presented metadata for a frame.
                    if (waitForContent && view is RealtimeScopeView realtime && realtime.PresentedMetadata is null)
                    {
                        return;
                    }

                    if (waitForContent && view is FacesScopeView or ShotEvaluatorView or AudioScopeView or AvSyncView &&
                        !contentReady)
                    {
                        return;
                    }

                    // GPU capture is used when supported unless the CPU switch forces the CPU
                    // path, so at most one of gpu and cpu is set.
                    bool useGpu = capture.SupportsGpu && !forceCpuCapture;
                    GpuScopeFrame? gpu = useGpu ? capture.CaptureGpu() : null;
                    ScopeFrame? cpu = null;
                    ScopeFrame? overlay = null;
                    try
                    {
                        if (!useGpu)
                        {
                            cpu = capture.Capture(current.Width, current.Height);
                        }

                        if (gpu is null && cpu is null)
                        {
                            return;
                        }

                        // The overlay matches the dimensions of whichever frame was captured.
                        overlay = capture.CaptureOverlay(gpu?.Width ?? cpu!.Width, gpu?.Height ?? cpu!.Height);
                        lock (sync)
                        {
                            // After Dispose nothing is published; the finally releases the
                            // unpublished frames.
                            if (disposed)
                            {
                                return;
                            }

                            // A tick that gets back the same GPU reference and no CPU frame leaves
                            // revision unchanged.
                            bool changed = !ReferenceEquals(latestGpu, gpu) || cpu is not null;
                            ClearImages();
                            latestCpu = cpu;
                            // Nulling each local transfers ownership to the fields, so the finally
                            // releases only what was not published.
                            cpu = null;
                            latestGpu = gpu;
                            gpu = null;
                            latestOverlay = overlay;
                            overlay = null;
                            if (changed)
                            {
                                Interlocked.Increment(ref revision);
                            }
                        }
                    }
                    finally
                    {
                        ReleaseImages(cpu, gpu, overlay);
                    }
                }
                catch (Exception exception)
                {
                    Volatile.Write(ref error, exception.ToString());
                    timer.Stop();
                }
            };
            // Runs on the render thread when Dispose posts it: stops the timer, suspends and
            // detaches the view, polls every 1 ms until a realtime view has no render work, then
            // shuts down the dispatcher so Dispatcher.Run returns.
            requestStop = async () =>
            {
                var errors = new List<Exception>();
                try
                {
                    AttemptCleanup(timer.Stop, errors);
                    AttemptCleanup(() => view.SetDisplaySuspended(true), errors);
                    AttemptCleanup(() => view.SetSource(null), errors);
                    while (view is RealtimeScopeView realtime && realtime.HasRenderWork)
                    {
                        await Task.Delay(1);
                    }
                }
                catch (Exception exception)
                {
                    errors.Add(exception);
                }
                finally
                {
                    ReportCleanupErrors(errors);
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
                }
            };
            // ready is set only after requestStop is assigned, so Dispose never posts a null
            // action.
            timer.Start();
            ready.TrySetResult(dispatcher);
            running = true;
            Dispatcher.Run();
        }
        catch (Exception exception)
        {
            Volatile.Write(ref error, exception.ToString());
            // Faults ready, so Dispose's wait throws and that exception is swallowed there.
            ready.TrySetException(exception);
        }
        finally
        {
            // Teardown runs whether startup failed or the loop ended; each step is isolated so one
            // failure does not skip the rest.
            var errors = new List<Exception>();
            AttemptCleanup(() => timer?.Stop(), errors);
            AttemptCleanup(() => view?.SetDisplaySuspended(true), errors);
            AttemptCleanup(() => view?.SetOutputEnabled(false), errors);
            AttemptCleanup(() => view?.SetSource(null), errors);
            if (view is ISeparateAudioScope audio)
            {
                AttemptCleanup(() => audio.SetAudioSource(null), errors);
            }

            if (view is IComparisonScope comparison)
            {
                AttemptCleanup(() => comparison.SetSecondSource(null), errors);
            }

            if (view is IPlaybackScope clock)
            {
                AttemptCleanup(() => clock.SetPlayback(null), errors);
            }

            if (host is not null)
            {
                // Offscreen surfaces are released while the host still holds the view.
                AttemptCleanup(() => ReleaseSurfaces(host, errors), errors);
                AttemptCleanup(() => host.Child = null, errors);
            }

            AttemptCleanup(() => presentation?.Dispose(), errors);
            AttemptCleanup(() => (view as IDisposable)?.Dispose(), errors);
            AttemptCleanup(() => capture?.Dispose(), errors);
            AttemptCleanup(() => current?.Dispose(), errors);
            AttemptCleanup(() => Interlocked.Exchange(ref pending, null)?.Dispose(), errors);
            AttemptCleanup(() =>
            {
                lock (sync)
                {
                    ClearImages();
                }
            }, errors);
            // When startup failed before Dispatcher.Run, the shutdown is queued and pumped here so
            // the dispatcher finishes.
            if (!running && dispatcher is not null && !dispatcher.HasShutdownFinished)
            {
                AttemptCleanup(() =>
                {
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
                    Dispatcher.Run();
                }, errors);
            }

            ReportCleanupErrors(errors);
        }
    }

    /// <summary>
    /// Depth-first: children are released before the element, and each child is isolated so one
    /// failure does not stop its siblings.
    /// </summary>
    private static void ReleaseSurfaces(DependencyObject element, List<Exception> errors)
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            AttemptCleanup(() => ReleaseSurfaces(VisualTreeHelper.GetChild(element, index), errors), errors);
        }

        if (element is PhysicalDrawingSurface surface)
        {
            AttemptCleanup(surface.ReleaseOffscreenResources, errors);
        }
    }

    /// <summary>
    /// Idempotent; the flag is set under the lock so Update and tick publishing stop first. Blocks
    /// until startup finishes and the thread exits, so calling it on the render thread would never
    /// return.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        try
        {
            ready.Task.GetAwaiter().GetResult().BeginInvoke(DispatcherPriority.Send, requestStop);
        }
        catch
        {
        }

        thread.Join();
    }

    /// <summary>
    /// Immutable snapshot of everything the view needs; disposing it disposes only State, not the
    /// sources or playback it references.
    /// </summary>
    public sealed record Configuration(
        int Width,
        int Height,
        string? Adapter,
        SharedFrameSource? Source,
        SharedFrameSource? SecondSource,
        SharedFrameSource? AudioSource,
        IVideoPlayback? Playback,
        IReadOnlyDictionary<string, string> Settings,
        ScopeOutputState State,
        bool Suspended) : IDisposable
    {
        public void Dispose() => State.Dispose();
    }
}
