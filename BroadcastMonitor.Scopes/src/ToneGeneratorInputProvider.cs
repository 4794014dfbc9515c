/*
 * Exposes the open tone generator panes as audio-only inputs. SetPanes swaps in a whole new entry
 * array, DiscoverAsync lists its descriptors, and CreateAsync finds an entry by descriptor Id and
 * wraps its feed in a Source. Starting a Source attaches its bounded channel to the feed and runs
 * a background task that raises AudioArrived for deliveries whose generation is still current;
 * stopping detaches, completes the channel and waits for that task.
 */
using System.Threading.Channels;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class ToneGeneratorInputProvider : IVideoInputProvider
{
    internal const string ProviderId = "tone-generator";
    private Entry[] entries = [];

    public string Id => ProviderId;
    public string DisplayName => "Tone Generators";

    /// <summary>
    /// The array is built in full and then published in one write, so readers see either the old
    /// set or the new one.
    /// </summary>
    internal void SetPanes(IEnumerable<(string Id, string Name, ToneAudioFeed Feed)> panes) =>
        Volatile.Write(ref entries, panes.Select(pane => new Entry(
            new VideoInputDescriptor(
                ProviderId, pane.Id, pane.Name, []) { HasVideo = false, HasAudio = true },
            pane.Feed)).ToArray());

    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(
        CancellationToken cancellationToken = default)
    {
        var inputs = new List<VideoInputDescriptor>();
        inputs.AddRange(Volatile.Read(ref entries).Select(entry => entry.Descriptor));
        return Task.FromResult<IReadOnlyList<VideoInputDescriptor>>(inputs.AsReadOnly());
    }

    public Task<IVideoInputSource> CreateAsync(
        VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Matches only on Id; a pane closed since discovery makes this throw.
        var entry = Volatile.Read(ref entries)
            .FirstOrDefault(item => item.Descriptor.Id == descriptor.Id) ??
            throw new InvalidOperationException(
                "The selected Tone Generator is no longer open.");
        return Task.FromResult<IVideoInputSource>(new Source(descriptor, entry.Feed));
    }

    private sealed class Source(VideoInputDescriptor descriptor, ToneAudioFeed feed)
        : IVideoInputSource, IAudioInputSource
    {
        /// <summary>
        /// Holds up to 8 packets; when full, the oldest is dropped so TryWrite in Publish never
        /// waits.
        /// </summary>
        private readonly Channel<ToneAudioFeed.Delivery> packets =
            Channel.CreateBounded<ToneAudioFeed.Delivery>(new BoundedChannelOptions(8)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });
        private Task? worker;

        public VideoInputDescriptor Descriptor { get; } = descriptor;
        public VideoInputStatus Status => feed.Status;
        /// <summary>
        /// No video: handlers are accepted and ignored.
        /// </summary>
        public event Action<VideoFrame>? FrameArrived { add { } remove { } }
        public event Action<AudioPacket>? AudioArrived;
        public event Action<VideoInputStatus>? StatusChanged
        {
            // Subscribers attach straight to the feed's event, which fires synchronously inside
            // Begin, Stop or Close.
            add => feed.Changed += value;
            remove => feed.Changed -= value;
        }

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            feed.Attach(packets.Writer);
            worker = Task.Run(async () =>
            {
                // The loop ends when StopAsync completes the writer; the generation is checked
                // again because packets queued before a stop or restart are stale.
                await foreach (var delivery in packets.Reader.ReadAllAsync())
                    if (feed.Accepts(delivery.Generation))
                        AudioArrived?.Invoke(delivery.Packet);
            });
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Detaching before completing keeps the feed from writing to a completed channel.
            feed.Detach(packets.Writer);
            packets.Writer.TryComplete();
            if (worker is not null)
                await worker.ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync() =>
            await StopAsync().ConfigureAwait(false);
    }

    private sealed record Entry(VideoInputDescriptor Descriptor, ToneAudioFeed Feed);
}
