/*
 * Drives scope rendering work on a WPF dispatcher. Callers register ticks through ScopeScheduler,
 * which keeps one ScopeSchedule per dispatcher and starts a pulse source, or a 4 ms Render timer
 * as a fallback, while any entry is registered. Each pulse runs due picture entries synchronously,
 * then posts one analysis admission and, when optional entries exist, one background optional
 * pass. ScopeSchedule holds the entries, their due times and rotating start indices, and RunEntry
 * is the single place that checks readiness and advances due times. Between pulses the scheduler
 * posts an Input-priority callback and skips pulses for up to 32 ms so queued input can run.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

/// <summary>Dependency-resolution labels and attached properties for scope evaluators/publishers.</summary>
public static class ScopeScheduling
{
    /// <summary>Declares a publisher's current path as preferred live analysis while keeping every live publisher active.</summary>
    public static readonly DependencyProperty IsPreferredProperty = DependencyProperty.RegisterAttached("IsPreferred", typeof(bool), typeof(ScopeScheduling), new PropertyMetadata(false));
    public static bool GetIsPreferred(DependencyObject element) => (bool)element.GetValue(IsPreferredProperty);
    public static void SetIsPreferred(DependencyObject element, bool value) => element.SetValue(IsPreferredProperty, value);
    /// <summary>Reference GPU publication-pool depth (0:evaluator,1:renderer,2:presentation).</summary>
    internal static int PublicationBitmapCount { get; set; } = 3;
    internal static int GpuAnalysisDepth { get; set; } = 1;
    internal static bool OverlapGpuPreparation { get; set; } = true;
    internal static bool MapBeforeBitmapLock { get; set; } = true;
    internal static bool RotatePublicationBitmaps { get; set; }
    internal static bool FrozenBitmapPublication { get; set; }
    internal static bool CompositionBitmapPublication { get; set; }
    /// <summary>Reference live-evaluator admission priority for a launcher trial.</summary>
    internal static readonly DispatcherPriority AdmissionPriority = Core.DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_BACKGROUND_ADMISSION") == "1" ? DispatcherPriority.Background : DispatcherPriority.Render;
    /// <summary>
    /// When the AppContext switch is defined, it wins over the environment variable, even if the
    /// switch is false.
    /// </summary>
    internal static bool CoordinatedEvaluators => AppContext.TryGetSwitch("BroadcastMonitor.CoordinatedEvaluators", out bool enabled) ? enabled : Environment.GetEnvironmentVariable("BROADCASTMONITOR_COORDINATED_EVALUATORS") == "1";
    /// <summary>
    /// False unless the switch is defined and true; RegisterOptional passes its negation as
    /// skipBusyPeriods.
    /// </summary>
    internal static bool RetryBusyEvaluators => AppContext.TryGetSwitch("BroadcastMonitor.RetryBusyEvaluators", out bool enabled) && enabled;
}

/// <summary>Evenly phases picture publishers, then admits indivisible analysis work a small amount at a time.</summary>
internal sealed class ScopeScheduler
{
    /// <summary>Keyed by dispatcher so each UI thread shares one scheduler.</summary>
    private static readonly ConditionalWeakTable<Dispatcher, ScopeScheduler> Schedulers = new();
    /// <summary>
    /// Runs due pictures immediately, outside a pulse. Does nothing when no entry was ever
    /// registered on this dispatcher, when called reentrantly from a picture tick, or during
    /// shutdown. Unlike RunPulse, it neither arms the input yield nor posts analysis.
    /// </summary>
    internal static void PrioritizePictures(Dispatcher dispatcher)
    {
        dispatcher.VerifyAccess();
        if (!Schedulers.TryGetValue(dispatcher, out ScopeScheduler? scheduler)
            || scheduler.prioritizingPictures || dispatcher.HasShutdownStarted) return;
        // Serve already-due pictures without first stealing a token from the spacing-only nodes in the same pulse.
        scheduler.prioritizingPictures = true;
        long started = ScopeUiWork.Start();
        try { scheduler.schedule.RunPictures(scheduler.clock.Elapsed.TotalSeconds); }
        finally
        {
            scheduler.prioritizingPictures = false;
            if (started != 0) ScopeUiWork.End("picture-priority", started);
        }
    }
    internal static IDisposable Register(Dispatcher dispatcher, Action tick, bool picture, double framesPerSecond = 60,
        Func<bool>? ready = null, Func<bool>? preferred = null, bool highestPicture = false)
    {
        // GetValue creates the scheduler on first use for this dispatcher, and the weak table lets
        // it be collected along with the dispatcher.
        ScopeScheduler scheduler = Schedulers.GetValue(dispatcher, static value => new ScopeScheduler(value));
        return scheduler.Attach(scheduler.schedule.Add(tick, picture, framesPerSecond, ready, preferred, highestPicture));
    }
    /// <summary>Registers an independent low-rate evaluator that skips periods in which it is busy.</summary>
    internal static IDisposable RegisterOptional(Dispatcher dispatcher, Action tick, double framesPerSecond = 10,
        Func<bool>? ready = null)
    {
        ScopeScheduler scheduler = Schedulers.GetValue(dispatcher, static value => new ScopeScheduler(value));
        // The first due time of an optional entry comes from the shared clock, so its phase lines
        // up with the times later passed to RunOptional.
        return scheduler.Attach(scheduler.schedule.AddOptional(tick, framesPerSecond, ready, scheduler.clock.Elapsed.TotalSeconds,
            !ScopeScheduling.RetryBusyEvaluators));
    }
    /// <summary>
    /// Called after the entry was added, so a Count of 1 means the schedule just went from empty to
    /// non-empty and the pulse must start; this also re-arms after a full teardown. If ScopePulse
    /// cannot be constructed, the DispatcherTimer drives RunPulse instead. Disposing the returned
    /// registration removes the entry and, once none remain, releases the pulse, the timer and the
    /// performance request.
    /// </summary>
    private IDisposable Attach(IDisposable entry)
    {
        if (schedule.Count == 1)
        {
            performanceRequest = ScopePerformanceRequest.Acquire();
            try { pulse = new ScopePulse(dispatcher, RunPulse, timer.Start); }
            catch (Exception) { timer.Start(); }
        }
        return new Registration(() =>
        {
            entry.Dispose();
            if (schedule.Count != 0) return;
            pulse?.Dispose();
            pulse = null;
            timer.Stop();
            performanceRequest?.Dispose();
            performanceRequest = null;
        });
    }
    private readonly DispatcherTimer timer;
    private ScopePulse? pulse;
    private ScopePerformanceRequest? performanceRequest;
    private readonly Dispatcher dispatcher;
    private readonly Action analysisTick;
    /// <summary>
    /// analysisPosted and optionalPosted keep at most one admission of each kind queued;
    /// prioritizingPictures blocks reentry into PrioritizePictures.
    /// </summary>
    private bool analysisPosted, prioritizingPictures, optionalPosted;
    private readonly Action optionalTick;
    /// <summary>
    /// yieldingToInput stays set from a pulse until the Input-priority resumeAdmission runs;
    /// inputYieldDeadline, in clock seconds, caps how long pulses are skipped in the meantime.
    /// </summary>
    private bool yieldingToInput;
    private double inputYieldDeadline;
    private readonly Action resumeAdmission;
    /// <summary>
    /// The work clock returns Stopwatch timestamps, which match the units of the schedule's tick
    /// budget.
    /// </summary>
    private readonly ScopeSchedule schedule = new(() => Stopwatch.GetTimestamp());
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private ScopeScheduler(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        optionalTick = () => { try { schedule.RunOptional(clock.Elapsed.TotalSeconds); } finally { optionalPosted = false; } };
        resumeAdmission = () => yieldingToInput = false;
        analysisTick = () =>
        {
            long started = ScopeUiWork.Start();
            try { schedule.RunAnalysis(clock.Elapsed.TotalSeconds); }
            finally { analysisPosted = false; inputYieldDeadline = clock.Elapsed.TotalSeconds + 0.032; ScopeUiWork.End("analysis-admission", started); }
        };
        // Started only through the fallback in Attach or through the timer.Start callback handed
        // to ScopePulse.
        timer = new(DispatcherPriority.Render, dispatcher) { Interval = TimeSpan.FromMilliseconds(4) };
        timer.Tick += (_, _) => RunPulse();
        // Shutdown releases the pulse resources without removing entries; RunPulse and
        // PrioritizePictures also check HasShutdownStarted.
        dispatcher.ShutdownStarted += (_, _) => { pulse?.Dispose(); pulse = null; timer.Stop(); performanceRequest?.Dispose(); performanceRequest = null; };
    }
    /// <summary>
    /// A pulse is skipped while a previous one is still yielding to input and less than 32 ms have
    /// passed since the last picture or analysis run. Once the deadline passes, pictures run even
    /// if input has not been serviced. Example: pictures finish at 1.000 s, so a pulse at 1.020 s
    /// is skipped, while one at 1.033 s proceeds.
    /// </summary>
    private void RunPulse()
    {
        if ((yieldingToInput && clock.Elapsed.TotalSeconds < inputYieldDeadline)
            || schedule.Count == 0 || dispatcher.HasShutdownStarted) return;
        if (!yieldingToInput)
        {
            yieldingToInput = true;
            // Input priority is below Render, so this callback runs only after the dispatcher has
            // drained higher-priority work, and that is when the yield ends.
            dispatcher.BeginInvoke(DispatcherPriority.Input, resumeAdmission);
        }
        long pictureStarted = ScopeUiWork.Start();
        try { schedule.RunPictures(clock.Elapsed.TotalSeconds); }
        finally { inputYieldDeadline = clock.Elapsed.TotalSeconds + 0.032; ScopeUiWork.End("picture-admission", pictureStarted); }
        // If an analysis admission is still queued, nothing new is posted, including the optional
        // pass.
        if (analysisPosted || schedule.Count == 0 || dispatcher.HasShutdownStarted) return;
        analysisPosted = true;
        dispatcher.BeginInvoke(ScopeScheduling.AdmissionPriority, analysisTick);
        if (!optionalPosted && schedule.HasOptional)
        {
            optionalPosted = true;
            // Optional evaluators run at Background priority, after input and Render-priority
            // analysis.
            dispatcher.BeginInvoke(DispatcherPriority.Background, optionalTick);
        }
    }
    private sealed class Registration(Action remove) : IDisposable
    {
        /// <summary>
        /// Exchange makes removal run once, even if Dispose is called repeatedly or from several
        /// threads.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref remove, null)?.Invoke();
    }
}

/// <summary>Admits every due picture publisher before a bounded, rotating pass over live analysis evaluators.</summary>
/// <remarks>Picture passes are isolated and can yield before published data exists. Analysis nodes evaluate every tick;
/// within an admission the start rotates, work stops at the elapsed-time boundary, and rejected nodes keep due times.</remarks>
internal sealed class ScopeSchedule
{
    /// <summary>Uniform entries sharing one timer. The Boolean identifies picture publishers.</summary>
    private sealed class Entry(Action tick, bool picture, double framesPerSecond, Func<bool>? ready,
        Func<bool>? preferred, bool highestPicture, Action<Entry> remove) : IDisposable
    {
        private readonly Action<Entry> remove = remove;
        internal readonly Action Tick = tick;
        internal readonly Func<bool>? Ready = ready, Preferred = preferred;
        internal readonly bool Picture = picture, HighestPicture = highestPicture;
        /// <summary>
        /// Due is in schedule seconds and starts at 0, so a new non-optional entry is due on its
        /// first pass.
        /// </summary>
        internal double Due;
        internal readonly double FramesPerSecond = framesPerSecond;
        internal bool Removed;
        /// <summary>
        /// Only AddOptional sets these; SkipBusyPeriods switches RunEntry from catch-up timing to
        /// skip timing.
        /// </summary>
        internal bool Optional, SkipBusyPeriods;
        public void Dispose()
        {
            if (Removed) return;
            Removed = true;
            remove(this);
        }
    }
    private readonly Func<long>? workClock;
    private readonly long budgetTicks;
    private readonly List<Entry> entries = [];
    /// <summary>
    /// snapshot is rebuilt on every add and remove, so a pass iterating it is unaffected when a
    /// tick disposes an entry; the Removed flag stops that entry from ticking.
    /// </summary>
    private Entry[] snapshot = [];
    /// <summary>
    /// Rotating start indices for the analysis and optional passes, and the registration count used
    /// to phase optional entries.
    /// </summary>
    private int next, optionalNext, optionalOrdinal;
    public ScopeSchedule(Func<long>? workClock = null, double budgetMilliseconds = 3)
    {
        this.workClock = workClock;
        // Converts milliseconds to Stopwatch ticks; the default 3 ms gives 3 * Frequency / 1000.
        budgetTicks = (long)(budgetMilliseconds * Stopwatch.Frequency / 1000);
    }
    internal int Count => entries.Count;
    internal bool HasOptional => snapshot.Any(entry => entry.Optional);
    internal IDisposable Add(Action tick, bool picture, double framesPerSecond = 60, Func<bool>? ready = null,
        Func<bool>? preferred = null, bool highestPicture = false)
    {
        ArgumentNullException.ThrowIfNull(tick);
        // Rejects NaN, infinities, zero and negative rates, since RunEntry divides by the rate.
        if (!double.IsFinite(framesPerSecond)) throw new ArgumentOutOfRangeException(nameof(framesPerSecond));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(framesPerSecond, 0);
        Entry entry = new(tick, picture, framesPerSecond, ready, preferred, highestPicture, value =>
        {
            entries.Remove(value);
            snapshot = [.. entries];
        });
        entries.Add(entry);
        snapshot = [.. entries];
        return entry;
    }
    internal IDisposable AddOptional(Action tick, double framesPerSecond, Func<bool>? ready = null, double now = 0,
        bool skipBusyPeriods = true)
    {
        if (!double.IsFinite(now) || now < 0) throw new ArgumentOutOfRangeException(nameof(now));
        Entry entry = (Entry)Add(tick, false, framesPerSecond, ready);
        entry.Optional = true;
        entry.SkipBusyPeriods = skipBusyPeriods;
        // The low 4 bits of the registration count are bit-reversed, so successive optional
        // entries take phases 0, 0.5, 0.25, 0.75 and so on of a period, spreading them apart; the
        // 17th entry reuses phase 0.
        int ordinal = optionalOrdinal++ & 15, reversed = 0;
        for (int bit = 0; bit < 4; bit++) { reversed = (reversed << 1) | (ordinal & 1); ordinal >>= 1; }
        double phase = reversed / 16.0;
        // Gives the first due time at or after now on a grid offset by the phase. For now 1.23 s,
        // 10 per second and phase 0.5: ceil(12.3 - 0.5) = 12, then (12 + 0.5) / 10 = 1.25 s.
        entry.Due = (Math.Ceiling(now * framesPerSecond - phase) + phase) / framesPerSecond;
        return entry;
    }
    /// <summary>
    /// Ticks at most one optional entry per call, starting after the last one that ran; entries
    /// that are not due or not ready are passed over.
    /// </summary>
    internal void RunOptional(double now)
    {
        Entry[] entries = snapshot;
        if (entries.Length == 0) return;
        int first = optionalNext % entries.Length;
        for (int offset = 0; offset < entries.Length; offset++)
        {
            int index = (first + offset) % entries.Length;
            Entry entry = entries[index];
            if (!entry.Optional || !RunEntry(entry, now)) continue;
            optionalNext = (index + 1) % entries.Length;
            return;
        }
    }
    internal void Run(double now)
    {
        RunPictures(now);
        RunAnalysis(now);
    }
    /// <summary>
    /// Four passes order picture ticks: highest preferred, remaining highest, other preferred, then
    /// the rest. An entry that ran in an earlier pass has its Due moved past now, so it is not run
    /// twice.
    /// </summary>
    internal void RunPictures(double now)
    {
        foreach (Entry entry in snapshot)
            if (entry.Picture && entry.HighestPicture
                && (entry.Preferred?.Invoke() ?? false)) RunEntry(entry, now);
        foreach (Entry entry in snapshot) if (entry.Picture && entry.HighestPicture) RunEntry(entry, now);
        foreach (Entry entry in snapshot)
            if (entry.Picture && !entry.HighestPicture
                && (entry.Preferred?.Invoke() ?? false)) RunEntry(entry, now);
        foreach (Entry entry in snapshot) if (entry.Picture && !entry.HighestPicture) RunEntry(entry, now);
    }
    /// <summary>
    /// Preferred evaluators run first, outside the rotation. Then entries are visited starting at
    /// next, and the pass stops right after the entry whose tick brings elapsed work to the budget,
    /// resuming later with its successor. next is advanced by one beforehand so that a pass that
    /// runs everything still rotates. Without a work clock, all due entries run.
    /// </summary>
    internal void RunAnalysis(double now)
    {
        Entry[] entries = snapshot;
        if (entries.Length == 0) return;
        int first = next % entries.Length;
        long started = workClock?.Invoke() ?? 0;
        next = (first + 1) % entries.Length;
        // Budget time is measured from before this loop, so preferred work counts toward the
        // budget, but the budget never stops this loop.
        foreach (Entry entry in entries) if (!entry.Picture && !entry.Optional && (entry.Preferred?.Invoke() ?? false)) RunEntry(entry, now);
        for (int offset = 0; offset < entries.Length; offset++)
        {
            Entry entry = entries[(first + offset) % entries.Length];
            if (entry.Picture || entry.Optional || !RunEntry(entry, now)
                || workClock is null || workClock() - started < budgetTicks) continue;
            next = (first + offset + 1) % entries.Length;
            return;
        }
    }
    /// <summary>
    /// Returns true only when the tick ran. The second Removed check comes after Ready because
    /// Ready can dispose the entry.
    /// </summary>
    private static bool RunEntry(Entry entry, double now)
    {
        if (entry.Removed || now < entry.Due) return false;
        bool ready = entry.Ready?.Invoke() ?? true;
        if (entry.Removed) return false;
        // A busy catch-up entry keeps its due time and is retried on the next pass.
        if (!ready && !entry.SkipBusyPeriods) return false;
        // Skip mode schedules one period after now. Catch-up mode stays on the entry's grid and
        // jumps to the first slot after now: with Due 1.00 s, 10 per second and now 1.25 s,
        // floor(2.5) + 1 = 3 periods, so Due becomes 1.30 s.
        entry.Due = entry.SkipBusyPeriods ? now + 1 / entry.FramesPerSecond
            : entry.Due + (Math.Floor((now - entry.Due) * entry.FramesPerSecond) + 1) / entry.FramesPerSecond;
        // A busy skip-mode entry gives up this period.
        if (!ready) return false;
        entry.Tick();
        return true;
    }
}
