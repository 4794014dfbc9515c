/*
 * A background loop produces a live test signal by copying one pre-rendered pattern buffer into a
 * fresh frame at the selected mode's rate. Each frame is stamped with a wall-clock timecode and
 * followed by the matching span of 48 kHz stereo 1 kHz tone. Settings choose the format and the
 * pattern. A change renders the new buffer first, then stops, swaps state and restarts only if the
 * loop was running. StartAsync and StopAsync track the loop through the worker task and its linked
 * cancellation source.
 */
using System.Diagnostics;

namespace BroadcastMonitor.Core;

internal sealed class TestPatternInputSource(VideoInputDescriptor descriptor) : IVideoInputSource, IAudioInputSource, IVideoInputConfiguration
{
	internal static readonly VideoMode[] Formats =
	[
		new("1080p5994", "1080p 59.94", 1920, 1080, 1001, 60000, VideoScanType.Progressive),
		new("1080p2997", "1080p 29.97", 1920, 1080, 1001, 30000, VideoScanType.Progressive),
		new("1080p25", "1080p 25", 1920, 1080, 1, 25, VideoScanType.Progressive),
		new("720p5994", "720p 59.94", 1280, 720, 1001, 60000, VideoScanType.Progressive),
		new("720p50", "720p 50", 1280, 720, 1, 50, VideoScanType.Progressive),
		new("2160p2997", "2160p 29.97", 3840, 2160, 1001, 30000, VideoScanType.Progressive),
		new("2160p25", "2160p 25", 3840, 2160, 1, 25, VideoScanType.Progressive),
		new("2160p5994", "2160p 59.94", 3840, 2160, 1001, 60000, VideoScanType.Progressive)
	];
	static readonly IReadOnlyList<InputSettingChoice> Patterns = GeneratedTestPatterns.Choices;
	VideoMode selectedMode = Formats[0];
	/// <summary>
	/// Falls back to colour bars when the descriptor's device id is not a known pattern id.
	/// </summary>
	string selectedPattern = Patterns.Any(choice => choice.Id == descriptor.DeviceId) ? descriptor.DeviceId : TestPatternIds.ColourBars;
	CancellationTokenSource? stop;
	Task? worker;
	long sequence;
	/// <summary>
	/// Cached pixels for the current mode and pattern. It is null until the first start or settings
	/// change, then copied into every frame.
	/// </summary>
	byte[]? pattern;
	public IReadOnlyList<InputSetting> GetSettings() =>
	[
		new("format", "Signal format", selectedMode.Id, Formats.Select(mode => new InputSettingChoice(mode.Id, mode.DisplayName)).ToList()),
		new("pattern", "Test pattern", selectedPattern, Patterns, GeneratedHdrPatterns.Description(selectedPattern))
	];
	public async Task ApplySettingsAsync(IReadOnlyDictionary<string, string> settings)
	{
		// Rejects an empty dictionary or any key other than "format" and "pattern". A key that is
		// left out keeps its current value.
		if (settings.Count == 0 || settings.Keys.Any(key => key is not ("format" or "pattern")))
			throw new ArgumentException("Select a signal format or test pattern.");
		var id = settings.TryGetValue("format", out var value) ? value : selectedMode.Id;
		var nextPattern = settings.TryGetValue("pattern", out var patternId) ? patternId : selectedPattern;
		if (!Patterns.Any(choice => choice.Id == nextPattern)) throw new ArgumentException("Unsupported test pattern.");
		var next = Formats.FirstOrDefault(mode => mode.Id == id) ?? throw new ArgumentException("Unsupported signal format.");
		// An unchanged mode and pattern returns without stopping the source.
		if (next == selectedMode && nextPattern == selectedPattern) return;
		// Rendering happens before StopAsync, so a running signal keeps flowing meanwhile. If
		// rendering throws, the old settings stay in place.
		var prepared = await Task.Run(() => CreatePattern(next.Width, next.Height, nextPattern)).ConfigureAwait(false);
		// Captured before StopAsync, which clears worker.
		var restart = worker is not null;
		await StopAsync().ConfigureAwait(false);
		selectedMode = next;
		selectedPattern = nextPattern;
		Descriptor = Descriptor with { DisplayName = Patterns.First(choice => choice.Id == selectedPattern).DisplayName };
		pattern = prepared;
		if (restart) await StartAsync().ConfigureAwait(false);
	}

	public VideoInputDescriptor Descriptor { get; private set; } = descriptor;

