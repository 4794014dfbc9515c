/*
 * Measures the audio/video offset of a flash-and-beep test signal and shows it as text. AvSyncView
 * starts a Session once it is loaded and has sources. The Session's long-running worker drains
 * video frames and audio reads from the shared sources and passes them through AvSyncAnalysis into
 * AvSyncOnsets. It then publishes the reading together with the settings revision it was computed
 * under. A 100 ms dispatcher timer calls Update, which shows a reading only while that revision
 * still matches and also renders the text into a ScopeFrame for FrameReady. Settings edits,
 * resets, source changes and selection changes all bump one revision counter, which makes the
 * worker discard its accumulated state.
 */
namespace BroadcastMonitor.Scopes;

using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

/// <summary>Automatically aligns a broad synthetic flash with a simultaneous beep.</summary>
internal sealed class AvSyncAnalysis
{
    /// <summary>
    /// Reading and Reset delegate to this object, and Video and Audio only derive its inputs from
    /// frames and packets.
    /// </summary>
    private readonly AvSyncOnsets onsets;
    /// <summary>
    /// Set while incoming frames are flagged IsAnalysisFrozen, and Audio drops packets while it is
    /// set. The first unfrozen frame clears it with one more Reset, so nothing gathered before the
    /// freeze is kept.
    /// </summary>
    private bool videoFrozen;

    /// <summary>
    /// The view passes true only when video and audio come from the same shared source object.
    /// </summary>
    public AvSyncAnalysis(bool useSourceTimestamps = true) =>
        onsets = new AvSyncOnsets(useSourceTimestamps);
    public AvSyncReading Reading => onsets.Reading;
    public void Reset() => onsets.Reset();

    public void Video(VideoFrame frame, long receivedAt, double threshold)
    {
        // Timing is collected only while the shared collector is enabled; otherwise measurement
        // stays default.
        var measurement = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "AV sync video", "CPU", frame.Width, frame.Height, frame.PixelFormat.ToString()))
            : default;
        try
        {
            if (frame.IsAnalysisFrozen)
            {
                Reset();
                videoFrozen = true;
                return;
            }
            else if (videoFrozen)
            {
                Reset();
                videoFrozen = false;
            }
            // A frame without signal clears the accumulated state and is not analyzed.
            if (!frame.HasSignal)
            {
                Reset();
                return;
            }
            // Arrival time goes from Stopwatch ticks to seconds. A missing source timestamp is
            // passed as null. Frame duration is in milliseconds, for example 25 fps gives 40 ms,
            // and it is NaN when FramesPerSecond is not positive.
            onsets.Video(
                Brightness(frame),
                receivedAt / (double)System.Diagnostics.Stopwatch.Frequency,
                frame.SynchronizationTimestamp?.TotalSeconds,
                frame.FramesPerSecond > 0 ? 1000 / frame.FramesPerSecond : double.NaN,
                threshold);
        }
        catch
        {
            // On an exception the begun measurement is replaced with default before rethrowing, so
            // the finally completes the default value instead.
            measurement = default;
            throw;
        }
        finally
        {
            measurement.Complete();
        }
    }

    /// <summary>
    /// Averages luma over a sparse grid of pixels, weighting red, green and blue by the frame's
    /// colour-space coefficients. Green gets whatever weight red and blue leave, so the three
    /// weights always sum to 1.
    /// </summary>
    internal static double Brightness(VideoFrame frame)
    {
        double sum = 0;
        int samples = 0;
        var (rWeight, bWeight) = VideoInspectionAnalysis.Weights(frame.ColorSpace);
        // Steps are about 1/36 of the height and 1/64 of the width. A 1920x1080 frame uses steps
        // of 30, so it samples 36 rows by 64 columns. Frames smaller than the divisor step by 1
        // and sample every pixel.
        for (int row = 0; row < frame.Height; row += Math.Max(1, frame.Height / 36))
        {
            var sourceRow = frame.Pixels.Slice(row * frame.RowBytes, frame.RowBytes);
            for (int column = 0; column < frame.Width; column += Math.Max(1, frame.Width / 64))
                if (frame.SampleMask is null || frame.SampleMask.Includes(column, row))
                {
                    var sample = VideoInspectionAnalysis.Read(frame, sourceRow, column, false);
                    sum += rWeight * sample.Red + (1 - rWeight - bWeight) * sample.Green +
                        bWeight * sample.Blue;
                    samples++;
                }
        }
        // Returns NaN when nothing was sampled, which happens with a zero-size frame or a mask
        // that excludes every grid point.
        return samples == 0 ? double.NaN : sum / samples;
    }

    public void Audio(AudioRead read, int channel, double thresholdDb)
    {
        var measurement = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "AV sync audio", "CPU",
                read.Packet.FrameCount, read.Packet.Channels,
                read.Packet.IsPcm32 ? "Pcm32" : "Float64",
                SampleRate: read.Packet.SampleRate))
            : default;
        try
        {
            // Audio is ignored while video is frozen, so a beep cannot be paired with a flash that
            // will never be seen.
            if (videoFrozen)
                return;
            onsets.Audio(read.Packet.Samples, read.Packet.FrameCount, read.Packet.Channels, channel,
                read.Packet.SampleRate, read.ReceivedAt / (double)System.Diagnostics.Stopwatch.Frequency,
                read.Packet.SynchronizationTimestamp?.TotalSeconds, thresholdDb);
        }
        catch
        {
            measurement = default;
            throw;
        }
        finally
        {
            measurement.Complete();
        }
    }
}

