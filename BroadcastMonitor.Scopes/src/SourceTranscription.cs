/*
 * Runs live speech-to-text on the shared source's audio and publishes each recognised segment as
 * an audio-transcription caption on that source. Callers hold leases from Request: the first lease
 * starts a background worker, and the last one released stops it. Configure, ModelInstalled and
 * ReloadNpuEncoder restart the worker while leases are held. Every stop increments a generation
 * counter under the lock, so a superseded worker cannot publish, set status or clear state for its
 * successor. Each new worker first awaits the previous one, then RunAsync picks a CUDA, Intel NPU,
 * AMD NPU or CPU backend and transcribes audio chunks from a capture task through a one-slot
 * channel.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using BroadcastMonitor.Core;
using Whisper.net;
using System.IO;

namespace BroadcastMonitor.Scopes;

/// <summary>Transcribes the captured source and publishes the text as source captions.</summary>
public sealed class SourceTranscription : ISourceTranscriptionProvider, IDisposable
{
    /// <summary>
    /// Every instance that has ever been requested is kept in this table, so the static
    /// ModelInstalled can enumerate live instances without keeping them alive. The stored object is
    /// only a marker.
    /// </summary>
    private static readonly ConditionalWeakTable<SourceTranscription, object> requested = new();

    private SharedFrameSource source;
    /// <summary>
    /// Guards settings, status, users, generation, cancellation, worker and disposed. Worker tasks
    /// also take it before publishing or changing status.
    /// </summary>
    private readonly Lock sync = new();
    private readonly string? npuWorkerExecutable;
    /// <summary>
    /// Channel -1 passes Configure's range check and is published as caption channel 0, because
    /// Publish adds one.
    /// </summary>
    private SpeechTranscriptionSettings settings = new(-1, "en", "small", "");
    private string status = "Transcription idle";
    private CancellationTokenSource? cancellation;
    private Task worker = Task.CompletedTask;
    /// <summary>
    /// users counts outstanding leases. generation is bumped by every Stop, and each worker
    /// compares it with the value it captured to find out whether it has been superseded.
    /// </summary>
    private int users, generation;
    private bool disposed;

    public SourceTranscription(SharedFrameSource source) => this.source = source;

    /// <summary>
    /// The executable path is passed to every CUDA and NPU worker start in RunAsync.
    /// </summary>
    internal SourceTranscription(SharedFrameSource source, string npuWorkerExecutable) : this(source) =>
        this.npuWorkerExecutable = npuWorkerExecutable;

    public SpeechTranscriptionSettings Settings { get { using (sync.EnterScope()) return settings; } }
    public string Status { get { using (sync.EnterScope()) return status; } }
    internal int RequestCount { get { using (sync.EnterScope()) return users; } }

    /// <summary>
    /// Registers this instance for ModelInstalled and starts the worker only on the 0→1 transition.
    /// A second concurrent Request just raises the count to 2.
    /// </summary>
    public IDisposable Request()
    {
        using (sync.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            requested.GetValue(this, _ => new object());
            if (++users == 1) Restart();
            return new RequestLease(this);
        }
    }

    /// <summary>
    /// Accepted channels run from -1 to 63. Values outside that range throw before the lock is
    /// taken, so state is left unchanged.
    /// </summary>
    public void Configure(SpeechTranscriptionSettings value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Channel < -1) throw new ArgumentOutOfRangeException(nameof(value));
        if (value.Channel >= 64) throw new ArgumentOutOfRangeException(nameof(value));
        using (sync.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Applying settings that compare equal does not restart the worker.
            if (settings == value) return;
            settings = value;
            // With no leases the new settings are only stored, and the next Request starts with
            // them.
            if (users > 0) Restart();
        }
    }

    /// <summary>
    /// Restarts active instances that use the default model path and whose model matches the one
    /// just installed. Turbo instances also restart when Small is installed, because RunAsync falls
    /// back to Small when Turbo cannot run.
    /// </summary>
    internal static void ModelInstalled(string modelId)
    {
        foreach (var item in requested)
        {
            var instance = item.Key;
            // Each instance is locked on its own while its condition is checked and it restarts.
            using (instance.sync.EnterScope())
                if (!instance.disposed && instance.users > 0 && string.IsNullOrWhiteSpace(instance.settings.ModelPath) &&
                    (instance.settings.Model == modelId ||
                        instance.settings.Model == WhisperModels.Turbo.Id && modelId == WhisperModels.Small.Id))
                    instance.Restart();
        }
    }

    /// <summary>
    /// Restarts the running worker so a new NPU encoder is loaded, but only when Turbo is selected
    /// or the manual backend resolves to Intel NPU.
    /// </summary>
    internal void ReloadNpuEncoder()
    {
        using (sync.EnterScope())
            if (!disposed && users > 0 && (settings.Model == WhisperModels.Turbo.Id ||
                BackendCalibration.ResolveManual(settings.Backend, settings.PreferIntelNpu) == InferenceBackend.IntelNpu)) Restart();
    }

    /// <summary>
    /// Does nothing after Dispose, which has already zeroed users and stopped the worker. Otherwise
    /// the last release stops transcription.
    /// </summary>
    private void Release()
    {
        using (sync.EnterScope())
        {
            if (disposed) return;
            if (--users == 0) Stop();
        }
    }

    /// <summary>
    /// Must be called under the lock. It cancels the running worker and clears the caption without
    /// waiting, and the generation bump keeps that worker from publishing again.
    /// </summary>
    private void Stop()
    {
        generation++;
        cancellation?.Cancel();
        cancellation = null;
        Publish("", TimeSpan.Zero, settings);
        status = "Transcription idle";
    }

    private void Restart()
    {
        Stop();
        var selected = settings;
        // An unknown model id falls back to the first entry of WhisperModels.Choices.
        var model = WhisperModels.Choices.FirstOrDefault(item => item.Id == selected.Model) ?? WhisperModels.Choices[0];
        var path = string.IsNullOrWhiteSpace(selected.ModelPath) ? WhisperModels.PathFor(model) : selected.ModelPath;
        // Turbo skips the file check because RunAsync handles a missing Turbo model by falling
        // back to Small. For other models the status explains the problem and no worker starts, so
        // cancellation stays null.
        if (model != WhisperModels.Turbo && !File.Exists(path))
        {
            status = "Download a Whisper model or choose a local ggml model file";
            return;
        }

        var next = new CancellationTokenSource();
        cancellation = next;
        var version = generation;
        // The new worker awaits the old one, so two workers never hold the audio stream or model
        // at the same time. The old worker's token was already cancelled by the Stop above.
        var previous = worker;
        status = "Loading local Whisper model";
        worker = Task.Run(async () =>
        {
            await previous.ConfigureAwait(false);
            // The token is checked again after the wait, because a later Restart or Stop may have
            // cancelled this worker while it waited.
            try { if (!next.IsCancellationRequested) await RunAsync(selected, model, path, version, next.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (next.IsCancellationRequested) { }
            catch (Exception e) { SetStatus(version, $"Transcription stopped: {e.Message} Reselect the caption channel to retry."); }
            finally
            {
                // Only the current generation clears the caption and cancellation. A stale worker
                // must not null out the token source that belongs to its successor.
                using (sync.EnterScope())
                    if (version == generation) { Publish("", TimeSpan.Zero, selected); cancellation = null; }
                next.Dispose();
            }
        });
    }

    /// <summary>
    /// Ignored after disposal or once a newer generation exists, so late messages from an old
    /// worker cannot overwrite the current status.
    /// </summary>
    private void SetStatus(int version, string text) { using (sync.EnterScope()) if (!disposed && version == generation) status = text; }

    /// <summary>
    /// Wraps the text as a UTF-8 audio-transcription caption on channel Channel+1. It uses the
    /// detected language when metadata has one, and the same timestamp for the caption and the
    /// ancillary packet. Empty text clears the caption.
    /// </summary>
    private void Publish(
        string text,
        TimeSpan timestamp,
        SpeechTranscriptionSettings selected,
        SpeechTranscriptionMetadata? metadata = null) =>
        source.PublishDerivedAncillary(
            new VideoAncillaryData(
                captions:
                [
                    new VideoCaptionData(
                        VideoCaptionFormat.AudioTranscription,
                        Encoding.UTF8.GetBytes(text),
                        selected.Channel + 1,
                        metadata?.DetectedLanguage ?? selected.Language,
                        timestamp,
                        metadata)
                ]),
            timestamp);

    /// <summary>
    /// Segment times are relative to the chunk and are made absolute by adding chunkStart. For
    /// example, chunkStart 10 s and segment start 1.5 s give 11.5 s. Null tokens become an empty
    /// array, and modelPath defaults to the settings' path.
    /// </summary>
    internal static SpeechTranscriptionMetadata CaptureMetadata(SegmentData segment, TimeSpan chunkStart,
        SpeechTranscriptionSettings selected, string? modelPath = null) =>
        new(selected.Model, selected.Channel + 1, selected.Language, segment.Language,
            chunkStart + segment.Start, chunkStart + segment.End, chunkStart,
            cue(segment.Probability), cue(segment.MinProbability), cue(segment.MaxProbability),
            cue(segment.NoSpeechProbability),
            (segment.Tokens ?? Array.Empty<WhisperToken>()).Select(token => new SpeechTranscriptionToken(
                token.Id, token.TimestampId, token.Text, cue(token.Probability), cue(token.ProbabilityLog),
                cue(token.TimestampProbability), cue(token.TimestampProbabilitySum), token.Start, token.End,
                token.DtwTimestamp, cue(token.VoiceLen))).ToArray(),
            modelPath ?? selected.ModelPath);

    /// <summary>
    /// NaN and infinite probabilities become null, so metadata never carries non-finite values.
    /// </summary>
    internal static float? cue(float value) => float.IsFinite(value) ? value : null;

    /// <summary>
    /// Half the logical processors, clamped to 1–8. For example, 12 processors give 6, 1 processor
    /// gives 0 and then 1, and 32 processors give 8.
    /// </summary>
    internal static int WhisperThreadCount => Math.Max(1, Math.Min(8, Environment.ProcessorCount / 2));

    /// <summary>
    /// Each chunk is decoded without prior context, with probabilities and token timestamps
    /// enabled. The language "auto" switches on detection instead of a fixed language.
    /// </summary>
    internal static WhisperProcessorBuilder ConfigureProcessor(WhisperFactory factory, string language)
    {
        var builder = factory.CreateBuilder().WithNoContext().WithProbabilities().WithTokenTimestamps()
            .WithThreads(WhisperThreadCount);
        return language == "auto" ? builder.WithLanguageDetection() : builder.WithLanguage(language);
    }

    /// <summary>
    /// These exception types count as a failed backend start. The start helpers add a note to
    /// fallback and continue instead of aborting the run.
    /// </summary>
    private static bool IsWorkerError(Exception error) => error is IOException or System.ComponentModel.Win32Exception or System.Text.Json.JsonException or InvalidOperationException;

    /// <summary>
    /// Tries backends in this order: CUDA when the profiled device asks for it, then Intel NPU or
    /// AMD NPU, then Turbo's fallback to Small, and finally CPU. Each skipped or failed option adds
    /// a note to fallback, which is appended to the status.
    /// </summary>
    private async Task RunAsync(SpeechTranscriptionSettings selected, WhisperModels.Model model, string path, int version, CancellationToken token)
    {
            var fallback = "";
            // Only Whisper Small uses the manual backend choice, and every other model resolves as
            // Auto.
            var preference = BackendPreference(selected, model);
            // The profiled device is consulted only under Auto.
            var profiledDevice = preference == InferenceBackend.Auto ? InferenceDevices.Selected(path) : null;
            var profiledCpu = profiledDevice?.Backend == "CPU";
            var requestedCuda = profiledDevice?.Backend == "CUDA";
            var cudaActive = false;
            // Intel NPU is chosen for an explicit preference, or under Auto for an OpenVINO
            // profile, or for Turbo when the profile is neither CPU nor CUDA.
            var useIntelNpu = preference == InferenceBackend.IntelNpu ||
                (preference == InferenceBackend.Auto &&
                    (profiledDevice?.Backend == "OpenVINO" || model == WhisperModels.Turbo && !profiledCpu && !requestedCuda));
            // The AMD runtime comes from the profiled device's hardware id, or, with no profile
            // under Auto and no Intel choice, from the configured directory.
            var amdRuntime = profiledDevice?.Backend == "AMD NPU" ? profiledDevice.HardwareId :
                (!useIntelNpu && preference == InferenceBackend.Auto && profiledDevice is null ? WhisperAmdRuntime.ConfiguredDirectory : null);
            WhisperFactory? cpuFactory = null;
            WhisperProcessor? cpu = null;
            WhisperNpuWorker? npu = null;
            // Each failed precondition adds its reason to fallback and returns null, so the caller
            // can fall back instead of failing.
            async Task<WhisperNpuWorker?> startIntelNpuAsync()
            {
                if (model.Npu is null) { fallback += " · NPU requires a supported Whisper model"; return null; }
                if (!WhisperNpuWorker.RuntimeAvailable) { fallback += " · NPU runtime unavailable"; return null; }
                if (model == WhisperModels.Turbo && (!File.Exists(path) || !WhisperModels.TurboPrepared)) { fallback += " · Download and prepare Turbo in Audio transcription"; return null; }
                if (!WhisperModels.NpuEncoderInstalled(model)) { fallback += " · NPU encoder download required"; return null; }
                SetStatus(version, model == WhisperModels.Turbo ? "Loading prepared Whisper Turbo encoder" :
                    $"Loading Whisper Intel NPU encoder · first setup can take up to {WhisperNpuWorker.SmallSetupTimeout.TotalMinutes:0} minutes");
                try { return await WhisperNpuWorker.StartIntelAsync(model, path, selected.Language, token, npuWorkerExecutable).ConfigureAwait(false); }
                catch (Exception error) when (IsWorkerError(error))
                { fallback += model == WhisperModels.Turbo ? " · Turbo NPU unavailable. Prepare Turbo again." : $" · NPU unavailable: {error.Message}"; return null; }
            }
            async Task<WhisperNpuWorker?> startAmdNpuAsync()
            {
                if (model != WhisperModels.Small) { fallback += " · NPU requires Whisper Small"; return null; }
                if (!WhisperAmdRuntime.IsAvailable(amdRuntime)) { fallback += " · NPU runtime unavailable"; return null; }
                if (!File.Exists(WhisperAmdRuntime.EncoderFor(path))) { fallback += " · NPU encoder download required"; return null; }
                SetStatus(version, "Loading Whisper AMD NPU encoder");
                try { return await WhisperNpuWorker.StartAmdAsync(path, amdRuntime!, selected.Language, token, npuWorkerExecutable).ConfigureAwait(false); }
                catch (Exception error) when (IsWorkerError(error)) { fallback += $" · NPU unavailable: {error.Message}"; return null; }
            }
            // The npu variable holds the CUDA worker as well, so cudaActive is checked before the
            // NPU labels.
            string backendLabel() =>
                npu is null ? "Whisper CPU" :
                cudaActive ? "Whisper · " + profiledDevice!.Name :
                amdRuntime is not null ? "Whisper AMD NPU" :
                !(model == WhisperModels.Turbo) ? "Whisper Intel NPU" : "Whisper Intel NPU · Turbo";
            try
            {
                // A failed CUDA start leaves npu null. Because requestedCuda also blocks the NPU
                // branches and the Turbo fallback, the run goes straight to CPU.
                if (requestedCuda)
                {
                    SetStatus(version, $"Loading Whisper · {profiledDevice!.Name}");
                    try { npu = await WhisperNpuWorker.StartCudaAsync(model, path, profiledDevice.HardwareId, selected.Language, token, npuWorkerExecutable).ConfigureAwait(false); cudaActive = true; }
                    catch (Exception error) when (IsWorkerError(error)) { fallback += $" · CUDA unavailable: {error.Message}"; }
                }
                // Under Auto, Small can also reach the Intel NPU when calibration for this model
                // path says so, but only with no CPU profile and no AMD runtime.
                if (!requestedCuda && (useIntelNpu || !profiledCpu && amdRuntime is null && preference == InferenceBackend.Auto && model == WhisperModels.Small &&
                    BackendCalibration.UseIntelNpu(CalibrationWorkload.WhisperSmall, path))) npu = await startIntelNpuAsync().ConfigureAwait(false);
                else if (amdRuntime is not null) npu = await startAmdNpuAsync().ConfigureAwait(false);
                // Turbo with no running worker switches to Small. If the Small file is missing,
                // the IOException ends the run and appears as the status.
                if (npu is null && model == WhisperModels.Turbo && !profiledCpu && !requestedCuda && preference != InferenceBackend.Cpu)
                {
                    fallback += " · Using Whisper Small";
                    model = WhisperModels.Small;
                    path = WhisperModels.PathFor(model);
                    if (!File.Exists(path))
                        throw new IOException("Turbo unavailable. Download Whisper Small to enable live fallback.");
                    if (WhisperNpuWorker.RuntimeAvailable) npu = await startIntelNpuAsync().ConfigureAwait(false);
                }
                // Checked before the CPU model load, which can be slow.
                token.ThrowIfCancellationRequested();
                if (npu is null)
                {
                    cpuFactory = WhisperFactory.FromPath(path, new WhisperFactoryOptions { UseGpu = false });
                    cpu = ConfigureProcessor(cpuFactory, selected.Language).Build();
                }

                // Holds at most one pending chunk between the capture task and the transcription
                // loop.
                var chunks = Channel.CreateBounded<SpeechAudioChunk>(1);
                // Linked to the worker token so that capture stops on a restart or disposal, or
                // when the loop below exits.
                using var children = CancellationTokenSource.CreateLinkedTokenSource(token);
                var backend = backendLabel();
                Task Capture(SpeechAudioStream stream)
                {
                    return WhisperAudioCapture.RunAsync(stream, chunks.Writer, children.Token);
                }

                OperationPerformanceCollector.Sample beginChunk(string backend, SpeechAudioChunk chunk) =>
                    OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                        "Speech transcription chunk", backend, chunk.Samples.Length, 1, "16000", model.Id) { Stage = PerformanceStage.EndToEnd });
                // Blank segments are skipped and count as success. False means the worker was
                // disposed, superseded or cancelled, and the caller then returns without
                // publishing the rest.
                bool publish(string segment, SpeechTranscriptionMetadata metadata, ref (SpeechTranscriptionSettings resolved, string skippedNote) resolvedOutput)
                {
                    var text = segment.Trim();
                    if (text.Length == 0) return true;
                    using (sync.EnterScope())
                    {
                        if (disposed || version != generation || token.IsCancellationRequested) return false;
                        Publish(text, metadata.Start, resolvedOutput.resolved, metadata);
                        status = $"{backend} · channel {resolvedOutput.resolved.Channel + 1}{resolvedOutput.skippedNote}{fallback}";
                        return true;
                    }
                }
                // This path covers CUDA, Intel NPU and AMD NPU workers. The CPU path below is
                // separate.
                if (npu is not null)
                    await using (var stream = new SpeechAudioStream(source.Audio, selected.Channel))
                    await using (stream.Whisper.ConfigureAwait(false))
                    {
                        var captureTask = Capture(stream);
                        try
                        {
                            await foreach (var chunk in chunks.Reader.ReadAllAsync(token))
                            using (var performance = beginChunk(cudaActive ? nameof(InferenceBackend.Cuda) : amdRuntime is null ? nameof(InferenceBackend.IntelNpu) : nameof(InferenceBackend.AmdNpu), chunk))
                            {
                                // The published settings use the chunk's actual channel. For
                                // example, if channel 2 was selected but the chunk came from
                                // channel 0, the status gains " · skipped empty channel 3".
                                var resolvedOutput = (resolved: new SpeechTranscriptionSettings(chunk.SelectedChannel, selected.Language, model.Id, path),
                                    skippedNote: chunk.SelectedChannel == selected.Channel || selected.Channel == -1 ? "" : $" · skipped empty channel {selected.Channel + 1}");
                                var result = await npu.TranscribeAsync(chunk, token).ConfigureAwait(false);
                                foreach (var caption in result)
                                    if (!publish(caption.Text, new SpeechTranscriptionMetadata(selected.Model, resolvedOutput.resolved.Channel + 1,
                                        selected.Language, caption.Language ?? selected.Language, chunk.Start + caption.Start,
                                        chunk.Start + caption.End, chunk.Start, caption.Probability, caption.MinProbability,
                                        caption.MaxProbability, caption.NoSpeechProbability, caption.Tokens ?? Array.Empty<SpeechTranscriptionToken>(),
                                        npu.ModelPath), ref resolvedOutput)) return;
                            }
                        }
                        finally
                        {
                            // Capture is cancelled and awaited before the stream is disposed on
                            // leaving the using blocks. Only its cancellation exception is
                            // swallowed.
                            children.Cancel();
                            try { await captureTask.ConfigureAwait(false); }
                            catch (OperationCanceledException) { }
                        }
                    }
                else
                {
                    // The CPU path mirrors the worker path, but it streams segments from the
                    // in-process Whisper processor and builds metadata with CaptureMetadata.
                    await using var stream = new SpeechAudioStream(source.Audio, selected.Channel);
                    await using var whisper = stream.Whisper.ConfigureAwait(false);
                    var captureTask = Capture(stream);
                    try
                    {
                        await foreach (var chunk in chunks.Reader.ReadAllAsync(token))
                        using (var performance = beginChunk(cudaActive ? nameof(InferenceBackend.Cuda) : nameof(InferenceBackend.Cpu), chunk))
                        {
                            var resolvedSettings = new SpeechTranscriptionSettings(chunk.SelectedChannel, selected.Language, model.Id, path);
                            await foreach (var segment in cpu!.ProcessAsync(chunk.Samples, token).ConfigureAwait(false))
                            {
                                var text = segment.Text.Trim();
                                if (text.Length == 0) continue;
                                using (sync.EnterScope())
                                {
                                    // A segment that arrives after disposal, a restart or
                                    // cancellation ends the run without being published.
                                    if (disposed || version != generation || token.IsCancellationRequested) return;
                                    var metadata = CaptureMetadata(segment, chunk.Start, resolvedSettings);
                                    Publish(text, metadata.Start, resolvedSettings, metadata); status = $"{backend} · channel {chunk.SelectedChannel + 1}{(chunk.SelectedChannel == selected.Channel || selected.Channel == -1 ? "" : $" · skipped empty channel {selected.Channel + 1}")}{fallback}";
                                }
                            }
                        }
                    }
                    finally
                    {
                        // As in the worker path, capture is stopped and awaited before the stream
                        // is disposed.
                        children.Cancel();
                        try { await captureTask.ConfigureAwait(false); }
                        catch (OperationCanceledException) { }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including failed starts, and releases whichever backend was
                // created.
                if (npu is not null) await npu.DisposeAsync().ConfigureAwait(false);
                if (cpu is not null) await cpu.DisposeAsync().ConfigureAwait(false);
                cpuFactory?.Dispose();
            }
    }

    /// <summary>
    /// Small resolves the manual backend and preference. Every other model is treated as Auto.
    /// </summary>
    internal static InferenceBackend BackendPreference(SpeechTranscriptionSettings settings, WhisperModels.Model model) =>
        model == WhisperModels.Small ? BackendCalibration.ResolveManual(settings.Backend, settings.PreferIntelNpu) : InferenceBackend.Auto;

    /// <summary>
    /// users is zeroed and disposed is set, so leases released later return early. The worker is
    /// cancelled but not awaited.
    /// </summary>
    public void Dispose()
    {
        using (sync.EnterScope())
        {
            if (disposed) return;
            disposed = true;
            users = 0;
            Stop();
        }
    }

    /// <summary>
    /// The lease swaps owner for null atomically, so disposing it more than once or from several
    /// threads releases only once.
    /// </summary>
    private sealed class RequestLease(SourceTranscription? owner) : IDisposable
    {
        public void Dispose() => Interlocked.Exchange(ref owner, null)?.Release();
    }
}
