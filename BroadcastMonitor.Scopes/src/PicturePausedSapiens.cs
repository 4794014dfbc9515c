/*
 * Runs a fixed-size person-segmentation model on paused video frames and turns its per-pixel class
 * scores into body, face, hair, clothing and accessory regions. Configure swaps in a new
 * Configuration object and starts Prepare in the background. The read entry points then lazily
 * build a single shared instance under Gate, keyed by reference identity to that configuration.
 * Each instance picks a session in a fixed order: a measured device, then OpenVINO when preferred,
 * then DirectML. On an OpenVINO or measured-device failure it rebuilds on DirectML before giving
 * up. A failing configuration is marked rejected until Configure is called again.
 */
namespace BroadcastMonitor.Scopes;

using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using BroadcastMonitor.Core;
using System.IO;
using System.Diagnostics;

/// <summary>Sapiens2-0.4B person semantic segmentation for paused, explicitly opened pictures.</summary>
internal sealed class PicturePausedSapiens : IDisposable
{
    internal const string GraphFile = "seg_0.4b_fp16.onnx", WeightsFile = "seg_0.4b_fp16.onnx.data";
    /// <summary>
    /// Sizes are compared before hashing, so a file of the wrong length fails without reading the
    /// whole weights file.
    /// </summary>
    internal const long GraphBytes = 3_765_586, WeightsBytes = 813_395_582;
    /// <summary>
    /// Two graph digests are accepted at install: the unmodified one, which PrepareInstallAsync
    /// patches, and the patched one, which is the only graph VerifyInstalled allows to load.
    /// </summary>
    const string OriginalHash = "B2CF9F8076E42C6994383A974B37CE866BFBD055432004981D292BC2E6B4CA19";
    internal const string PatchedHash = "D5BAE216592093F7AADBB6D922F16C3B9CD0EBC396747D93EBFC0D02C0118B64";
    const string WeightsHash = "9845FE46D00EC728765D45775C42A44D55D8F8943C07772F470043498B0A7560";
    internal static readonly string[] Labels = ["Background","Apparel","Eyeglasses","Face and neck","Hair","Left foot","Left hand","Left forearm","Left lower leg","Left shoe","Left sock","Left upper arm","Left thigh","Lower clothing","Right foot","Right hand","Right forearm","Right lower leg","Right shoe","Right sock","Right upper arm","Right thigh","Torso","Upper clothing","Lower lip","Upper lip","Lower teeth","Upper teeth","Tongue"];
    /// <summary>
    /// The model input is fixed at 768×1024, so Plane is 786,432 floats per channel.
    /// AllowZeroOffset is the single byte index that the install patch sets to zero.
    /// </summary>
    const int AllowZeroOffset = 3_436_713, Width = 768, Height = 1024, Plane = Width * Height, Classes = 29;
    /// <summary>
    /// Per-channel normalization: a channel value v in 0..1 becomes (v − Mean) / Deviation, so
    /// black red becomes −0.485 / 0.229 ≈ −2.118.
    /// </summary>
    static readonly float[] Mean = [0.485f,0.456f,0.406f], Deviation = [0.229f,0.224f,0.225f];
    /// <summary>
    /// Guards shared, loaded, rejected and backendStatus, and keeps session creation and inference
    /// to one caller at a time.
    /// </summary>
    static readonly Lock Gate = new();
    /// <summary>
    /// Compared only by reference, so two Configure calls with equal arguments still count as
    /// different configurations.
    /// </summary>
    sealed class Configuration(string folder, bool preferOpenVino, bool fast)
    {
        internal string Folder { get; } = folder;
        internal bool PreferOpenVino { get; } = preferOpenVino;
        internal bool Fast { get; } = fast;
    }
    /// <summary>
    /// Volatile so that lock-free readers such as Enabled and TryRead see the newest Configure
    /// without taking Gate.
    /// </summary>
    static volatile Configuration? active;
    static PicturePausedSapiens? shared;
    /// <summary>
    /// loaded is the configuration that built the shared instance. rejected is the configuration
    /// whose load or read threw, and it stays blocked until Configure replaces it.
    /// </summary>
    static Configuration? loaded, rejected;
    static string? backendStatus;
    readonly string graph;
    readonly bool preferOpenVino;
    /// <summary>Exposes the active configuration as an identity for cached results.</summary>
    internal static object? ConfigurationIdentity => active;
    /// <summary>
    /// Stays null when the shared-buffer GPU path is chosen, because Read then goes through
    /// sharedGpu instead.
    /// </summary>
    InferenceSession? session;
    IntelGpuShared? sharedGpu;
    bool usingOpenVino;
    /// <summary>Eligibility of trust-bounded live execution; elapsed time is checked after every read.</summary>
    internal static bool LiveTrialEligible(HardwareTrial? trial) => trial?.Reliable == true && trial.Timing.WorstMs <= 125;
    /// <summary>
    /// Set only when a measured device opened successfully. It is cleared on fallback, which
    /// disables live reads.
    /// </summary>
    InferenceDevice? profiledDevice;
    bool profileFailed;
    internal const double MaximumLiveMilliseconds = 250.0;
    /// <summary>
    /// Once set, live reads stay off for this instance, and only a new instance built by another
    /// configuration clears it.
    /// </summary>
    bool liveRetired;
    /// <summary>
    /// nextLive is a Stopwatch timestamp before which no live read runs. liveFrameIdentity pairs
    /// with liveLabels to answer repeats of the same frame.
    /// </summary>
    long nextLive, liveFrameIdentity;
    PictureExposedSkin.Regions? liveLabels;

