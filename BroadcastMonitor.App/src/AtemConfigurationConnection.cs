/*
 * Keeps at most one switcher session for the configuration screen. ConnectAsync checks the address
 * and starts a background attempt, ConnectCoreAsync opens the session and installs it only while
 * that attempt is still current, and StopAsync tears everything down. All mutable fields are read
 * and written under one lock, and Changed subscribers are notified outside it. The attempt's
 * cancellation source identifies which attempt is live, so after a stop or a disposal a late
 * result is discarded and disposed. Session events refresh the state, and they trigger a stop when
 * the edition check fails or the switcher reports a disconnect.
 */
using Atem = BroadcastMonitor.Atem;
using Diagnostics = System.Diagnostics;
using Net = System.Net;

namespace BroadcastMonitor.App;
using Core = BroadcastMonitor.Core.Switching;

/// <summary>One ATEM session for the configuration UI.</summary>
internal sealed class AtemConfigurationConnection : IAsyncDisposable
{
    /// <summary>
    /// Queried again at every check rather than cached, so permission can be lost mid-session;
    /// SessionChanged and RevalidateAsync turn that into a stop.
    /// </summary>
    private readonly Func<bool> allowed;
    private readonly object gate = new();
    private readonly Func<string, CancellationToken, Task<Core.ISwitcherSession>> connector;
    private Core.ISwitcherSession? session;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Task of the latest connect attempt, which StopAsync awaits so a stop does not finish while
    /// an attempt is still running.
    /// </summary>
    private Task pending = Task.CompletedTask;
    private bool disposed;
    private AtemConfigurationState state;

    public AtemConfigurationConnection(Func<bool> allowed,
        Func<string, CancellationToken, Task<Core.ISwitcherSession>>? connector = null)
    {
        this.allowed = allowed;
        // With no connector supplied, the real ATEM connection is used.
        this.connector = connector ?? OpenAsync;
        state = new AtemConfigurationState(Core.SwitcherState.Empty(""), Connecting: false,
            Message: "Enter the switcher's IP address or host name, then connect.");
    }

    internal event EventHandler? Changed;

    internal bool Allowed => allowed();
    internal AtemConfigurationState State { get { lock (gate) return state; } }

    private static async Task<Core.ISwitcherSession> OpenAsync(string address, CancellationToken token)
        => await Atem.AtemSession.ConnectAsync(address, token).ConfigureAwait(false);

    internal Task StartAsync(AtemStartupSettings? defaults)
    {
        if (Allowed && defaults?.ConnectOnStartup == true)
            return ConnectAsync(defaults.Normalize().Address);
        return Task.CompletedTask;
    }

    internal Task ConnectAsync(string address)
    {
        Task task;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!Allowed) throw new InvalidOperationException("ATEM configuration requires Professional edition.");
            ArgumentException.ThrowIfNullOrWhiteSpace(address, nameof(address));
            address = address.Trim();
            // Rejects whitespace, slashes, and any colon unless the whole text parses as an IP
            // address, so "::1" passes but "host:9910" does not.
            if (address.Any(char.IsWhiteSpace) || address.Contains('/') ||
                address.Contains(':') && !Net.IPAddress.TryParse(address, out _))
                throw new ArgumentException("Enter an IP address or host name, without a URL or port.",
                    nameof(address));
            // Only one attempt or session may exist at a time, and the caller must disconnect
            // before connecting elsewhere.
            if (state.Connecting || session is not null)
                throw new InvalidOperationException("Disconnect the current ATEM before connecting again.");