	public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped,
		"Stopped");

	public event Action<VideoFrame>? FrameArrived;
	public event Action<AudioPacket>? AudioArrived;
	public event Action<VideoInputStatus>? StatusChanged;

	public async Task StartAsync(CancellationToken cancellationToken = default)
	{
		if (worker is not null) return;
		// Renders only when nothing is cached, so a buffer prepared by ApplySettingsAsync is used
		// as is.
		pattern ??= await Task.Run(
			() => CreatePattern(selectedMode.Width, selectedMode.Height, selectedPattern),
			cancellationToken).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		// Linked so that either the caller's token or StopAsync ends the loop.
		stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		SetStatus(VideoInputState.Running, "Generated " + selectedMode.DisplayName + " · " + Patterns.First(choice => choice.Id == selectedPattern).DisplayName);
		worker = Task.Run(() => RunAsync(stop!.Token), CancellationToken.None);
	}

	async Task RunAsync(CancellationToken cancellationToken)
	{
		// The mode is captured once; a format change restarts the loop instead of altering this
		// one.
		var mode = selectedMode;
		// Example: 1080p5994 is 1001/60000, about 16.683 ms per frame.
		var interval = TimeSpan.FromSeconds(mode.FrameDuration / (double)mode.TimeScale);
		int nominalFrameRate = (int)Math.Round(mode.FramesPerSecond);
		var clock = Stopwatch.StartNew();
		long nextFrame = 0, audioPosition = 0;
		while (!cancellationToken.IsCancellationRequested)
		{
			int rowBytes = GeneratedHdrPatterns.RowBytes(mode.Width, selectedPattern);
			int length = rowBytes * mode.Height;
			var frame = VideoFrame.Rent(
				length, mode.Width, mode.Height, rowBytes, GeneratedHdrPatterns.PixelFormat(selectedPattern),
				Interlocked.Increment(ref sequence), clock.Elapsed, true,
				GeneratedHdrPatterns.ColorSpace(selectedPattern), GeneratedHdrPatterns.Transfer(selectedPattern), 1,
				new VideoAncillaryData([CreateTimecode(DateTime.Now, nominalFrameRate)]), mode.FramesPerSecond,
				codeRange: GeneratedHdrPatterns.CodeRange(selectedPattern));
			pattern.AsSpan().CopyTo(frame.WritablePixels);
			var frameHandler = FrameArrived;
			if (frameHandler is null) frame.Dispose();
			else frameHandler(frame);
			// The target is the rounded cumulative sample count at the end of frame n, so
			// per-frame counts vary but never drift. At 59.94 the frames get 801 (round 800.8),
			// then 1602−801=801, then 2402−1602=800.
			long target = (long)Math.Round(++nextFrame * interval.TotalSeconds * 48000);
			// Interleaved stereo, two doubles per sample frame.
			var samples = new double[(target - audioPosition) * 2];
			for (int frameIndex = 0; frameIndex < samples.Length / 2; frameIndex++)
			{
				double time = (audioPosition + frameIndex) / 48000d;
				// Peak √2·10^−0.9 ≈ 0.178, an RMS of about 0.126, which is −18 dB against the clip
				// level of 1.
				double amplitude = Math.Sqrt(2) * Math.Pow(10, -0.9);
				samples[frameIndex * 2] = amplitude * Math.Sin(2 * Math.PI * 1000 * time);
				// The right channel's phase wanders by up to ±0.8 rad at 0.4 rad/s relative to the
				// left.
				samples[frameIndex * 2 + 1] = amplitude * Math.Sin(2 * Math.PI * 1000 * time + 0.8 * Math.Sin(time * .4));
			}
			audioPosition = target;
			AudioArrived?.Invoke(AudioPacket.FromOwnedSamples(samples, 2, 48000, positiveClipLevel: 1));
			// The wait is measured against the next frame's scheduled time from loop start, so a
			// late frame does not accumulate drift. When behind schedule, the loop continues at
			// once.
			var wait = interval * (double)nextFrame - clock.Elapsed;
			if (wait > TimeSpan.Zero)
				await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
		}
	}

	internal static VideoTimecode CreateTimecode(DateTime localTime, int nominalFrameRate)
	{
		long nanoseconds = localTime.TimeOfDay.Ticks;
		// Frames within the current second are sub-second ticks scaled by the nominal rate; e.g.
		// 0.5 s at 60 gives 30. nanoseconds holds TimeOfDay in ticks, matching RawTimeScale.
		byte frames = (byte)(nanoseconds % TimeSpan.TicksPerSecond * nominalFrameRate / TimeSpan.TicksPerSecond);
		return new(VideoTimecodeSource.Generated, (byte)localTime.Hour, (byte)localTime.Minute,
			(byte)localTime.Second, frames, VideoTimecodeFlags.None,
			NominalFrameRate: nominalFrameRate, RawValue: nanoseconds, RawTimeScale: TimeSpan.TicksPerSecond);
	}

	internal static byte[] CreatePattern(int width, int height, string patternId) =>
		GeneratedTestPatterns.Create(width, height, patternId);

	public async Task StopAsync(CancellationToken cancellationToken = default)
	{
		// Does nothing when not running.
		if (worker is null) return;
		stop!.Cancel();
		// A cancelled Task.Delay surfaces as OperationCanceledException, which is the expected way
		// the loop ends.
		try { await worker.ConfigureAwait(false); } catch (OperationCanceledException) { }
		worker = null;
		stop.Dispose();
		stop = null;
		SetStatus(VideoInputState.Stopped, "Stopped");
	}

	void SetStatus(VideoInputState state, string message)
	{
		Status = new VideoInputStatus(state, message);
		StatusChanged?.Invoke(Status);
	}
	public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