    /// <summary>True between explicit authorization and shutdown.</summary>
    internal static bool Enabled => active is not null;
    /// <summary>Selected execution provider after a frame is read, or null before first use.</summary>
    internal static string? BackendStatus => Enabled && ReferenceEquals(active, loaded) ? backendStatus : null;
    /// <summary>Textual state with no numeric confidence or timing guarantee.</summary>
    internal static string Readiness
    {
        get
        {
            // Reads active once so that both checks below test the same configuration.
            var current = active;
            if (current is null)
                return "Off";
            if (ReferenceEquals(current, rejected))
                return "Unavailable — turn off and on to retry.";
            // Ready only after the latest background preparation has finished and the shared
            // instance was built for this exact configuration.
            return !Preparation.IsCompleted || !ReferenceEquals(current, loaded)
                ? "Loading and warming up…" : "Ready for paused frames";
        }
    }

    /// <summary>Enables, changes, or disables Sapiens for the next distinct paused frame.</summary>
    internal static void Configure(string? folder, bool preferOpenVino = false, bool fast = false)
    {
        // A null folder turns the model off. Any non-null folder creates a fresh identity, so
        // cached native labels keyed on the old one are no longer reused.
        active = folder is null ? null : new Configuration(folder, preferOpenVino, fast);
        var configuration = active;
        // Each call replaces Preparation. An older task that is still queued exits early because
        // its configuration no longer matches active.
        Preparation = Task.Run(() => Prepare(configuration));
        PictureExposedSkin.NotifyModelChanged();
    }

    /// <summary>Verifies, loads, warms, and discards one bounded neutral frame in the background.</summary>
    static void Prepare(Configuration? configuration)
    {
        lock (Gate)
        {
            // Skips work for configurations superseded between Configure and this task running.
            if (!ReferenceEquals(configuration, active))
                return;
            // Turning off releases the session here rather than waiting for another read.
            if (configuration is null)
            {
                shared?.Dispose();
                shared = null;
                loaded = null;
                return;
            }
            // A cleared 2×2 frame forces the session to load and run once, so the first real
            // paused frame avoids load latency. The result is discarded.
            using var neutral = VideoFrame.Rent(16, 2, 2, 8, VideoPixelFormat.Bgra8);
            neutral.WritablePixels.Clear();
            TryRead(neutral, null, CancellationToken.None);
        }
    }

    /// <summary>Reads only when Sapiens is enabled; MediaPipe may guide accessory labeling.</summary>
    internal static PictureExposedSkin.Regions? TryRead(VideoFrame frame, PictureExposedSkin.Regions? mediaPipe, CancellationToken cancellation, bool nativeLabels = false)
        => Volatile.Read(ref active) is { } current ? TryReadCore(frame, mediaPipe, cancellation, nativeLabels, current) : null;

