/*
 * Generates six synthetic 1080p30 sources, each producing BGRA video frames, audio packets and
 * ancillary metadata on a background loop. Discovery returns one descriptor per kind, and each
 * descriptor gets its own source. A source's device id picks its pattern: a moving bar,
 * six-channel tones, changing metadata, flash-and-beep sync with an optional 3-frame audio offset,
 * or a video dropout. Frames are paced against a stopwatch so that frame n is due at n/30 seconds.
 * StartAsync begins the loop, StopAsync cancels and awaits it, and DisposeAsync calls StopAsync.
 */
using BroadcastMonitor.Core;
using System.Text;

namespace BroadcastMonitor.App;

/// <summary>Readily distinguishable live sources for public documentation captures.</summary>
internal sealed class WebsiteCaptureFixtureProvider : IVideoInputProvider
{
    public string Id => "fixture";
    public string DisplayName => "Generated examples";
    /// <summary>
    /// Device ids that discovery publishes and that Run matches; any kind not named in the display
    /// switch is labelled as the reception test.
    /// </summary>
    internal static readonly string[] Kinds = ["motion","surround","metadata","sync","sync-delayed","reception"];
    private static readonly VideoMode Mode = new("1080p30", "1080p 30", 1920, 1080, 1, 30, VideoScanType.Progressive);

    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // Every descriptor offers the single 1080p30 mode and reports audio.
        List<VideoInputDescriptor> result = new();
        result.AddRange(Kinds.Select(kind => new VideoInputDescriptor(
            Id,
            kind,
            kind switch
            {
                "motion" => "Studio motion example",
                "surround" => "Multichannel audio example",
                "metadata" => "Generated metadata example",
                "sync" => "Sync test",
                "sync-delayed" => "Sync test · 100 ms audio delay",
                _ => "Reception test"
            },
            [Mode]) { HasAudio = true }));
        return Task.FromResult<IReadOnlyList<VideoInputDescriptor>>(result);
    }

    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default) =>
        Task.FromResult<IVideoInputSource>(new Source(descriptor));

    private sealed class Source : IVideoInputSource, IAudioInputSource
    {
        /// <summary>
        /// Both fields are set by StartAsync and cleared by StopAsync; a non-null worker means the
        /// loop is running.
        /// </summary>
        private CancellationTokenSource? stop;
        private Task? worker;
        public VideoInputDescriptor Descriptor { get; private set; }
        public VideoInputStatus Status { get; private set; }
        public event Action<VideoFrame>? FrameArrived;
        public event Action<AudioPacket>? AudioArrived;
        public event Action<VideoInputStatus>? StatusChanged;
        public Source(VideoInputDescriptor descriptor) { Descriptor = descriptor; Status = new(VideoInputState.Stopped, "Generated example stopped"); }

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            if (worker is not null) return Task.CompletedTask;
            // Linked so that cancelling either the caller's token or StopAsync ends the loop.
            stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            SetStatus(VideoInputState.Running);
            worker = Task.Run(() => Run(stop.Token));
            return Task.CompletedTask;
        }

        private void SetStatus(VideoInputState state)
        {
            Status = new(state, "Generated example · " + state);
            StatusChanged?.Invoke(Status);
        }

        private async Task Run(CancellationToken token)
        {
            using VideoFrame original = TestPatternInputProvider.CreatePreview("scene-practice-neutral", 1920, 1080);
            using VideoFrame converted = VideoFrameConverter.Convert(original, VideoPixelFormat.Bgra8);
            // The neutral scene is rendered once and copied into every frame, so each frame only
            // pays for a byte copy plus its overlay.
            byte[] background = converted.Pixels.ToArray();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long sequence = 0;
            bool sync = Descriptor.DeviceId.StartsWith("sync", StringComparison.Ordinal);
            while (!token.IsCancellationRequested)
            {
                // Timestamps derive from the frame count rather than the clock, so frame 45 is
                // stamped 1.5 s even if it is produced late.
                TimeSpan ts = TimeSpan.FromSeconds(sequence / 30.0);
                // The reception source loses signal for frames 90 to 179, which is seconds 3 to 6.
                bool dropout = Descriptor.DeviceId == "reception" && sequence >= 90 && sequence < 180;
                // Status is only raised when the dropout state actually changes, not on every
                // frame.
                if ((Status.State == VideoInputState.NoSignal) != dropout)
                    SetStatus(dropout ? VideoInputState.NoSignal : VideoInputState.Running);
                VideoAncillaryData metadata = Metadata(sequence);
                // The stride 7680 is 1920 pixels times 4 bytes.
                VideoFrame? frame = VideoFrame.Rent(background.Length, 1920, 1080, 7680, VideoPixelFormat.Bgra8,
                    sequence, ts, !dropout, VideoColorSpace.Rec709,
                    VideoTransferFunction.Pq, 1.0,
                    metadata, 30.0, ts,
                    VideoAlphaMode.Straight, VideoCodeRange.Full,
                    false);
                try
                {
                    background.CopyTo(frame.WritablePixels);
                    if (sync)
                    {
                        // Sync sources go white only on frames 90, 91, 180, 181 and so on, and are
                        // black otherwise, which overwrites the copied background.
                        frame.WritablePixels.Fill(sequence % 90 < 2 && sequence >= 90 ? (byte)255 : (byte)0);
                    }
                    else if (Descriptor.DeviceId == "motion")
                    {
                        // For frames 0 to 149 of each 300-frame cycle, the colour bytes are halved
                        // and the fourth byte of each pixel is left alone.
                        if (sequence % 300 < 150)
                            for (int p = 0; p < frame.WritablePixels.Length; p += 4)
                                for (int c = 0; c < 3; c++) frame.WritablePixels[p + c] /= 2;
                        // x runs from 160 to 1459; the 960-byte slice is 240 pixels wide, so the
                        // bar ends by pixel 1699, within the 1920-pixel row. The bar fills rows
                        // 700 to 939 and switches brightness every 60 frames.
                        int x = 160 + (int)((sequence * 12) % 1300);
                        for (int y = 700; y < 940; y++)
                            frame.WritablePixels.Slice(y * 7680 + x * 4, 960).Fill(sequence % 120 < 60 ? (byte)220 : (byte)70);
                    }
                    Action<VideoFrame>? handler = FrameArrived;
                    if (handler is not null)
                    {
                        // Ownership passes to the handler, and nulling frame stops the finally
                        // block from disposing it; with no subscriber the frame is disposed there.
                        VideoFrame delivered = frame;
                        frame = null;
                        handler(delivered);
                    }
                }
                finally
                {
                    frame?.Dispose();
                }
                // 1600 samples per frame is 48000 / 30, so the audio duration matches one video
                // frame.
                const int sampleRate = 48000, samples = 1600;
                int channels = sync ? 2 : 6;
                double[] wave = new double[samples * channels];
                for (int i = 0; i < samples; i++)
                {
                    // The time is continuous across packets because it counts samples from
                    // sequence 0.
                    double t = (sequence * samples + i) / (double)sampleRate;
                    // The beep lasts 960 samples (20 ms) on frames 90, 180 and so on. For
                    // sync-delayed it falls on frames 93, 183 and so on, three frames or 100 ms
                    // after the flash.
                    bool tone = sequence >= 90 && ((sequence - (Descriptor.DeviceId == "sync-delayed" ? 3 : 0)) % 90) == 0 && i < 960;
                    for (int c = 0; c < channels; c++)
                    {
                        // Non-sync channels use base tones of 180, 360 and so on up to 1080 Hz,
                        // each swept by ±200 Hz, with gain falling from 0.12 on channel 0 to 0.08
                        // on channel 5.
                        double f = sync ? 1000 : 180 * (c + 1) + 200 * Math.Sin(t * 0.7);
                        wave[i * channels + c] = (sync ? (tone ? 0.5 : 0) : .12 / (1 + c * .1)) * Math.Sin(t * f * 2 * Math.PI);
                    }
                }
                // The mask is chosen by channel count: 63 has six bits set and 3 has two.
                AudioArrived?.Invoke(new AudioPacket(wave, channels, sampleRate, channels == 6 ? 63U : 3U, ts));
                sequence++;
                // The delay is measured to the next frame's due time, so a late frame is followed
                // immediately by the next and the loop catches up.
                TimeSpan wait = TimeSpan.FromSeconds(sequence / 30.0) - clock.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, token).ConfigureAwait(false);
            }
        }
        private static VideoAncillaryData Metadata(long sequence)
        {
            // A caption is sent once a second, on multiples of 30. The text alternates: frames 0
            // and 30 carry the first line and frame 60 the second.
            byte[] caption = sequence % 30 != 0 ? [] :
                [0x88, 0x01, 0x98, 0x20, 0x00, 0x00, 0x01, 0x1F, 0x00,
                 .. Encoding.ASCII.GetBytes(sequence % 90 < 45 ? "Welcome to the production briefing." : "Please take your seats.")];
            VideoTimecode[] time = [new VideoTimecode(VideoTimecodeSource.Rp188Vitc1, 1, 0,
                (byte)(sequence / 30 % 60), (byte)(sequence % 30), VideoTimecodeFlags.None, null, 30, null, null)];
            // Tally and the first KLV byte both flip every 45 frames.
            VideoTallyStatus tally = new(sequence % 90 < 45 ? VideoTallyFlags.Preview : VideoTallyFlags.Program, "Generated example");
            VideoAncillaryPacket[] packets = [new VideoAncillaryPacket(VideoAncillaryPacketKind.KlvMetadata, new byte[] { (byte)(sequence / 45 % 2), 0x42 },
                "Generated example · changing test payload", 0x51, 1, 12, null, VideoAncillaryDataSpace.VerticalAncillary)];
            return new(time, tally, caption.Length == 0 ? [] : [new VideoCaptionData(VideoCaptionFormat.Cea708, caption, 1, "en", null, null)], packets, null);
        }
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            if (worker is null) return;
            stop!.Cancel();
            // Task.Delay throws OperationCanceledException when the loop is cancelled mid-wait, so
            // that exception is expected here.
            try { await worker.ConfigureAwait(false); } catch (OperationCanceledException) { }
            worker = null; stop.Dispose(); stop = null;
            SetStatus(VideoInputState.Stopped);
        }
        public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
    }
}
