using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed partial class AudioScopeView : Grid, IScopeColorInspection, IScopeView, IScopeFrameSource, IScopeRegionInspection, IAudioPlaybackScope, IScopeReferences, IScopeControls
{
	public FrameworkElement Element => this;
	public FrameworkElement PrimarySelector => toolbarControls;
	public FrameworkElement ChannelCountSelector => channelCount;
	internal int DisplayedChannelCount => SelectedChannelCount > 0
		? SelectedChannelCount
		: state?.AvailableChannels > 0 ? state.AvailableChannels : readings.Length;
	public FrameworkElement OptionsElement => options;
	public double DisplayAspectRatio => 0;
	public string PerformanceText => readings.Length == 0
		? "NO AUDIO"
		: $"{readings.Length} CH · {state?.SampleRate / 1000d:0.#} kHz" +
			(IsHistory
				? gpuPhase.IsHistoryActive ? " · GPU history" : " · CPU history"
				: gpuPhase.IsActive ? IsRta ? " · GPU RTA" : " · GPU trace" : " · CPU fallback") +
			" · " + meterPerformance;
	internal long ProcessedAudioSequence => state != null ? Interlocked.Read(ref state.Cursor) : 0;
	public event Action<ScopeFrame>? FrameReady;
	public void SetInputId(string id)
	{
		// Inputs are usually displayed one after another. Keep a small input-specific
		// width without adding a persistence setting for every input matrix the
		// operator has encountered. Clear selection is only a remembered default for
		// an input that has not been configured yet.
		if (inputId == id || id == null)
			return;

		// The outgoing input keeps its chosen width before the switch, so returning to it restores
		// that width.
		if (inputId != null)
			inputChannelCounts[inputId] = SelectedChannelCount;

		// A remembered width wins. Otherwise only the very first input inherits the current
		// selection; every later unseen input starts at 0, meaning all channels.
		int selection = inputChannelCounts.TryGetValue(id, out int width)
			? width
			: inputId == null && !hasInputChannelCounts ? SelectedChannelCount : 0;
		inputId = id;
		hasInputChannelCounts = true;
		// The flag stops the selection-changed handler from treating this reset of the list as an
		// operator choice. The width itself is applied later through pendingChannelCount.
		refreshingChannelCount = true;
		try
		{
			channelCount.ItemsSource = new[] { "All" };
			channelCount.SelectedIndex = 0;
		}
		finally
		{
			refreshingChannelCount = false;
		}
		pendingChannelCount = selection;
	}
	public void SetSource(SharedFrameSource? source)
	{
		ScopeHoverStatus.SetText(this, "");
		SetScopeRegion(0, 0);
		pendingChannelCount = SelectedChannelCount;
		refreshingChannelCount = true;
		try
		{
			channelCount.ItemsSource = new[] { "All" };
			channelCount.SelectedIndex = 0;
		}
		finally
		{
			refreshingChannelCount = false;
		}
		RefreshWorkerSettings();
		ResetAnalysis(source);
	}

	private void ResetAnalysis(SharedFrameSource? source)
	{
		// Scheduling and the worker stop before state is replaced, so neither a tick nor the old
		// worker can read a half-reset view.
		StopSchedule();
		StopWorker();
		state = source == null ? null : new(source);
		channelLayout = null;
		EndChannelSolo();
		monitorOutput.Reset();
		readings = Array.Empty<AudioMeterReading>();
		loudnessReading = AudioLoudnessReading.Empty;
		phaseReading = new(Array.Empty<AudioPhasePoint>(), double.NaN);
		waveformReading = Array.Empty<double[]>();
		surroundReading = AudioSurroundReading.Empty;
		secondSpectrumReading = AudioSpectrumReading.Empty;
		history.Clear();
		historySamples = Array.Empty<HistorySample>();
		// The generation bump lets consumers of history samples tell that earlier samples belong
		// to a previous source.
		historyGeneration++;
		historyRms.Reset();
		lastHistoryReadings = null;
		spectrumReading = AudioSpectrumReading.Empty;
		channelSpectrumReadings = Array.Empty<AudioSpectrumReading>();
		channelWaterfallReading = default;
		waterfall.Reset();
		ResetSoftwareRendering();
		stale = true;
		qualityReadings = Array.Empty<AudioQualityReading>();
		levelCard.Present(Array.Empty<AudioQualityReading>(), -23);
		qualityCard.Present(Array.Empty<AudioQualityReading>(), -23);
		// Pending clear-hold requests belong to the old source and are discarded.
		while (clearHold.TryDequeue(out _)) { }
		PreparePhase();
		Interlocked.Exchange(ref clearIntegrated, 0);
		displayedSnapshotRevision = 0;
		SetMeterWidth(40 + ChannelWidth * DisplayedChannelCount);
		FitMeters();
		meters.InvalidateVisual(); phase.InvalidateVisual();
		if (source != null)
		{
			StartWorker();
			UpdateSchedule();
		}
	}
	public void SetOutputEnabled(bool enabled)
	{
		outputEnabled = enabled;
		UpdateSchedule();
	}
	public void SetResizePresentationHeld(bool held)
	{
		if (resizePresentationHeld == held)
			return;
		resizePresentationHeld = held;
		gpuPhase.DisplayHeld = held;
		if (held)
			return;
		// Resume presentation of the analysis that arrived while resizing instead
		// of redundantly restarting capture or decode.
		displayedSnapshotRevision = -1;
		resizePresentationRefreshPending = true;
		levelCard.Present(qualityReadings, SelectedLoudnessTarget);
		qualityCard.Present(qualityReadings, -23);
	}
	public void SetDisplaySuspended(bool suspended)
	{
		displaySuspended = suspended;
		qualityActive = qualityEnabled && IsLoaded && !suspended &&
			(IsVisible || outputEnabled || FrameReady != null);
		UpdateSchedule();
	}
	private void UpdateQualityCard()
	{
		qualityEnabled = showQualityCard.IsChecked == true;
		qualityCards.Visibility = qualityEnabled ? Visibility.Visible : Visibility.Collapsed;
		// Do not allow a previously displayed read-only report to come back to
		// life when the operator reopens the card. The next captured packet has
		// resumed the analyzer.
		qualityReadings = Array.Empty<AudioQualityReading>();
		levelCard.Present(Array.Empty<AudioQualityReading>(), -23);
		qualityCard.Present(Array.Empty<AudioQualityReading>(), -23);
		UpdateSchedule();
	}
	private void UpdateSchedule()
	{
		// Quality analysis runs only when its card is on and the result can be seen, listened to
		// or exported through FrameReady.
		qualityActive = qualityEnabled && IsLoaded && !displaySuspended &&
			(IsVisible || outputEnabled || FrameReady != null);
		// Without a loaded view, while suspended or with no source, no scheduler registration is
		// kept at all.
		if (!IsLoaded || displaySuspended || state == null)
		{
			StopSchedule();
			return;
		}
		// At most one registration exists; repeated calls reuse it.
		if (scheduleRegistration == null)
			scheduleRegistration = ScopeScheduler.Register(
				Dispatcher, TickAudio, false, 60, null, () => ScopeScheduling.GetIsPreferred(this));
	}
	private void StopSchedule()
	{
		scheduleRegistration?.Dispose();
		scheduleRegistration = null;
	}
	private void TickAudio()
	{
		long started = ScopeUiWork.Start();
		try
		{
			ReadSharedAnalysis();
			if (CanStartRender())
				Update(null, EventArgs.Empty);
		if (IsHistory && !resizePresentationHeld && !displaySuspended &&
			state?.Source.NeedsDecodeHeadroom != true &&
			historySamples.Length > 0)
			gpuPhase.AdvanceHistory();
		}
		finally { ScopeUiWork.End("audio-update", started); }
	}
	private bool CanStartRender()
	{
		if (displaySuspended)
			return false;
		if (!resizePresentationHeld)
			gpuPhase.PublishReady();
		if (state?.Source.NeedsDecodeHeadroom == true)
			return false;
		// While a GPU result is waiting to be exported, no new render starts, so render pacing
		// follows what was actually presented.
		if (!resizePresentationHeld && gpuPhase.IsVisible && FrameReady == null && gpuPhase.HasUnpublishedOutput)
		{
			// A visible source must not feed an unexported GPU result back into
			// render/input-rate control. Render must follow actual presentation.
			return false;
		}
		var current = state;
		var snapshot = current == null ? null : Volatile.Read(ref current.Snapshot);
		return snapshot != null && snapshot.Revision != displayedSnapshotRevision &&
			snapshot.RoutingRevision == Interlocked.Read(ref routingRevision);
	}
	private void Update(object? sender, EventArgs args)
	{
		if (displaySuspended)
			return;
		var current = state;
		var snapshot = current == null ? null : Volatile.Read(ref current.Snapshot);
		// A snapshot is ignored if it was already shown or was built under an earlier routing
		// revision, so stale routes never reach the display.
		if (snapshot == null || snapshot.Revision == displayedSnapshotRevision ||
			snapshot.RoutingRevision != Interlocked.Read(ref routingRevision))
			return;
		displayedSnapshotRevision = snapshot.Revision;
		bool phaseChanged = !ReferenceEquals(phaseReading, snapshot.Phase),
			waveformChanged = !ReferenceEquals(waveformReading, snapshot.Waveform);
		readings = snapshot.Levels;
		// Routes are clamped to the new reading count before anything draws, so a channel count
		// that shrank cannot leave a route beyond the last channel.
		ClampRoutes(readings.Length);
		loudnessReading = snapshot.Loudness;
		phaseReading = snapshot.Phase;
		waveformReading = snapshot.Waveform;
		bool spectrumChanged = spectrumReading.Revision != snapshot.Spectrum.Revision;
		bool wasStale = stale;
		spectrumReading = snapshot.Spectrum;
		channelWaterfallReading = snapshot.ChannelWaterfall;
		secondSpectrumReading = snapshot.SecondSpectrum;
		channelSpectrumReadings = snapshot.ChannelSpectra;
		bool surroundChanged = !ReferenceEquals(surroundReading, snapshot.Surround);
		surroundReading = snapshot.Surround;
		stale = snapshot.Stale;
		if (!ReferenceEquals(qualityReadings, snapshot.Quality))
		{
			qualityReadings = snapshot.Quality;
			if (!resizePresentationHeld)
			{
				levelCard.Present(qualityReadings, SelectedLoudnessTarget);
				qualityCard.Present(qualityReadings, -23);
			}
		}
		bool historyChanged;
		if (analysisSource == null)
			historyChanged = allowsWaveform && RecordHistory();
		else
		{
			historyChanged = !ReferenceEquals(historySamples, analysisSource.historySamples);
			historySamples = analysisSource.historySamples;
			historyGeneration = analysisSource.historyGeneration;
		}
		// While a resize is held, the pending refresh flag stays set so the first unheld update
		// redraws even if no acquisition changed.
		bool acquisitionChanged = resizePresentationRefreshPending ||
			(IsSurround ? surroundChanged : IsHistory ? historyChanged : IsRta ? spectrumChanged : IsWaveform ? waveformChanged : phaseChanged);
		if (!resizePresentationHeld)
			resizePresentationRefreshPending = false;
		if (!resizePresentationHeld && (acquisitionChanged || wasStale != snapshot.Stale))
		{
			PreparePhase(); PrepareWaterfall();
		}
		if (monitorOutput.TakeFailure())
		{
			EndChannelSolo();
			listen.IsChecked = false;
			listen.ToolTip = "The selected audio output is unavailable. Check Audio output in scope settings and try again.";
		}
		if (resizePresentationHeld)
			return;
		SetMeterWidth(40 + ChannelWidth * DisplayedChannelCount);
		FitMeters();
		ObserveMeterPerformance();
		meters.InvalidateVisual();
		if (acquisitionChanged || wasStale != snapshot.Stale)
			phase.InvalidateVisual();
		RefreshAudioHover();
		if (!IsHistory || acquisitionChanged || wasStale != snapshot.Stale)
			PublishRaster();
	}
	private void PrepareWaterfall()
	{
		phase.InvalidateVisual();
	}
	protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
	{
		base.OnDpiChanged(oldDpi, newDpi);
		// ScopePresenter subscribes after its child's OnDpiChanged callback. The
		// display environment must nevertheless own its batched trace-width
		// update independently of the parent's subscription order.
		if (phase == null)
			return;
		PreparePhase();
		phase.InvalidateVisual();
	}
	internal double OutputTraceBaseline => traceWidth.OutputBaseline;
	private void UpdateTraceSizing(Size size)
	{
		var dpi = VisualTreeHelper.GetDpi(phase);
		traceWidth.DpiScale = dpi.DpiScaleY;
		// The trace width is sized to the plot area of the current mode, in device pixels, so
		// lines keep a constant physical thickness across DPI. The phase plot is square, using the
		// smaller of width minus 48 and height minus 108.
		Rect plot = IsHistory
			? HistoryPlot(size)
			: IsWaveform ? new Rect(60, 40, Math.Max(1, size.Width - 90), Math.Max(1, size.Height - 80))
			: IsRta ? new Rect(0, 0, Math.Max(1, size.Width - 55), Math.Max(1, size.Height * .46 - 30))
			: new Rect(0, 0, Math.Max(1, Math.Min(size.Width - 48, size.Height - 108)), Math.Max(1, Math.Min(size.Width - 48, size.Height - 108)));
		traceWidth.SetPlotSize(plot.Width * dpi.DpiScaleX, plot.Height * dpi.DpiScaleY, IsWaveform);
	}
	private void PreparePhase()
	{
		UpdateTraceSizing(phase.RenderSize);
		if (IsSurround)
		{
			gpuPhase.Visibility = Visibility.Hidden; return;
		}
		if (stale || waveformReading.Length == 0 || !IsWaveform)
			waveformTrace.Reset();
		if (stale || phaseReading.Points.Length == 0 || IsRta)
			phaseTrace.Reset();
		gpuPhase.Visibility = Visibility.Visible;
		if (IsHistory)
			PrepareHistory();
		else if (IsRta)
			gpuPhase.SubmitSpectrum(
				stale ? AudioSpectrumReading.Empty : spectrumReading, traceWidth.LogicalValue,
				SelectedSpectrumSignal is AudioSpectrumSignal.Stereo or AudioSpectrumSignal.MidSide
					? secondSpectrumReading : AudioSpectrumReading.Empty,
				SelectedSpectrumSignal == AudioSpectrumSignal.AllChannels
					? channelSpectrumReadings : null,
				SelectedChannelWaterfall ? channelWaterfallReading : default);
		else gpuPhase.Submit(stale || IsRta || IsWaveform ? Array.Empty<AudioPhasePoint>() : phaseReading.Points, IsWaveform ? 1 : magnification.Value,
			(int)Math.Round(phaseIntensity.Value), phaseXy.IsChecked == true,
			(int)Math.Round(phasePersistence.Value), IsWaveform,
			IsWaveform ? (stale ? Array.Empty<double[]>() : waveformReading) : null,
			IsWaveform ? SelectedWaveformChannels : 0, traceWidth.Value,
			WhiteTrace, false, traceContrast.Percent);
	}

	private void StartWorker()
	{
		if (analysisSource != null)
			return;
		// A worker is started only when no earlier one is still running, so two workers never
		// share one state.
		if (state != null && (workerTask == null || workerTask.IsCompleted))
		{
			var cancellation = new CancellationTokenSource();
			workerCancellation = cancellation;
			var current = state;
			long monitorGeneration = monitorOutput.Generation;
			workerTask = Task.Factory.StartNew(() => AudioWorker(current, cancellation.Token, monitorGeneration),
				CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}
	}
	private void StopWorker()
	{
		var cancellation = workerCancellation;
		var task = workerTask;
		workerCancellation = null; workerTask = null;
		if (cancellation == null) return;
		cancellation.Cancel();
		// When a task exists, the token source is disposed only after the task ends, because the
		// running worker still reads the token.
		if (task == null) cancellation.Dispose();
		else task.ContinueWith(_ => cancellation.Dispose(), CancellationToken.None,
			TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
	}
	/// <summary>
	/// Runs on the worker before each pass: a new FFT size or bass mode replaces the spectrum
	/// analysers, and a new program route restarts program loudness, since both were measured
	/// under the old settings.
	/// </summary>
	private static void ApplySettings(SourceState current, WorkerSettings settings)
	{
		if (current.Spectrum?.FftSize != settings.FftSize || current.Spectrum.EnhancedBass != settings.EnhancedBass)
		{
			current.Spectrum = new(true, settings.FftSize, settings.EnhancedBass, 30, true, null);
			current.SecondSpectrum = new(true, settings.FftSize, settings.EnhancedBass, 30, true, null);
			current.StereoSum = new(true, settings.FftSize, settings.EnhancedBass, 30, true, null);
		}
		if (current.ProgramRoutingRevision == settings.ProgramRoutingRevision)
			return;
		current.ProgramRoutingRevision = settings.ProgramRoutingRevision;
		current.Loudness.Reset();
	}
	private void AudioWorker(AudioScopeView.SourceState current, CancellationToken cancellation, long monitorGeneration)
	{
		var trace = new AudioPhaseReading(Array.Empty<AudioPhasePoint>(), double.NaN);
		var waveform = new AudioWaveformAnalysis();
		var surround = new AudioSurroundAnalysis(true);
		var routeMix = new AudioBusBuffer(); var tapMix = new AudioBusBuffer();
		var currentWaveform = Array.Empty<double[]>();
		var readingQueue = new Queue<AudioMeterReading[]>();
		var currentReadings = Array.Empty<AudioMeterReading>();
		int queueSampleRate = 0, queueTimer = 0; long lastPublishedCursor = 0;
		long lastReadingPublish = 0, lastPhasePublish = 0;
		long traceDiagnosticTimestamp = Stopwatch.GetTimestamp(), lastSpectrumRevision = -1;
		long appliedRoutingRevision = -1;
		// The worker exits once cancelled or once state points to a different source, so a
		// replaced source ends its own loop.
		while (!cancellation.IsCancellationRequested && ReferenceEquals(state, current))
		{
			var settings = Volatile.Read(ref workerSettings);
			ApplySettings(current, settings);

			if (clearHold.TryDequeue(out _))
			{
				// Readings are cloned before their peak holds are cleared, because the array may
				// already be in a published snapshot the UI is reading.
				readingQueue.Clear(); currentReadings = (AudioMeterReading[])currentReadings.Clone();
				for (int route = 0; route != current.Analysis.Channels; ++route)
				{
					current.Analysis.ClearHold(route);
					if ((uint)route < (uint)currentReadings.Length) currentReadings[route] = WithoutPeakHolds(currentReadings[route]);
				}
				while (clearHold.TryDequeue(out _)) { }
			}
			// The exchange reads and clears the request in one step, so a request made during this
			// pass is not lost.
			if (Interlocked.Exchange(ref clearIntegrated, 0) != 0)
				current.Loudness.ClearIntegrated();
			var packets = current.Source.Audio.ReadAfter(current.Cursor);
			long completedAt = Stopwatch.GetTimestamp();
			foreach (var captured in packets)
			{
				// A gap in packet sequence numbers means audio was lost, so level continuity and
				// quality readings restart instead of bridging the gap. The first packet (cursor
				// 0) never counts as a gap.
				if (current.Cursor > 0 && captured.Sequence != current.Cursor + 1)
				{
					current.Analysis.ResetContinuity();
					current.Quality.Reset();
				}
				current.Cursor = captured.Sequence;
				// Packets older than a quarter second at the start of this batch are counted and
				// skipped rather than analysed, so a backlog cannot replay old audio into the
				// meters; the cursor still advances past them.
				if (Stopwatch.GetElapsedTime(captured.ReceivedAt,
					completedAt).TotalSeconds > 0.25)
				{
					current.Analysis.ResetContinuity();
					current.Quality.Reset();
					Interlocked.Increment(ref StaleAudioPackets);
					continue;
				}
				// Read the operator's channel selection immediately before
				// processing each packet. A long source queue must not continue to
				// measure every captured channel after the user has selected only
				// mono or belt/braces stereo.
				settings = Volatile.Read(ref workerSettings);
				if (current.AvailableChannels != captured.Packet.Channels)
				{
					current.AvailableChannels = captured.Packet.Channels;
					int available = captured.Packet.Channels;
					_ = Dispatcher.InvokeAsync(() =>
					{
						// Keep "All" selected and present a scroll-bar maximum
						// relative to this input/device's exact channel
						// count.
						UpdateAvailableChannels(current, available);
					});
				}
				// Settings are read again after the channel-count check so the selection applied
				// here reflects any change made while earlier packets in this batch were
				// processed.
				var packet = captured.Packet.SelectChannels(settings.ChannelCount);
				var layout = current.Layout;
				// A new layout is built whenever the channel count or channel mask changes, and
				// every spectrum, loudness and surround accumulator is reset because its history
				// belongs to the old layout.
				if (layout == null || layout.Channels != packet.Channels || layout.Mask != packet.ChannelMask)
				{
					layout = new(packet);
					// Remembered restored routes are applied against the physical
					// channel layout, so any pair of physical channels remains an
					// exact operator route rather than silent mono UI state.
					Volatile.Write(ref current.Layout, layout);
					var discovered = layout;
					_ = Dispatcher.InvokeAsync(() => ApplyChannelLayout(current, discovered));
						current.Loudness.Reset();
					current.Spectrum.Reset();
					current.SecondSpectrum.Reset();
					current.StereoSum.Reset();
					current.ChannelSpectra.Reset();
					surround = new(true);
					// Do not invalidate decoder/level continuity merely because
					// a room's input signals were aggregated differently or the
					// input identifier changed while Broadcast Monitor kept
					// running. Selecting a different route can create a real new
					// PCM discontinuity, but observing a route's DAW input must
					// never restart every other room's true-peak/meter history.
					current.Analysis.ResetContinuity();
				}
				settings = Volatile.Read(ref workerSettings);
					int[] programLeft = settings.ProgramCustomized ? settings.ProgramOne : layout.DefaultLeft,
						programRight = settings.ProgramCustomized ? settings.ProgramTwo : layout.DefaultRight;
				// The program mix feeds both the listening output and loudness, so it is built
				// before the suspended check; a suspended view still forwards audio to the monitor
				// output.
				bool programMixed = AudioBusMixer.Mix(packet, programLeft, programRight, routeMix);
				bool tapMixed = false;
				// A suspended source still acknowledges input continuity. That
				// keeps a hidden, throttled, or minimized receiver loss-free on the
				// hardware monitor path, while deliberately avoiding the far more
				// expensive analysis work.
				if (displaySuspended)
				{
					current.Quality.Reset();
					if (!cancellation.IsCancellationRequested && ReferenceEquals(state, current))
						monitorOutput.ProcessProgram(packet, routeMix, programMixed, monitorGeneration);
					continue;
				}
				if (qualityActive)
					current.Quality.Process(packet);
				else
					current.Quality.Reset();
				if (queueSampleRate != packet.SampleRate)
				{
					readingQueue.Clear();
					queueSampleRate = packet.SampleRate;
					// The meter queue takes one reading per sixtieth of a second of audio, for
					// example 800 frames at 48 kHz. The timer is at least 1 so a very low sample
					// rate cannot stall the loop.
					queueTimer = Math.Max(1, queueSampleRate / 60);
				}
				// A packet is split at each timer boundary so a reading is enqueued exactly when a
				// sixtieth of a second of audio has been processed, even when the boundary falls
				// inside a packet.
				for (int offset = 0; offset != packet.FrameCount;)
				{
					int frames = Math.Min(queueTimer, packet.FrameCount - offset);
					current.Analysis.Process(packet, offset, frames, settings.Ballistics);
					offset += frames; queueTimer -= frames;
					if (queueTimer == 0)
					{
						readingQueue.Enqueue(current.Analysis.Readings());
						while (readingQueue.Count > 4) readingQueue.Dequeue();
						queueTimer = Math.Max(1, queueSampleRate / 60);
					}
				}
				current.LastReceived = captured.ReceivedAt; current.SampleRate = packet.SampleRate;
				// Only the selected orientation and its configured external return
				// are mixed for metering, one buffer at a time while the packet is
				// hot. All inputs are already in the shared immutable snapshot;
				// there is no per-channel metering loop or hidden all-input buffer.
				bool measurementNeedsAlternateMix = !settings.SpectrumEnabled &&
					!settings.WaveformEnabled && !settings.SurroundEnabled &&
					AudioBusMixer.Mix(packet, settings.PhaseOne, settings.PhaseTwo, tapMix);
				// Output is withheld once this worker has been cancelled or its state replaced, so
				// a retired worker cannot push audio under a newer monitor generation.
				if (!cancellation.IsCancellationRequested && ReferenceEquals(state, current))
					monitorOutput.ProcessProgram(packet, routeMix, programMixed, monitorGeneration);
				if (programMixed)
				{
					// Whole-program devices measure the same muted orientation and
					// trim used for emergency monitoring. Backup-program muting must
					// not mute an unrelated external return on that contribution.
					current.Loudness.Process(routeMix);
					// All Channels needs every physically captured channel but no
					// metering tap. Only the users selected signal is FFT'd; the
					// all-input/channel fan-out is resolved and cached at capture
					// rate rather than in the compute or UI loops.
					if (settings.SpectrumSignal != AudioSpectrumSignal.AllChannels)
						current.Spectrum.Process(routeMix, settings.SpectrumEnabled, settings.SpectrumSignal);
					if (settings.SpectrumEnabled &&
						settings.SpectrumSignal is AudioSpectrumSignal.Stereo or AudioSpectrumSignal.MidSide)
						current.SecondSpectrum.Process(routeMix, true,
							settings.SpectrumSignal == AudioSpectrumSignal.Stereo
								? AudioSpectrumSignal.Right : AudioSpectrumSignal.Side);
					if (settings.SpectrumEnabled && settings.SpectrumSignal == AudioSpectrumSignal.Stereo)
						current.StereoSum.Process(routeMix, true, AudioSpectrumSignal.Sum);
				}
					if (settings.SpectrumEnabled && (settings.SpectrumSignal == AudioSpectrumSignal.AllChannels ||
						settings.ChannelWaterfallEnabled))
						current.ChannelSpectra.Process(packet, settings.FftSize, settings.EnhancedBass,
							settings.SpectrumSignal == AudioSpectrumSignal.AllChannels ? current.Spectrum : null,
							settings.ChannelWaterfallEnabled);
				else
				{
					if (settings.SpectrumSignal == AudioSpectrumSignal.AllChannels)
						current.Spectrum.ProcessAllChannels(packet, false);
					current.ChannelSpectra.Reset();
				}
				if (settings.SurroundEnabled)
					surround.Process(packet, settings.MatrixRows * 16, settings.MatrixColumns * 16);
				if (measurementNeedsAlternateMix)
					trace = AudioMeterAnalysis.Phase(tapMix);
				else if (!settings.SurroundEnabled)
					trace = new AudioPhaseReading(Array.Empty<AudioPhasePoint>(), double.NaN);
				if (settings.WaveformEnabled)
					waveform.Process(packet);
				else
				{
					waveform.Reset();
					currentWaveform = Array.Empty<double[]>();
				}
			}
			long now = Stopwatch.GetTimestamp();
			bool spectrumChanged = settings.SpectrumEnabled &&
				current.Spectrum.Revision != lastSpectrumRevision;
			// One state trace per selected output cadence. Never emit by signal or
			// UI, as that can flood and distort the operator's evidence.
			bool readingTick = readingQueue.Count > 0 && (lastReadingPublish == 0 ||
				Stopwatch.GetElapsedTime(lastReadingPublish, now).TotalMilliseconds >= RouteHeight);
			bool decayTick = !settings.SpectrumEnabled && !settings.WaveformEnabled &&
				!settings.SurroundEnabled &&
				current.Cursor != lastPublishedCursor;
			bool phaseTick = lastPhasePublish == 0 || Stopwatch.GetElapsedTime(lastPhasePublish, now).TotalMilliseconds >= 30;
			if (!displaySuspended && (readingTick || decayTick || spectrumChanged || phaseTick))
			{
				// The signal is stale when nothing has been received yet, or when more than 0.25 s
				// has passed since the last packet and the source is not buffering.
				bool stale = current.LastReceived == 0 ||
					(!current.Source.IsBuffering &&
						Stopwatch.GetElapsedTime(current.LastReceived, now).TotalSeconds >
							0.25);
				if (stale)
				{
					// While stale, meters decay by the time elapsed since the last publish, so
					// levels fall smoothly instead of freezing at their last value.
					current.Analysis.Decay(Stopwatch.GetElapsedTime(current.LastUpdate, now).TotalSeconds, settings.Ballistics);
					readingQueue.Clear();
					currentReadings = current.Analysis.Readings();
					// Retain an empty-channel placeholder deliberately. It preserves
					// every route's scale and label while the meters decay with no
					// leftover history. Stop only observational FFTs, trace
					// persistence and quality readings.
					if (!current.NoSignal)
						current.Spectrum.Reset();
					current.Quality.Reset();
					waveform.Reset(); currentWaveform = Array.Empty<double[]>();
					surround = new(true); current.SecondSpectrum.Reset();
					current.StereoSum.Reset(); current.ChannelSpectra.Reset();
				}
				else if (readingTick)
				{
					// Rationalize the meter to the configured RouteHeight cadence.
					// A long capture queue can make All Channels contain many tiny
					// input bursts. Clock peaks and loudness from every PCM block,
					// but reveal display readings only as the configured inter-frame
					// cadence elapses. RouteHeight Fast/Medium/Slow means faster/
					// medium/slower state observation and hides operating-system
					// capture throttling that would otherwise look like renderer lag.
					currentReadings = readingQueue.Dequeue(); lastReadingPublish = now;
				}
				if (settings.WaveformEnabled && !stale && current.Cursor != lastPublishedCursor)
					currentWaveform = waveform.Reading();
				else if (!settings.WaveformEnabled || stale)
					currentWaveform = Array.Empty<double[]>();
				current.NoSignal = stale;
				current.LastUpdate = now; lastPhasePublish = now; lastPublishedCursor = current.Cursor;
				var snapshotReadings = currentReadings;
				var snapshotLoudness = current.Loudness.Reading();
				var snapshotPhase = trace;
				var snapshotWaveform = currentWaveform;
				var snapshotSpectrum = settings.SpectrumSignal == AudioSpectrumSignal.Stereo
					? current.StereoSum.Reading().WithSpectrum(current.Spectrum.Reading())
					: current.Spectrum.Reading();
				bool snapshotStale = stale;
				long snapshotCursor = current.Cursor, snapshotRoutingRevision = settings.RoutingRevision;
				// The revision rises on every publish; the UI compares it with the revision it
				// last displayed to skip snapshots it has already drawn.
				long snapshotRevision = ++publicationRevision;
				var snapshotSecondSpectrum = current.SecondSpectrum.Reading();
				var snapshotSurround = stale ? AudioSurroundReading.Empty : surround.Reading;
				var snapshotQuality = stale ? Array.Empty<AudioQualityReading>() : current.Quality.Readings;
				var snapshotChannelSpectra = stale ? Array.Empty<AudioSpectrumReading>() : current.ChannelSpectra.Reading();
				var snapshotChannelWaterfall = stale ? default : current.ChannelSpectra.WaterfallReading();
				var snapshot = new WorkerSnapshot(snapshotReadings, snapshotLoudness,
					snapshotPhase, snapshotWaveform, snapshotSpectrum, snapshotStale,
					snapshotCursor, snapshotRoutingRevision,
					snapshotRevision, snapshotSecondSpectrum, snapshotSurround, snapshotQuality,
					snapshotChannelSpectra, snapshotChannelWaterfall);
				lastSpectrumRevision = current.Spectrum.Revision;
				// Publishing is skipped after cancellation or a source change, so a retired worker
				// cannot overwrite the snapshot of a newer state.
				if (!cancellation.IsCancellationRequested && ReferenceEquals(state, current))
					Volatile.Write(ref current.Snapshot, snapshot);
			}
			if (SignalPathTrace.Enabled &&
				Stopwatch.GetElapsedTime(traceDiagnosticTimestamp).TotalSeconds >= 1)
			{
				SignalPathTrace.Write("audio", $"cursor={current.Cursor} staleSkipped={StaleAudioPackets} missingBytes={monitorOutput.MissingBytes} primingBytes={monitorOutput.PrimingBytes} clears={monitorOutput.QueueClears} submittedBytes={monitorOutput.SubmittedBytes}");
				traceDiagnosticTimestamp = Stopwatch.GetTimestamp();
			}
			// The five millisecond wait paces polling and also wakes at once when cancellation is
			// signalled.
			if (cancellation.WaitHandle.WaitOne(5)) break;
		}
	}
}
