/*
 * Exposes user-registered crop regions of other catalog inputs as virtual video inputs, offered
 * only while the allowed callback returns true. Registrations is an immutable array that is
 * swapped under a lock and read without one. Discovery lists that array, and CreateAsync builds a
 * Source for each descriptor. Each started Source runs a 5 ms polling loop. The loop acquires a
 * session on the parent input through Sessions, takes the newest interpreted frame, crops it and
 * raises FrameArrived. Catalog and Sessions must be assigned before any source starts.
 */
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Core;

/// <summary>Professional-only synthetic inputs that crop a retained original stream.</summary>
public sealed class CroppedInputProvider : IVideoInputProvider
{
    /// <summary>
    /// Checked on discovery, on creation and on every loop tick, so turning it off stops running
    /// sources too.
    /// </summary>
    private readonly Func<bool> allowed;
    private readonly Lock sync = new();
    private CroppedSourceRegistration[] registrations = [];

    public CroppedInputProvider(Func<bool> allowed) { this.allowed = allowed; }

    public string Id => "crop";
    public string DisplayName => "Cropped sources";
    public InputCatalog? Catalog { get; set; }
    public InputSessionCoordinator? Sessions { get; set; }
    public IReadOnlyList<CroppedSourceRegistration> Registrations => Volatile.Read(in registrations);

    public void Register(CroppedSourceRegistration registration)
    {
        registration.Validate();
        lock (sync)
        {
            // The 256 limit counts only new Ids. Re-registering an existing Id replaces it even at
            // the limit and moves it to the end.
            if (registrations.Length >= 256 && registrations.All(item => item.Id != registration.Id))
                throw new InvalidOperationException("At most 256 cropped sources can be added.");
            Volatile.Write(ref registrations,
                [..registrations.Where(item => item.Id != registration.Id), registration]);
        }
    }