    /// <summary>Reads raw native labels, cached on the frame per configuration.</summary>
    internal static PictureExposedSkin.Regions? TryReadNativeCached(VideoFrame frame, CancellationToken cancellation)
    {
        if (active is not { } configuration) return null;
        // The cache key pairs a string tag with the configuration object, so a reconfigure misses
        // the cache. A failed read stores a placeholder with an Error text instead of null, so the
        // failure is cached too.
        using var lease = frame.AcquireResource<PictureExposedSkin.Regions>(("sapiens2.native-labels.v1", configuration), (long)Width * Height, value =>
            TryReadCore(value, null, cancellation, true, configuration) ?? new PictureExposedSkin.Regions([], "Sapiens2 unavailable", 256, 256, null));
        cancellation.ThrowIfCancellationRequested();
        // Returns null for cached failures and when Configure ran during the read.
        return ReferenceEquals(configuration, active) && lease.Value.Error is null ? lease.Value : null;
    }

    static PictureExposedSkin.Regions? TryReadCore(VideoFrame frame, PictureExposedSkin.Regions? mediaPipe, CancellationToken cancellation, bool nativeLabels, Configuration configuration)
    {
        lock (Gate)
        {
            cancellation.ThrowIfCancellationRequested();
            // Refuses stale configurations and those that already failed, without touching the
            // shared instance.
            if (!ReferenceEquals(configuration, active) || ReferenceEquals(configuration, rejected))
                return null;
            try
            {
                // The first read after a reconfigure disposes the old instance before building the
                // new one, so two sessions never coexist.
                if (!ReferenceEquals(configuration, loaded))
                {
                    shared?.Dispose();
                        shared = null;
                        shared = new PicturePausedSapiens(configuration.Folder, configuration.PreferOpenVino, cancellation, configuration.Fast);
                        backendStatus = null;
                        loaded = configuration;
                }
                // Can replace the session internally with DirectML, so backendStatus is computed
                // afterwards to report the session that produced this result.
                var result = shared!.ReadWithFallback(frame, mediaPipe, cancellation, nativeLabels);
                                // The measured device name takes precedence. Otherwise the text
                                // reflects whether OpenVINO was actually used or was requested but
                                // unavailable.
                                backendStatus = (shared!.profiledDevice?.Name
                                    ?? (shared!.usingOpenVino ? "OpenVINO (Intel GPU)" : shared!.preferOpenVino ? "DirectML (OpenVINO unavailable)" : "DirectML"))
                                    + (configuration.Fast ? " · Fast (512×384)" : "");
                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any non-cancellation failure, including a failed DirectML fallback or a
                // verification error, disables this configuration until Configure is called again.
                rejected = configuration;
                shared?.Dispose();
                shared = null;
                loaded = null;
                return null;
            }
        }
    }

    /// <summary>Reads native labels for live frames at most once per second while the measured device stays within budget.</summary>
    internal static PictureExposedSkin.Regions? TryReadLive(VideoFrame frame)
    {
        // Live frames never wait: if a paused read or preparation holds Gate, this frame simply
        // gets no labels.
        if (!Gate.TryEnter()) return null;
        try
        {
            var configuration = Volatile.Read(ref active);
            var current = shared;
            // Live use requires the instance for the current configuration to be already built on
            // a measured device that has not failed or been retired.
            if (configuration is null || !ReferenceEquals(configuration, loaded) || current is null ||
                current.liveRetired || current.profileFailed || current.profiledDevice is null)
                return null;
            var trial = InferenceDevices.MeasuredTrial?.Invoke(current.graph, current.profiledDevice);
            // The device must pass the trial (reliable, worst case ≤ 125 ms) and must be the same
            // device the session was opened on.
            if (!LiveTrialEligible(trial) || trial!.Device != current.profiledDevice)
                return null;
            // Repeated calls with the same frame return the last labels without running the model.
            if (current.liveFrameIdentity == frame.Identity)
                return current.liveLabels;
            var now = Stopwatch.GetTimestamp();
            // Rate limit: with nextLive set one Stopwatch.Frequency after the last run, at most
            // one inference per second.
            if (now < current.nextLive) return null;
            var started = Stopwatch.StartNew();
            var labels = TryReadCore(frame, null, CancellationToken.None, true, configuration);
            current.nextLive = now + Stopwatch.Frequency;
            // A read slower than 250 ms, a failed read, a fallback during the read or a
            // reconfigure retires live use for this instance permanently.
            if (started.Elapsed.TotalMilliseconds > MaximumLiveMilliseconds || labels is null || current.profileFailed ||
                !ReferenceEquals(configuration, active))
            {
                current.liveRetired = true;
                current.liveLabels = null;
                return null;
            }
            current.liveFrameIdentity = frame.Identity;
            current.liveLabels = labels;
            return labels;
        }
        finally { Gate.Exit(); }
    }

