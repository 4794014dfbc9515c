using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Paces scope work on the compositor's frame clock: the pulse runs once per rendered frame on the
/// dispatcher's thread. When no frame has been rendered for a quarter second (for example, while
/// every window is minimised), the fallback is started once so pacing carries on without frames.
/// </summary>
internal sealed class ScopePulse : IDisposable
{
    private readonly Dispatcher dispatcher;
    private readonly Action pulse;
    private readonly Action fallback;
    private readonly DispatcherTimer watchdog;
    private long lastFrame = Stopwatch.GetTimestamp();
    private bool fellBack, disposed;

    internal ScopePulse(Dispatcher dispatcher, Action pulse, Action fallback)
    {
        ArgumentNullException.ThrowIfNull(pulse);
        ArgumentNullException.ThrowIfNull(fallback);
        dispatcher.VerifyAccess();
        this.dispatcher = dispatcher;
        this.pulse = pulse;
        this.fallback = fallback;
        watchdog = new(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        watchdog.Tick += (_, _) =>
        {
            if (fellBack || Stopwatch.GetElapsedTime(lastFrame).TotalMilliseconds < 250) return;
            fellBack = true;
            fallback();
        };
        CompositionTarget.Rendering += Rendered;
        watchdog.Start();
    }

    private void Rendered(object? sender, EventArgs e)
    {
        lastFrame = Stopwatch.GetTimestamp();
        pulse();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        dispatcher.VerifyAccess();
        CompositionTarget.Rendering -= Rendered;
        watchdog.Stop();
    }
}

/// <summary>
/// Asks Windows for 1 ms timer resolution while scopes are paced, so the 4 ms fallback timer and
/// short waits keep their period. Requests are counted; the last release restores the default.
/// </summary>
internal sealed class ScopePerformanceRequest : IDisposable
{
    private static readonly Lock Sync = new();
    private static int active;
    private bool released;

    private ScopePerformanceRequest() { }

    internal static ScopePerformanceRequest Acquire()
    {
        using (Sync.EnterScope())
            if (active++ == 0 && OperatingSystem.IsWindows()) TimeBeginPeriod(1);
        return new();
    }

    public void Dispose()
    {
        using (Sync.EnterScope())
        {
            if (released) return;
            released = true;
            if (--active == 0 && OperatingSystem.IsWindows()) TimeEndPeriod(1);
        }
    }

    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint TimeBeginPeriod(uint period);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint TimeEndPeriod(uint period);
}