    public void Remove(string id)
    {
        // A running Source for this Id notices on its next tick, reports NoSignal "Cropped source
        // removed" and ends its loop.
        lock (sync) Volatile.Write(ref registrations,
            registrations.Where(item => item.Id != id).ToArray());
    }

    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<VideoInputDescriptor>>(allowed()
            ? Registrations.Select(item =>
                new VideoInputDescriptor(Id, item.Id, $"Crop · {item.DisplayName}", [])).ToArray()
            : []);
    }

    public Task<IVideoInputSource> CreateAsync(
        VideoInputDescriptor descriptor,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!allowed()) throw new InvalidOperationException("Cropped source support requires Professional edition.");
        // Only checks that the registration exists at creation time. A later removal is handled
        // inside the delivery loop.
        if (Registrations.All(item => item.Id != descriptor.DeviceId))
            throw new InvalidOperationException("The cropped source has been removed.");
        return Task.FromResult<IVideoInputSource>(new Source(this, descriptor, allowed));
    }

    private sealed class Source(CroppedInputProvider provider,
        VideoInputDescriptor descriptor, Func<bool> allowed) : IVideoInputSource, IAsyncDisposable
    {
        public VideoInputDescriptor Descriptor => descriptor;
        public event Action<VideoFrame>? FrameArrived;
        public event Action<VideoInputStatus>? StatusChanged;
        public VideoInputStatus Status => Volatile.Read(in status);

        private CancellationTokenSource? stop;
        private Task delivery = Task.CompletedTask;
        private VideoInputStatus status = new(VideoInputState.Stopped, "Cropped source stopped");

        private void SetStatus(VideoInputState state, string message)
        {
            var next = new VideoInputStatus(state, message);
            // Unchanged statuses are not re-raised, because the loop calls this on every tick.
            if (next == Status) return;
            Volatile.Write(ref status, next);
            StatusChanged?.Invoke(next);
        }

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A non-null stop marks the source as started. It stays set after the loop ends on its
            // own, so StopAsync must run before StartAsync can restart delivery.
            if (stop is not null) return Task.CompletedTask;
            stop = new CancellationTokenSource();
            SetStatus(VideoInputState.Starting, "Connecting original input");
            delivery = Task.Run(() => DeliverAsync(stop.Token));
            return Task.CompletedTask;
        }

        private async Task DeliverAsync(CancellationToken token)
        {
            // Loop-local state: the parent session, the registration snapshot in use, the detected
            // grid and the frame size it was detected for, the last frame identity handled, and
            // the retry deadline.
            InputRoute? parent = null;
            CroppedSourceRegistration? active = null;
            IReadOnlyList<CropRectangle>? grid = null;
            int gridWidth = 0, gridHeight = 0;
            var lastIdentity = -1L;
            var retryAt = DateTime.MinValue;
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(5));
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    if (!allowed())
                    {
                        SetStatus(VideoInputState.Faulted, "Cropped source support requires Professional edition.");
                        return;
                    }
                    var current = provider.Registrations.FirstOrDefault(item => item.Id == descriptor.DeviceId);
                    if (current is null)
                    {
                        SetStatus(VideoInputState.NoSignal, "Cropped source removed");
                        return;
                    }
                    // A different registration resets the grid and frame identity. The parent
                    // session is released only when InputId changes, so editing a crop on the same
                    // input keeps its session.
                    if (current != active)
                    {
                        if (parent is not null && active?.InputId != current.InputId)
                        { await parent.DisposeAsync().ConfigureAwait(false); parent = null; }
                        active = current;
                        grid = null;
                        lastIdentity = -1;
                        retryAt = DateTime.MinValue;
                    }
                    if (parent is null)
                    {
                        // After a missing input or a failed acquisition, reacquisition is
                        // attempted at most once a second.
                        if (DateTime.UtcNow < retryAt) continue;
                        var input = provider.Catalog!.Inputs.FirstOrDefault(item => item.Id == current.InputId);
                        if (input is null)
                        {
                            SetStatus(VideoInputState.NoSignal, "Original input unavailable");
                            retryAt = DateTime.UtcNow.AddSeconds(1);
                            continue;
                        }
                        try { parent = await provider.Sessions!.AcquireAsync(input, token).ConfigureAwait(false); }
                        catch (Exception ex) when (!token.IsCancellationRequested)
                        { SetStatus(VideoInputState.Faulted, ex.Message); retryAt = DateTime.UtcNow.AddSeconds(1); continue; }
                    }
                    // While the parent has no scope source, its state and message are mirrored
                    // here.
                    if (!parent.Status.KeepsScopeSource)
                    {
                        SetStatus(parent.Status.State, parent.Status.Message);
                        continue;
                    }
                    // The using releases the interpreted frame at the end of each iteration,
                    // including on continue.
                    using var source = parent.Frames.AcquireInterpretedInput();
                    if (source is null) { SetStatus(VideoInputState.NoSignal, "Waiting for original input frames"); continue; }
                    if (!source.HasSignal) { SetStatus(VideoInputState.NoSignal, "Original input has no signal"); continue; }
                    // The same frame is never cropped twice. The -1 reset forces the next frame
                    // through after a registration change.
                    if (lastIdentity == source.Identity) continue;
                    lastIdentity = source.Identity;
                    try
                    {
                        if (current.Automatic)
                        {
                            // The grid is detected once per frame size. It is detected again only
                            // when the resolution changes, and no sooner than retryAt.
                            if (grid is null || gridWidth != source.Width || gridHeight != source.Height)
                            {
                                if (DateTime.UtcNow < retryAt) continue;
                                grid = VideoCrop.DetectGrid(source, out var columns, out var rows);
                                // A grid count different from the registered Columns and Rows
                                // clears the grid and throws. The catch below then reports
                                // NoSignal and delays the next detection by one second.
                                if (columns != current.Columns || rows != current.Rows)
                                {
                                    grid = null;
                                    throw new InvalidOperationException("Detected grid dimensions changed. Configure this source and detect again.");
                                }
                                gridWidth = source.Width;
                                gridHeight = source.Height;
                            }
                        }
                        // For manual crops the grid is null.
                        var cropped = VideoCrop.Extract(source, current.Resolve(source.Width, source.Height, grid));
                        SetStatus(VideoInputState.Running, "Cropped original input");
                        // Copying the delegate avoids a race with unsubscription. With no
                        // subscriber the cropped frame is disposed here; otherwise the handler
                        // receives it.
                        var frameSink = FrameArrived;
                        if (frameSink is null) { cropped.Dispose(); continue; }
                        frameSink(cropped);
                    }
                    catch (Exception ex)
                    {
                        SetStatus(VideoInputState.NoSignal, ex.Message);
                        // retryAt only gates parent acquisition and grid detection, so a manual
                        // crop error is retried on the next new frame.
                        retryAt = DateTime.UtcNow.AddSeconds(1);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { SetStatus(VideoInputState.Faulted, ex.Message); }
            finally { if (parent is not null) await parent.DisposeAsync().ConfigureAwait(false); }
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Cancels the loop and waits for it; the final Stopped status replaces whatever status
            // the loop last set.
            if (stop is null) return;
            stop.Cancel();
            try { await delivery.ConfigureAwait(false); }
            finally { stop.Dispose(); stop = null; SetStatus(VideoInputState.Stopped, "Cropped source stopped"); }
        }

        /// <summary>
        /// Disposing is the same as stopping.
        /// </summary>
        public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
    }
}