            cancellation = new CancellationTokenSource();
            state = new AtemConfigurationState(Core.SwitcherState.Empty(address), Connecting: true,
                Message: $"Connecting to {address}…");
            // Captured locally so the background attempt compares against its own source even
            // after the field is replaced or cleared.
            var attempt = cancellation;
            task = Task.Run(() => ConnectCoreAsync(address, attempt));
            pending = task;
        }
        Notify();
        return task;
    }

    private async Task ConnectCoreAsync(string address, CancellationTokenSource attempt)
    {
        Core.ISwitcherSession? opened = null;
        try
        {
            try
            {
                if (!Allowed) throw new InvalidOperationException("ATEM configuration requires Professional edition.");
                opened = await connector(address, attempt.Token).ConfigureAwait(false);
                lock (gate)
                {
                    // A superseded, canceled, disposed or no-longer-allowed attempt returns here
                    // with opened still set, so the finally block disposes it.
                    if (disposed || cancellation != attempt || attempt.IsCancellationRequested || !Allowed)
                        return;
                    session = opened;
                    session.StateChanged += SessionChanged;
                    state = new AtemConfigurationState(session.State, false, ConnectionMessage(session.State));
                    // Clearing opened hands ownership to the session field, so the finally block
                    // does not dispose the installed session.
                    opened = null;
                }
            }
            catch (Exception error)
            {
                // The error is shown only while this attempt is current; otherwise a stop has
                // already set its own message.
                lock (gate)
                    if (cancellation == attempt && !disposed)
                        state = new AtemConfigurationState(Core.SwitcherState.Empty(address),
                            Connecting: false, Message: error is OperationCanceledException
                                ? "Connection canceled." : error.Message);
            }
        }
        finally
        {
            if (opened is not null) await opened.DisposeAsync().ConfigureAwait(false);
            lock (gate)
            {
                // Only the current attempt clears the field and the Connecting flag, but the
                // attempt's source is disposed in every case.
                if (cancellation == attempt) { cancellation = null; state = state with { Connecting = false }; }
                attempt.Dispose();
            }
            Notify();
        }
    }

    private static string ConnectionMessage(Core.SwitcherState snapshot)
        => snapshot.Connected
            ? $"Connected to {snapshot.ProductName} · {snapshot.Address}. Live tally updates are active."
            : "Disconnected · " + (snapshot.Error ?? "Connect again to resume live tally.");

    private void SessionChanged(object? sender, Core.SwitcherStateChangedEventArgs change)
    {
        bool revoked;
        lock (gate)
        {
            // Ignores events from any session other than the installed one, such as one already
            // stopped.
            if (disposed || !ReferenceEquals(sender, session)) return;
            revoked = !Allowed;
            state = new AtemConfigurationState(session.State, false, ConnectionMessage(session.State));
        }
        // Follow-up work runs outside the lock because StopAsync takes the lock itself; passing
        // sender makes the stop a no-op if another session is installed by then.
        if (revoked) _ = RevalidateAsync();
        else if (!State.Switcher.Connected) _ = StopAsync(ConnectionMessage(State.Switcher), (Core.ISwitcherSession)sender!);
        else Notify();
    }

    internal Task DisconnectAsync() => StopAsync("Disconnected. Connect again to resume live tally.");

    internal Task SelectOutputSourceAsync(Core.SwitcherOutputSelection selection, CancellationToken token)
    {
        Core.ISwitcherOutputRouting active;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!Allowed) throw new InvalidOperationException("ATEM output selection requires Professional edition.");
            // The selection must carry the current session's ConnectionId, so a choice made
            // against an earlier connection is refused.
            if (session?.State.Connected != true || session.State.ConnectionId != selection.ConnectionId)
                throw new InvalidOperationException("The ATEM connection changed. Select the source again.");
            active = session as Core.ISwitcherOutputRouting
                ?? throw new NotSupportedException("This switcher connection does not expose output routing.");
            return active.SelectOutputSourceAsync(selection, token);
        }
    }

    internal Task RevalidateAsync() => Allowed ? Task.CompletedTask
        : StopAsync("ATEM configuration requires Professional edition.");

    private async Task StopAsync(string message, Core.ISwitcherSession? expected = null)
    {
        Task connecting;
        Core.ISwitcherSession? closing;
        lock (gate)
        {
            if (expected is not null && !ReferenceEquals(session, expected)) return;
            cancellation?.Cancel();
            cancellation = null;
            // The pending attempt is awaited after the lock; its token is canceled and the field
            // cleared, so that attempt discards whatever it opens.
            connecting = pending;
            closing = session;
            session = null;
            // Unsubscribes before disposal so events raised while closing do not reach
            // SessionChanged.
            if (closing is not null) closing.StateChanged -= SessionChanged;
            // Keeps the last switcher snapshot but marks it disconnected.
            state = new AtemConfigurationState(state.Switcher with { Connected = false }, false, message);
        }
        Notify();
        if (closing is not null) await closing.DisposeAsync().ConfigureAwait(false);
        await connecting.ConfigureAwait(false);
    }

    private void Notify()
    {
        // Each handler is invoked separately, so one throwing subscriber is traced and the rest
        // are still called.
        foreach (EventHandler handler in Changed?.GetInvocationList() ?? [])
        {
            try { handler(this, EventArgs.Empty); }
            catch (Exception error) { Diagnostics.Trace.TraceError($"ATEM configuration subscriber: {error}"); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Setting disposed first makes a running attempt and later session events drop their
        // results before StopAsync closes everything.
        lock (gate) disposed = true;
        await StopAsync("Disconnected.").ConfigureAwait(false);
    }
}