public sealed class AvSyncModule : IScopeModule
{
    public string Id => "av-sync";
    public string DisplayName => "Audio / Video Sync";
    public string Description => "Flash-and-beep test signal offset, positive when audio is late";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    {
        // Editions whose policy rejects this scope id get an exception instead of a view.
        if (!EditionPolicy.AllowsScope(edition, Id))
            throw new InvalidOperationException("Sync analysis requires Professional edition.");
        return new AvSyncView();
    }
    public override string ToString() => DisplayName;
}

internal sealed class AvSyncView : Grid, IScopeView, IScopeFrameSource, ISeparateAudioScope,
    IDisposable, IScopeControls
{
    /// <summary>
    /// Channel is zero-based and Flash is a 0–1 fraction. AudioDb is in dBFS and Calibration in
    /// milliseconds, and Calibration is subtracted from displayed offsets.
    /// </summary>
    private sealed record Settings(int Channel, double Flash, double AudioDb, double Calibration);
    private readonly TextBlock readout = new()
    {
        Margin = new Thickness(18),
        FontSize = 17,
        Foreground = System.Windows.Media.Brushes.WhiteSmoke,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly StackPanel options = new();
    /// <summary>
    /// These initial texts match the defaults in settings: channel 1 is index 0, and 80 % is 0.8.
    /// </summary>
    private readonly TextBox channel = new() { Text = "1" };
    private readonly TextBox flash = new() { Text = "80" };
    private readonly TextBox audio = new() { Text = "-20" };
    private readonly TextBox calibration = new() { Text = "0" };
    /// <summary>
    /// Drives Update on the UI thread. It runs only between Start and Stop.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new()
    { Interval = TimeSpan.FromMilliseconds(100) };
    private SharedFrameSource source, audioSource;
    private Session session;
    private Settings settings = new(0, 0.8, -20, 0);
    private string performance = "SYNC";
    /// <summary>
    /// separateAudio stops SetSource from overwriting an audio source that was assigned on its own.
    /// </summary>
    private bool separateAudio, suspended, disposed;

    public AvSyncView()
    {
        Background = System.Windows.Media.Brushes.Black;
        ClipToBounds = true;
        Children.Add(readout);
        options.Children.Add(ScopeOptionsLayout.Section("Test detection",
            ScopeOptionsLayout.Row("Audio channel", channel),
            ScopeOptionsLayout.Row("Flash (%)", flash),
            ScopeOptionsLayout.Row("Audio (dBFS)", audio),
            ScopeOptionsLayout.Row("Subtract (ms)", calibration)));
        var reset = new Button { Content = "Reset measurements" };
        reset.Click += (_, _) => ResetMeasurements();
        options.Children.Add(reset);
        foreach (var box in new[] { channel, flash, audio, calibration })
            box.TextChanged += (_, _) => RefreshSettings();
        timer.Tick += (_, _) => Update();
        // Tying the session to Loaded and Unloaded means no worker runs while the view is off
        // screen.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        // Fills the readout before any session exists, which shows the waiting text.
        Update();
    }
    /// <summary>
    /// Increments whenever accumulated pairs must be thrown away. The worker resets on a change,
    /// and Update hides readings stamped with an older value.
    /// </summary>
    private int settingsRevision;
    public FrameworkElement Element => this;
    public FrameworkElement PrimarySelector => null;
    public FrameworkElement OptionsElement => options;
    public double DisplayAspectRatio => 0;
    public string PerformanceText => performance;
    public event Action<ScopeFrame> FrameReady;

    /// <summary>
    /// Only bumps the revision. The worker notices it on its next pass and resets the analysis.
    /// </summary>
    private void ResetMeasurements() => Interlocked.Increment(ref settingsRevision);

    /// <summary>
    /// Text that does not parse as a finite invariant-culture number yields the fallback. Text that
    /// parses is clamped, so "150" in a 10–100 range becomes 100.
    /// </summary>
    private static double Number(TextBox box, double fallback, double minimum, double maximum) =>
        double.TryParse(
            box.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value) &&
        double.IsFinite(value)
            ? Math.Clamp(value, minimum, maximum)
            : fallback;
    private void RefreshSettings()
    {
        var current = Volatile.Read(ref settings);
        // Each fallback is the current value converted back to display units, so bad text keeps
        // the previous setting. Channel text is one-based and truncated by the cast: "3" becomes
        // index 2 and "2.7" becomes index 1.
        Volatile.Write(ref settings, new Settings(
            (int)Number(channel, current.Channel + 1, 1, 64) - 1,
            Number(flash, current.Flash * 100, 10, 100) / 100,
            Number(audio, current.AudioDb, -80, 0),
            Number(calibration, current.Calibration, -500, 500)));
        // Even an unchanged value counts as a settings change and discards accumulated pairs.
        Interlocked.Increment(ref settingsRevision);
    }
    public void SetSource(SharedFrameSource value)
    {
        Stop();
        if (source is not null)
            source.AnalysisSelectionChanged -= SelectionChanged;
        source = value;
        // Without a separately assigned audio source, audio is read from the video source.
        if (!separateAudio)
            audioSource = value;
        if (source is not null)
            source.AnalysisSelectionChanged += SelectionChanged;
        // Source changes discard pairs that were measured against the old source.
        Interlocked.Increment(ref settingsRevision);
        if (IsLoaded)
            Start();
        Update();
    }
    /// <summary>An analysis crop interval has different boundaries.</summary>
    private void SelectionChanged()
    {
        Interlocked.Increment(ref settingsRevision);
        var current = session;
        if (current is not null)
            Volatile.Write(ref current.Reading, null);
        // Update touches UI elements, so it is queued on the dispatcher. It is skipped once the
        // view is disposed or the dispatcher is shutting down.
        if (!disposed && !Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!disposed)
                    Update();
            }));
    }
    public void SetAudioSource(SharedFrameSource value)
    {
        Stop();
        // Stays set for the life of the view, even when value is null. In that case Start refuses
        // to run.
        separateAudio = true;
        audioSource = value;
        if (IsLoaded)
            Start();
        Update();
    }
    public void SetDisplaySuspended(bool value)
    {
        suspended = value;
        if (value)
            Stop();
        else if (IsLoaded)
            Start();
    }

    private void Start()
    {
        // Needs both sources. The session check makes repeated Loaded or resume calls harmless.
        if (disposed || suspended || source is null || audioSource is null || session is not null)
            return;
        var current = new Session(source, audioSource, source.SubscribeFrames());
        session = current;
        // Run loops until cancelled, so it gets a LongRunning task rather than a short pool work
        // item.
        current.Worker = Task.Factory.StartNew(() => Run(current), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        timer.Start();
    }

    private void Stop()
    {
        timer.Stop();
        var previous = session;
        session = null;
        if (previous is null)
            return;
        previous.Stop.Cancel();
        previous.Frames.Dispose();
        // The token source is disposed only after the worker finishes, because Run keeps waiting
        // on its WaitHandle until it exits.
        previous.Worker.ContinueWith(_ => previous.Stop.Dispose(), TaskScheduler.Default);
    }

    private void Run(Session current)
    {
        // Source timestamps are enabled only when audio and video share one source.
        var analysis = new AvSyncAnalysis(ReferenceEquals(current.Source, current.AudioSource));
        long lastAudio = 0;
        int revision = -1;
        AnalysisRegion selection = null;
        bool lost = false;
        try
        {
            while (!current.Stop.IsCancellationRequested)
            {
                var configured = Volatile.Read(ref settings);
                // Settings and revision are read once per pass, so one pass uses a single
                // consistent configuration.
                int sessionRevision = Volatile.Read(ref settingsRevision);
                var region = current.Source.AnalysisRegion;
                // A changed crop region invalidates brightness history measured over the old
                // region.
                if (region != selection)
                {
                    analysis.Reset();
                    selection = region;
                }
                if (sessionRevision != revision)
                {
                    analysis.Reset();
                    revision = sessionRevision;
                }
                // lost reports dropped frames, and a gap in video resets the analysis.
                var frames = current.Frames.Drain(out lost);
                bool frozen = current.Source.IsAnalysisPaused;
                try
                {
                    if (lost || frozen) analysis.Reset();
                    foreach (var item in frames)
                    {
                        // Frozen frames are still drained and disposed, but not analyzed.
                        if (frozen) continue;
                        using var cropped = current.Source.CropForAnalysis(item.Frame, false);
                        if (cropped is not null)
                            analysis.Video(cropped, item.ReceivedAt, configured.Flash);
                        // Updated even when cropping yields nothing, so this tracks frame arrival
                        // rather than analysed frames.
                        Volatile.Write(ref current.LastSignal, item.ReceivedAt);
                    }
                }
                finally
                {
                    // Every drained frame is disposed here, including when analysis throws.
                    foreach (var item in frames)
                        item.Dispose();
                }
                foreach (var read in current.AudioSource.Audio.ReadAfter(lastAudio))
                {
                    // A sequence gap means audio was missed, for example 41 followed by 43. The
                    // first read has no predecessor, because lastAudio starts at 0.
                    if (lastAudio > 0 && read.Sequence != lastAudio + 1)
                        analysis.Reset();
                    lastAudio = read.Sequence;
                    // The sequence still advances while frozen, so packets skipped during a freeze
                    // do not count as a gap afterwards.
                    if (frozen) continue;
                    var staleness = System.Diagnostics.Stopwatch.GetElapsedTime(read.ReceivedAt);
                    // Packets received over 0.5 s ago reset the analysis instead of being fed in.
                    if (staleness.TotalSeconds > 0.5) analysis.Reset();
                    else
                    {
                        analysis.Audio(read, configured.Channel, configured.AudioDb);
                        Volatile.Write(ref current.LastAudio, read.ReceivedAt);
                    }
                }
                // Over a second without video or audio clears the pairs, so old onsets cannot pair
                // with new ones.
                if (current.LastSignal != 0 && System.Diagnostics.Stopwatch.GetElapsedTime(
                    current.LastSignal).TotalSeconds > 1)
                    analysis.Reset();
                if (current.LastAudio != 0 && System.Diagnostics.Stopwatch.GetElapsedTime(
                    current.LastAudio).TotalSeconds > 1)
                    analysis.Reset();
                // Checked again after processing, so a pause or a settings change during this pass
                // is not published under the old revision.
                if (frozen || current.Source.IsAnalysisPaused ||
                    revision != Volatile.Read(ref settingsRevision))
                    analysis.Reset();
                // Reading and its revision are written separately. Update compares the revision
                // before trusting the reading.
                Volatile.Write(ref current.Reading, analysis.Reading);
                Volatile.Write(ref current.ReadingRevision, revision);
                // Polls about every 5 ms and exits at once when Stop cancels the token.
                if (current.Stop.Token.WaitHandle.WaitOne(5)) break;
            }
        }
        catch (Exception error)
        {
            // Any failure ends the worker and leaves the message for Update to show. No restart
            // happens until the session is replaced.
            Volatile.Write(ref current.Error, error.Message);
        }
    }

    private void Update()
    {
        var current = session;
        // A reading is shown only if it was computed under the current settings revision;
        // otherwise the view reports that it is waiting.
        var reading = current is null || Volatile.Read(ref current.ReadingRevision) !=
            Volatile.Read(ref settingsRevision)
            ? null : Volatile.Read(ref current.Reading);
        var configured = Volatile.Read(ref settings);
        const string instructions = "Use a test signal with a brief full-frame white flash and a " +
            "simultaneous beep at least two seconds apart. Each beep needs at least 100 ms of " +
            "preceding silence. Pairs must be within ±500 ms. Positive offset means audio is " +
            "later than video.";
        var error = session is null ? null : Volatile.Read(ref session.Error);
        // Frozen video takes priority over an error message, which in turn takes priority over the
        // waiting text.
        if (source?.IsAnalysisPaused ?? false)
        {
            readout.Text = "SYNC UNAVAILABLE • FROZEN VIDEO\n\nResume video analysis before " +
                "measuring flash-and-beep offset.";
            performance = "SYNC • frozen video";
        }
        else if (error is not null)
        {
            readout.Text = $"Sync analysis stopped: {error}";
            performance = "SYNC ERROR";
        }
        else if (reading is null)
        {
            readout.Text = $"WAITING FOR FLASH + BEEP\n\n{instructions}";
            performance = "SYNC · waiting";
        }
        else
        {
            performance = reading.SourceClock
                ? "SYNC · source clock"
                : "SYNC · arrival estimate";
            string measurement = reading.SourceClock
                ? "Measured from the source audio/video timestamps."
                : "Arrival-time estimate: audio packets are assumed to end at receipt. " +
                    "Capture batching, buffering and delivery jitter affect this result.";
            // Calibration is subtracted from offset and median, and the format forces a sign: 42.5
            // ms with 10 ms calibration shows "+32.5". "Last pair" is the current Stopwatch time
            // in seconds minus LastArrival, clamped at zero.
            readout.Text = string.Create(System.Globalization.CultureInfo.InvariantCulture,
$"Audio − video: {reading.OffsetMs - configured.Calibration:+0.0;-0.0;0.0} ms\n" +
$"Median: {reading.MedianMs - configured.Calibration:+0.0;-0.0;0.0} ms · " +
$"spread: {reading.SpreadMs:0.0} ms · {reading.Pairs} pairs (latest 10)\n" +
$"Video frame: {reading.FrameMs:0.0} ms · audio packet: {reading.PacketMs:0.0} ms\n" +
$"Last pair: {Math.Max(0, System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency - reading.LastArrival):0.0} s ago · " +
$"calibration: {configured.Calibration:0.0} ms\n\n{measurement}\n\n{instructions}");
        }
        // Without subscribers or a laid-out size, only the text block is updated.
        if (FrameReady is null || ActualWidth < 1 || ActualHeight < 1) return;
        // The rendered bitmap is capped at 1280x720 whatever the control's size.
        int width = (int)Math.Clamp(ActualWidth, 1, 1280);
        int height = (int)Math.Clamp(ActualHeight, 1, 720);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            draw.DrawRectangle(System.Windows.Media.Brushes.Black, null,
                new Rect(0, 0, width, height));
            var text = new System.Windows.Media.FormattedText(readout.Text,
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Segoe UI"), 14,
                System.Windows.Media.Brushes.WhiteSmoke, 1)
            {
                MaxTextWidth = Math.Max(1, width - 24),
                MaxTextHeight = Math.Max(1, height - 24)
            };
            draw.DrawText(text, new Point(12, 12));
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // The frame is disposed as soon as FrameReady returns, because of the using declaration.
        using var frame = ScopeFrame.Rent(width, height, width / (double)height, 0, TimeSpan.Zero, true);
        bitmap.CopyPixels(frame.WritableBuffer, width * 4, 0);
        FrameReady(frame);
    }

    public IReadOnlyDictionary<string, string> CaptureSettings()
    {
        var current = Volatile.Read(ref settings);
        // Values are stored in display units, with a one-based channel and a percent flash. This
        // lets RestoreSettings put them straight back into the text boxes.
        return new Dictionary<string, string>
        {
            ["channel"] = (current.Channel + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["flash"] = (current.Flash * 100).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["audio"] = current.AudioDb.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["calibration"] = current.Calibration.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    public void RestoreSettings(IReadOnlyDictionary<string, string> saved)
    {
        if (saved.TryGetValue("channel", out string value)) channel.Text = value;
        if (saved.TryGetValue("flash", out value)) flash.Text = value;
        if (saved.TryGetValue("audio", out value)) audio.Text = value;
        if (saved.TryGetValue("calibration", out value)) calibration.Text = value;
        // Setting each box raises TextChanged on its own. This final call also bumps the revision
        // when no saved key changed any text.
        RefreshSettings();
    }

    public void Dispose()
    {
        disposed = true;
        // Stops the worker before the sources are detached, so Run never sees null sources.
        Stop();
        if (source is not null)
            source.AnalysisSelectionChanged -= SelectionChanged;
        source = audioSource = null;
    }

    IEnumerable<ScopeControl> IScopeControls.GetControls()
    {
        // Each control writes into its text box instead of into settings. TextChanged then goes
        // through RefreshSettings, so the parsing and clamping are the same as for typed input.
        static ScopeControl ControlNumber(string id, string label,
            TextBox box, Func<double> read, double min, double max, double step,
            string unit = null, bool wholeNumber = false) =>
            ScopeControl.BoundedNumber(id, label, read, y =>
                box.Text = y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                min, max, step, unit, wholeNumber);
        return
        [
            ControlNumber("audio-channel", "Audio channel", channel,
                () => Volatile.Read(ref settings).Channel + 1,
                1, 64, 1, wholeNumber: true),
            ControlNumber("flash-threshold", "Flash threshold", flash,
                () => Volatile.Read(ref settings).Flash * 100, 10, 100, 1, "%"),
            ControlNumber("audio-threshold", "Audio threshold", audio,
                () => Volatile.Read(ref settings).AudioDb, -80, 0, 1, "dBFS"),
            ControlNumber("calibration", "Subtract from measurement", calibration,
                () => Volatile.Read(ref settings).Calibration, -500, 500, 1, "ms"),
            ScopeControl.Action("reset-measurements", "Reset measurements", ResetMeasurements)
        ];
    }

    // Holds the visible status, worker and shared-source subscriptions as
    // one atomically swapped unit.
    private sealed class Session(SharedFrameSource source, SharedFrameSource audioSource,
        VideoFrameSubscription frames)
    {
        public SharedFrameSource Source { get; } = source;
        public SharedFrameSource AudioSource { get; } = audioSource;
        public VideoFrameSubscription Frames { get; } = frames;
        public CancellationTokenSource Stop { get; } = new();
        /// <summary>
        /// Written by the worker and read on the UI thread. SelectionChanged nulls it to hide a
        /// reading from the old crop.
        /// </summary>
        public AvSyncReading Reading;
        /// <summary>
        /// Starts at -1, a value settingsRevision never has because it starts at 0 and only
        /// increments. No reading is shown until the worker publishes one.
        /// </summary>
        public int ReadingRevision = -1;
        /// <summary>
        /// Stopwatch timestamps of the last analysed video frame and audio packet. Zero means none
        /// yet.
        /// </summary>
        public long LastSignal, LastAudio;
        public string Error;
        /// <summary>
        /// Assigned by Start right after the session is published. Stop chains disposal of the
        /// token source onto it.
        /// </summary>
        public Task Worker;
    }
}