    /// <summary>
    /// Starts completed so that Readiness reports ready paths before Configure has ever run.
    /// </summary>
    internal static Task Preparation { get; private set; } = Task.CompletedTask;

    /// <summary>Verifies and, if needed, patches the installed graph, then loads and warms the model once.</summary>
    internal static async Task PrepareInstallAsync(string folder, bool preferOpenVino, CancellationToken cancellation)
    {
        var graph = Path.Combine(folder, GraphFile);
        var rawGraph = await File.ReadAllBytesAsync(graph, cancellation).ConfigureAwait(false);
        var hash = Convert.ToHexString(SHA256.HashData(rawGraph));
        // The graph must match one of the two known digests at the expected size.
        if (rawGraph.Length != GraphBytes || hash is not (OriginalHash or PatchedHash))
            throw new InvalidDataException("Unrecognized Sapiens2 model graph.");
        if (hash == OriginalHash)
        {
            // Only the unmodified graph is patched, and the patched bytes must hash to PatchedHash
            // before anything is written, so a partial or wrong patch never reaches disk.
            rawGraph[AllowZeroOffset] = 0;
            if (Convert.ToHexString(SHA256.HashData(rawGraph)) != PatchedHash)
                throw new InvalidDataException("The Sapiens2 compatibility patch did not match.");
            await File.WriteAllBytesAsync(graph, rawGraph, cancellation).ConfigureAwait(false);
        }
        // Loads and warms a throwaway instance on the thread pool to surface load errors during
        // install. Disposing it leaves the shared instance untouched.
        await Task.Run(() =>
        {
            using var model = new PicturePausedSapiens(folder, preferOpenVino, cancellation);
            using var neutral = VideoFrame.Rent(16, 2, 2, 8, VideoPixelFormat.Bgra8);
            neutral.WritablePixels.Clear();
            model.ReadWithFallback(neutral, null, cancellation);
        }, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks on the async hash. The length check runs first and short-circuits hashing on a size
    /// mismatch.
    /// </summary>
    static void Verify(FileStream file, long bytes, string hash, CancellationToken cancellation)
    {
        if (file.Length != bytes || Convert.ToHexString(SHA256.HashDataAsync(file, cancellation).AsTask().GetAwaiter().GetResult()) != hash)
            throw new InvalidDataException($"Unrecognized Sapiens2 file: {Path.GetFileName(file.Name)}.");
    }

    PicturePausedSapiens(string folder, bool preferOpenVino, CancellationToken cancellation, bool fast = false)
    {
        graph = Path.Combine(folder, GraphFile);
        // The fast variant checks the installed files first and then switches graph to the
        // prepared fast graph. The folder verified later is the one holding that path.
        if (fast) { VerifyInstalled(folder, cancellation); graph = SapiensFastGraph.Prepare(graph); }
        this.preferOpenVino = preferOpenVino;
        session = CreateVerifiedSession(preferOpenVino, cancellation);
    }

    InferenceSession CreateVerifiedSession(bool tryOpenVino, CancellationToken cancellation)
    {
        VerifyInstalled(Path.GetDirectoryName(graph)!, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // A measured device is tried only when OpenVINO was not requested and no earlier profiled
        // attempt failed. A failure sets profileFailed so it is not retried.
        if (!tryOpenVino && !profileFailed && InferenceDevices.Selected(graph) is { } measured)
        {
            try
            {
                // The shared-buffer backend runs outside ONNX Runtime. A null session is returned,
                // and Read sees sharedGpu first.
                if (measured.Backend == "OpenVINO shared buffer")
                {
                    sharedGpu = new(SapiensLabelGraph.Prepare(graph), measured);
                    profiledDevice = measured;
                    return null!;
                }
                var selected = ProfiledModelSession.Open(new HardwareProfileModel("Sapiens2", graph, HardwareModelKind.Sapiens2, [graph, graph + ".data"]), measured);
                profiledDevice = measured;
                usingOpenVino = measured.Backend == "OpenVINO";
                return selected;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { profileFailed = true; }
        }
        // OpenVINO failures fall through to DirectML unless the failure came from cancellation.
        if (tryOpenVino)
        {
            try
            {
                var selected = CreateOpenVinoSession(graph);
                usingOpenVino = true;
                return selected;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { cancellation.ThrowIfCancellationRequested(); }
        }
        // DirectML is the last resort. Its exceptions propagate, so TryReadCore rejects the
        // configuration.
        return CreateDirectMlSession(graph);
    }

    /// <summary>Verifies the exact patched FP16 graph and weights before any load.</summary>
    internal static void VerifyInstalled(string folder, CancellationToken cancellation)
    {
        // Both files are opened before either is hashed, so a missing weights file fails before
        // the long graph hash.
        using var graph = File.OpenRead(Path.Combine(folder, GraphFile));
        using var weights = File.OpenRead(Path.Combine(folder, WeightsFile));
        Verify(graph, GraphBytes, PatchedHash, cancellation);
        Verify(weights, WeightsBytes, WeightsHash, cancellation);
    }

    static InferenceSession CreateDirectMlSession(string graph)
    {
        // The DirectML provider requires memory patterns off and sequential execution. Graph
        // optimizations are fully disabled for this session.
        using var options = new SessionOptions{IntraOpNumThreads=8,InterOpNumThreads=1,EnableMemoryPattern=false,ExecutionMode=ExecutionMode.ORT_SEQUENTIAL,GraphOptimizationLevel=GraphOptimizationLevel.ORT_DISABLE_ALL,LogSeverityLevel=OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR};
        options.AppendExecutionProvider_DML(0);
        return new(graph, options);
    }

    static InferenceSession CreateOpenVinoSession(string graph)
    {
        using var options = new SessionOptions{GraphOptimizationLevel=GraphOptimizationLevel.ORT_ENABLE_BASIC,LogSeverityLevel=OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR};
        // Pins the free batch dimension to 1 to match the single-frame input tensor.
        options.AddFreeDimensionOverrideByName("batch", 1);
        if (!IntelOpenVino.TryConfigure(options, OrtHardwareDeviceType.GPU, null, SapiensFastGraph.IsFastPath(graph))) throw new InvalidOperationException("OpenVINO did not find a compatible Intel GPU.");
        return new(graph, options);
    }

    PictureExposedSkin.Regions ReadWithFallback(VideoFrame frame, PictureExposedSkin.Regions? mediaPipe, CancellationToken cancellation, bool nativeLabels = false)
    {
        // Only OpenVINO or measured-device sessions get a second attempt. A DirectML read that
        // throws is not retried.
        try { return Read(frame, mediaPipe, cancellation, nativeLabels); }
        catch (Exception ex) when ((usingOpenVino || profiledDevice is not null) && ex is not OperationCanceledException)
        {
            cancellation.ThrowIfCancellationRequested();
            // Tears down both possible backends and sets profileFailed, so
            // CreateVerifiedSession(false) skips the measured device and lands on DirectML.
            session?.Dispose();
            sharedGpu?.Dispose(); sharedGpu = null;
            session = null;
            usingOpenVino = false;
            profileFailed = true;
            profiledDevice = null;
            session = CreateVerifiedSession(false, cancellation);
            return Read(frame, mediaPipe, cancellation, nativeLabels);
        }
    }

    PictureExposedSkin.Regions Read(VideoFrame frame, PictureExposedSkin.Regions? mediaPipe, CancellationToken cancellation,
        bool nativeLabels = false)
    {
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        // Fits the frame inside 768×1024 while preserving aspect. For native labels, width is
        // scaled by the pixel aspect ratio first. Example: 1920×1080 gives scale min(0.4, 0.948) =
        // 0.4.
        double sourceWidth = bgra.Width * (nativeLabels ? bgra.PixelAspectRatio : 1), scale = Math.Min(Width / sourceWidth, (double)Height / bgra.Height);
        int innerWidth = Math.Clamp((int)Math.Round(sourceWidth * scale), 1, Width), innerHeight = Math.Clamp((int)Math.Round(bgra.Height * scale), 1, Height);
        // Centers the scaled picture. Continuing the example, 768×432 gives left 0 and top (1024 −
        // 432) / 2 = 296.
        int left = (Width - innerWidth) / 2, top = (Height - innerHeight) / 2;
        if (sharedGpu is not null)
        {
            sharedGpu.Prepare(bgra, innerWidth, innerHeight, left, top, cancellation);
            return MapLabels(sharedGpu.Infer(cancellation), mediaPipe, innerWidth, innerHeight, left, top, nativeLabels, cancellation);
        }
        FillInput(bgra, innerWidth, innerHeight, left, top, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // The graph is assumed to have exactly one input. Single throws otherwise, and that counts
        // as a read failure.
        using var outputs = session!.Run([NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.Single(), input)]);
        cancellation.ThrowIfCancellationRequested();
        // Graphs profiled with this method emit per-pixel class indices instead of scores, so no
        // argmax is needed here.
        if (profiledDevice?.Method == "sapiens-device-labels-v1")
            return MapLabels(SapiensLabelGraph.ReadLabels(outputs, Height, Width), mediaPipe, innerWidth, innerHeight, left, top, nativeLabels, cancellation);
        var tensor = outputs.Single().AsTensor<float>();
        // Scores are read as [class, row, column] planes, so any other shape would index the wrong
        // pixels.
        if (tensor is not DenseTensor<float> dense || !tensor.Dimensions.SequenceEqual((int[])[1,Classes,Height,Width]))
            throw new InvalidDataException("Unexpected Sapiens2 output shape.");
        var probabilities = dense.Buffer.Span;
        var regions = new PicturePersonRegion[innerWidth * innerHeight];
        // Guidance applies only when the MediaPipe result has labels. Its grid may differ in size
        // and is sampled proportionally.
        bool guided = mediaPipe is { Labels.Length: > 0 };
        for (int y = 0; y < innerHeight; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Samples the guide row at the center of output row y. Example: with 432 rows and a
            // 256-row guide, y = 431 maps to 863·256 / 864 = 255.
            int mediaRow = guided ? ((2*y+1) * mediaPipe!.Height / (2 * innerHeight)) * mediaPipe.Width : 0;
            for (int x = 0; x < innerWidth; x++)
            {
                // Reads only the inner rectangle, so letterbox padding never appears in the
                // output.
                int pixel = (top + y) * Width + left + x, category = 0;
                float best = float.NegativeInfinity;
                for (int c = 0; c < Classes; c++)
                {
                    float probability = probabilities[c * Plane + pixel];
                    if (!float.IsFinite(probability))
                        throw new InvalidDataException("Sapiens2 returned an invalid score.");
                    // A strict comparison keeps the lower class index on ties.
                    if (probability > best) { best = probability; category = c; }
                }
                // Generic apparel becomes Accessories only where the guide pixel at the same
                // relative position says so.
                bool mediaAccessory = category == 1 && guided && mediaPipe!.Labels[mediaRow + (2*x+1) * mediaPipe.Width / (2 * innerWidth)] == PicturePersonRegion.Accessories;
                // Native labels keep the raw class index. The checked cast throws if an index ever
                // exceeds a byte.
                regions[y * innerWidth + x] = nativeLabels ? (PicturePersonRegion)checked((byte)category) : MapCategory(category, mediaAccessory);
            }
        }
        return new(regions, null, innerWidth, innerHeight);
    }

    static PictureExposedSkin.Regions MapLabels(ReadOnlySpan<int> categories, PictureExposedSkin.Regions? mediaPipe,
        int width, int height, int left, int top, bool nativeLabels, CancellationToken cancellation)
    {
        var regions = new PicturePersonRegion[width * height];
        for (int y = 0; y < height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                // Indexes the full 768-wide label map, offset by the letterbox origin, exactly as
                // the score path does.
                int category = categories[(top + y) * Width + left + x];
                bool mediaAccessory = category == 1 && mediaPipe is { Labels.Length: > 0 } && mediaPipe.Labels[(2*y+1) * mediaPipe.Height / (2 * height) * mediaPipe.Width + (2*x+1) * mediaPipe.Width / (2 * width)] == PicturePersonRegion.Accessories;
                regions[y * width + x] = nativeLabels ? (PicturePersonRegion)checked((byte)category) : MapCategory(category, mediaAccessory);
            }
        }
        return new(regions, null, width, height);
    }

    /// <summary>
    /// Case order matters: the clothing classes 9, 10, 13, 18, 19 and 23 must come before the 5..23
    /// body-skin range, and mouth classes 24..28 count as face skin.
    /// </summary>
    internal static PicturePersonRegion MapCategory(int category, bool mediaPipeAccessory) => category switch
    {
        0 => PicturePersonRegion.Background,
        1 when mediaPipeAccessory => PicturePersonRegion.Accessories,
        1 => PicturePersonRegion.Clothing,
        2 => PicturePersonRegion.Accessories,
        3 => PicturePersonRegion.FaceSkin,
        4 => PicturePersonRegion.Hair,
        >= 24 and < Classes => PicturePersonRegion.FaceSkin,
        9 or 10 or 13 or 18 or 19 or 23 => PicturePersonRegion.Clothing,
        >= 5 and <= 23 => PicturePersonRegion.BodySkin,
        _ => PicturePersonRegion.Background,
    };

    /// <summary>
    /// Allocated once per instance and reused. Each FillInput overwrites every element.
    /// </summary>
    DenseTensor<float>? input;

    void FillInput(VideoFrame bgra, int width, int height, int left, int top, CancellationToken cancellation)
    {
        // Shape [1, 3, 1024, 768] matches the planar layout that FillInput writes.
        input ??= new DenseTensor<float>([1,3,Height,Width], false);
        FillInput(bgra, input.Buffer.Span, width, height, left, top, cancellation);
    }

    internal static void FillInput(VideoFrame bgra, Span<float> data, int width, int height, int left, int top, CancellationToken cancellation)
    {
        // Fills every plane with the normalized value of black, so letterbox padding is defined
        // before the picture is drawn over it.
        for (int c = 0; c < 3; c++) data.Slice(c * Plane, Plane).Fill(-Mean[c] / Deviation[c]);
        var source = bgra.Pixels;
        for (int y = 0; y < height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Bilinear sampling at pixel centers. Example: 1080 source rows into 432 gives fy =
            // 0.5·2.5 − 0.5 = 0.75 for y = 0, which blends rows 0 and 1 at 0.25 and 0.75.
            float fy = Math.Clamp((y + 0.5f) * bgra.Height / height - 0.5f, 0, bgra.Height - 1);
            // The clamps above and Math.Min here keep the second tap inside the image at the
            // bottom and right edges.
            int y0 = (int)fy, y1 = Math.Min(y0 + 1, bgra.Height - 1);
            int row0 = y0 * bgra.RowBytes, row1 = y1 * bgra.RowBytes;
            float vy = fy - y0;
            for (int x = 0; x < width; x++)
            {
                float fx = Math.Clamp((x + 0.5f) * bgra.Width / width - 0.5f, 0, bgra.Width - 1);
                int x0 = (int)fx, x1 = Math.Min(x0 + 1, bgra.Width - 1);
                float vx = fx - x0;
                int offset = (top + y) * Width + left + x;
                for (int c = 0; c < 3; c++)
                {
                    int b = 2 - c; // BGRA to RGB
                    // Interpolates horizontally on both source rows, then vertically below. The
                    // row offsets use RowBytes, so padded strides are handled.
                    float top1 = source[row0 + x0 * 4 + b] * (1 - vx) + source[row0 + x1 * 4 + b] * vx;
                    float bottom = source[row1 + x0 * 4 + b] * (1 - vx) + source[row1 + x1 * 4 + b] * vx;
                    // Scales the blended byte to 0..1, then applies the per-channel normalization.
                    data[c * Plane + offset] = ((top1 * (1 - vy) + bottom * vy) / 255 - Mean[c]) / Deviation[c];
                }
            }
        }
    }

    /// <summary>
    /// Disposes both possible backends. session is null when the shared-buffer path is in use.
    /// </summary>
    public void Dispose() { sharedGpu?.Dispose(); sharedGpu = null; session?.Dispose(); }
}
