/*
 * Runs one background analysis loop per shared frame source and passes its signal-compliance
 * readings to each subscribed client's history. Subscribe finds or creates the monitor for a
 * source and starts the loop if none is running, and disposing the returned handle removes that
 * client. The loop opens video and audio feeds only while some client wants them, analyses new
 * frames and packets, and publishes a labelled copy of each reading to the matching clients.
 * Playback restarts and seeks reset the analysis, and delivery gaps over two seconds during
 * playback produce missing-delivery readings.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class SignalComplianceMonitor
{
    /// <summary>
    /// Weak keys mean the table itself does not keep a source alive, and all subscribers to one
    /// source share a single monitor.
    /// </summary>
    private static readonly ConditionalWeakTable<SharedFrameSource, SignalComplianceMonitor> Monitors = [];
    private readonly SharedFrameSource source;
    /// <summary>
    /// Null when no loop is running; it is set and cleared only under sync, so Subscribe can decide
    /// whether to start one.
    /// </summary>
    private Task? worker;
    private readonly Lock sync = new();
    private readonly List<Client> clients = [];

    private SignalComplianceMonitor(SharedFrameSource source) => this.source = source;

    public static IDisposable Subscribe(SharedFrameSource source, SignalComplianceHistory history,
        string name, bool video, bool audio, IVideoPlayback? playback = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var monitor = Monitors.GetValue(source, static value => new SignalComplianceMonitor(value));
        lock (monitor.sync)
        {
            var client = new Client(monitor, history, name, video, audio);
            monitor.clients.Add(client);
            // Starts a loop only when none is running, so the playback passed by the subscriber
            // that starts a loop is the one that loop uses.
            monitor.worker ??= Task.Run(() => monitor.Run(playback));
            return client;
        }
    }

    private sealed class Client(SignalComplianceMonitor owner, SignalComplianceHistory history,
        string name, bool video, bool audio) : IDisposable
    {
        public readonly SignalComplianceHistory History = history;
        public readonly string Name = name;
        public readonly bool Video = video;
        public readonly bool Audio = audio;
        /// <summary>
        /// Removal takes the monitor's lock, so it waits for any Publish in progress; the loop
        /// stops once it sees an empty list.
        /// </summary>
        public void Dispose() { lock (owner.sync) owner.clients.Remove(this); }
    }

    /// <summary>
    /// Runs under the lock so the client list cannot change mid-publish; with client name Main, a
    /// video reading is stored with Stream "Main · Video".
    /// </summary>
    private void Publish(SignalComplianceObservation reading, bool video)
    {
        lock (sync)
            foreach (var client in clients)
                if (video ? client.Video : client.Audio)
                    client.History.Observe(reading with
                    {
                        Stream = client.Name + (video ? " · Video" : " · Audio")
                    });
    }

    private async Task Run(IVideoPlayback? playback)
    {
        SignalComplianceAnalysis analysis = new();
        VideoFrameSubscription? videoFrames = null;
        long audioPosition = 0, identity = 0;
        long? audioVersion = null;
        long lastVideo = Stopwatch.GetTimestamp(), lastAudio = lastVideo;
        // Seeded from the current state so a restart that happened before the loop began is not
        // treated as new.
        long restart = playback?.PlaybackState.RestartVersion ?? 0L;
        TimeSpan videoTime = TimeSpan.Zero, audioTime = TimeSpan.Zero;
        bool seekVideo = false, seekAudio = false;
        bool video = false, audio = false;
        long missingHeartbeat = 0;
        IDisposable? audioMeasurements = null;
        try
        {
            do
            {
                bool currentVideo, currentAudio;
                lock (sync)
                {
                    // Clearing worker inside the lock means a Subscribe arriving after this starts
                    // a fresh loop instead of joining a finished one.
                    if (clients.Count == 0) { worker = null; return; }
                    currentVideo = clients.Any(client => client.Video);
                    currentAudio = clients.Any(client => client.Audio);
                }
                // Feeds open on the pass where demand first appears and close when it disappears,
                // comparing this pass with the last.
                if (currentVideo && !video)
                {
                    lastVideo = Stopwatch.GetTimestamp();
                    identity = 0L;
                    videoFrames = source.SubscribeFrames();
                }
                if (!currentVideo && video) { videoFrames?.Dispose(); videoFrames = null; }
                if (currentAudio && !audio)
                {
                    lastAudio = Stopwatch.GetTimestamp();
                    analysis.ResetAudio();
                    audioMeasurements = SharedAudioSignalMeasurements.Subscribe();
                    // Starts after the newest buffered packet, so only audio arriving from now on
                    // is analysed.
                    audioPosition = source.Audio.ReadAfter(0).LastOrDefault()?.Sequence ?? 0L;
                }
                if (!currentAudio && audio) { audioMeasurements?.Dispose(); audioMeasurements = null; }
                video = currentVideo;
                audio = currentAudio;

                VideoPlaybackState? observedState = playback?.PlaybackState;
                if (observedState is not null && restart < observedState.RestartVersion)
                    ResetForPlaybackRestart(observedState.RestartVersion);

                bool interrupted = false;
                var frames = videoFrames?.Drain(out interrupted)
                    ?? Array.Empty<TimedVideoFrame>();
                try
                {
                    if (currentVideo)
                    {
                        foreach (var timed in frames)
                        {
                            ObserveVideo(timed.Frame, timed.ReceivedAt, interrupted);
                            // Only the first frame after a reported interruption is marked
                            // incomplete.
                            interrupted = false;
                        }
                        // With no new frames and nothing analysed yet, the current frame is read
                        // directly so a new subscriber gets a reading at once.
                        if (frames.Length == 0 && identity == 0)
                        {
                            using (VideoFrame? frame = source.AcquireUnprocessed())
                                if (frame is not null)
                                    ObserveVideo(frame, Stopwatch.GetTimestamp(), false);
                        }
                        else if (frames.Length == 0 && observedState?.IsPlaying == false &&
                            Stopwatch.GetElapsedTime(missingHeartbeat).TotalSeconds >= .5)
                        {
                            using (VideoFrame? frame = source.AcquireUnprocessed())
                            {
                                if (frame is not null && !seekVideo)
                                    Publish(analysis.Video(frame, "Video", Stopwatch.GetTimestamp()), true);
                                missingHeartbeat = Stopwatch.GetTimestamp();
                            }
                        }
                    }
                }
                finally
                {
                    foreach (var timed in frames)
                        timed.Dispose();
                }
                foreach (var read in currentAudio ? source.Audio.ReadAfter(audioPosition) : Array.Empty<AudioRead>())
                {
                    // After sequence 41, a read of 42 is contiguous and 44 is not.
                    bool contiguous = audioPosition == 0L || read.Sequence == audioPosition + 1L;
                    audioPosition = read.Sequence;
                    if (!currentAudio) continue;
                    var packet = read.Packet;
                    if (packet.PlaybackRestartVersion is {} restartVersion && restart < restartVersion)
                        ResetForPlaybackRestart(packet.PlaybackRestartVersion!.Value);
                    // Packets from an older restart belong to superseded playback and are dropped.
                    if (packet.PlaybackRestartVersion is not null && restart > packet.PlaybackRestartVersion) continue;
                    if (packet.PlaybackSeekVersion is {} seekVersion &&
                        seekVersion != audioVersion)
                    {
                        analysis.ResetAudio();
                        audioTime = TimeSpan.Zero;
                        audioVersion = packet.PlaybackSeekVersion.Value;
                    }
                    TimeSpan packetTime = packet.SynchronizationTimestamp ?? audioTime;
                    // A jump over 0.1 s also breaks continuity: previous end 5.0 s and packet at
                    // 5.3 s is 0.3 s. A zero audioTime, as after a reset, skips this check.
                    if (packet.SynchronizationTimestamp is not null && audioTime != TimeSpan.Zero &&
                        Math.Abs((packetTime - audioTime).TotalSeconds) > .1)
                        contiguous = false;
                    // After a restart, unversioned packets later than 250 ms are skipped as
                    // leftovers; the first packet that passes ends this wait.
                    if (seekAudio && packet.PlaybackRestartVersion is null &&
                        packet.SynchronizationTimestamp is not null && packetTime > TimeSpan.FromMilliseconds(250))
                        continue;
                    seekAudio = false;
                    // A gap restarts the analysis so state from before it is not carried over, and
                    // the reading is flagged incomplete.
                    if (!contiguous) analysis.ResetAudio();
                    SignalComplianceObservation reading = analysis.Audio(
                        packet, packetTime, "Audio", read.ReceivedAt) with
                    {
                        Complete = contiguous
                    };
                    audioTime = reading.End;
                    lastAudio = read.ReceivedAt;
                    Publish(reading, false);
                }
                // Also true with no playback. While paused, the timers are refreshed instead so
                // resuming does not report a stale gap.
                if (observedState?.IsPlaying != false)
                {
                    if (currentVideo && Stopwatch.GetElapsedTime(lastVideo).TotalSeconds > 2)
                        Publish(Missing("Video delivery absent", "video-missing", videoTime,
                            Stopwatch.GetElapsedTime(lastVideo).TotalSeconds), true);
                    if (currentAudio && Stopwatch.GetElapsedTime(lastAudio).TotalSeconds > 2)
                        Publish(Missing("Audio delivery absent", "audio-missing", audioTime,
                            Stopwatch.GetElapsedTime(lastAudio).TotalSeconds), false);
                }
                else
                    lastVideo = lastAudio = Stopwatch.GetTimestamp();
                // Polls every millisecond while frames flow and backs off to 10 ms when none
                // arrived.
                await Task.Delay(frames.Length == 0 ? 10 : 1).ConfigureAwait(false);
            }
            while (true);
        }
        catch (Exception ex)
        {
            // Both video and audio clients get an analysis-unavailable reading, and clearing
            // worker lets the next Subscribe start a new loop.
            SignalComplianceObservation failed = new("", videoTime, videoTime,
                "Analysis unavailable: " + ex.GetType().Name, Array.Empty<SignalComplianceIssue>(),
                false, false, 0L);
            Publish(failed, true);
            Publish(failed, false);
            lock (sync) worker = null;
        }
        finally
        {
            // Runs on every exit, including the empty-client return.
            videoFrames?.Dispose();
            audioMeasurements?.Dispose();
        }

        void ObserveVideo(VideoFrame frame, long receivedAt, bool interrupted)
        {
            if (identity == frame.Identity) return;
            if (frame.PlaybackRestartVersion is {} restartVersion && restart < restartVersion)
                ResetForPlaybackRestart(restartVersion);
            // An unversioned frame is compared with restart + 1 and so passes; with restart 3, a
            // frame stamped 2 is dropped.
            if (restart > (frame.PlaybackRestartVersion ?? restart + 1)) return;
            if (seekVideo && frame.PlaybackRestartVersion is null &&
                (frame.SynchronizationTimestamp ?? frame.Timestamp) > TimeSpan.FromMilliseconds(250))
                return;
            seekVideo = false;
            identity = frame.Identity;
            SignalComplianceObservation reading = analysis.Video(frame, "Video", receivedAt) with
            {
                Complete = !interrupted
            };
            videoTime = reading.End;
            lastVideo = receivedAt;
            Publish(reading, true);
        }

        // Each shared history is reset once via Distinct; the seek flags filter stale media, and
        // the timers restart so no false missing report follows.
        void ResetForPlaybackRestart(long version)
        {
            restart = version;
            analysis.ResetAudio();
            videoTime = audioTime = TimeSpan.Zero;
            lock (sync)
                foreach (var history in clients.Select(client => client.History).Distinct())
                    history.Reset(false);
            seekVideo = seekAudio = true;
            lastVideo = lastAudio = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// With time 10 s and seconds 2.34, the reading spans 10 s to 12.34 s with detail "2.3 seconds
    /// without delivery".
    /// </summary>
    private static SignalComplianceObservation Missing(string description, string code, TimeSpan time, double seconds)
        => new("", time, time + TimeSpan.FromSeconds(seconds), "Waiting for current samples",
            new[] { new SignalComplianceIssue(code, description, seconds, "s",
                FormattableString.Invariant($"{seconds:0.0} seconds without delivery")) }, false, true,
            Stopwatch.GetTimestamp());
}
