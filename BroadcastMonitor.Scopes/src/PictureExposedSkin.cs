/*
 * Runs a six-class per-pixel segmentation model over video frames and turns its output into
 * labelled region maps and skin guides. A single shared instance is built on demand by
 * PrepareAsync, which checks the model file's size and SHA-256, opens an ONNX Runtime session on a
 * profiled device, an NPU or DirectML, and test-runs it on a blank frame. ReadRegions is the main
 * entry point: it caches results on the frame, can refine edges or add a second detail pass on a
 * face crop, and sends each inference through Run. Run holds a per-instance lock while it fills
 * the single reused 256×256 input tensor by letterboxed bilinear sampling, brightens dark SDR
 * input, runs the session and hands the logits to Classify, which smooths them and picks a class
 * per pixel.
 */
using System.Buffers;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using BroadcastMonitor.Core;
using System.IO;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BroadcastMonitor.Scopes;
/// <summary>
/// Holds one ONNX session guarded by sync; the static shared instance is published only after its
/// test run succeeds.
/// </summary>
sealed class PictureExposedSkin : IDisposable {
    /// <summary>
    /// Model input and output are Side×Side squares; every label and margin array here is Side*Side
    /// long and indexed y*Side+x in model coordinates.
    /// </summary>
    internal const int Side = 256;
    /// <summary>
    /// Scores per output pixel; logits are row-major with Classes consecutive values per pixel, so
    /// one row spans Side*Classes floats.
    /// </summary>
    internal const int Classes = 6;
    /// <summary>
    /// Uppercase hex digest compared with Convert.ToHexString output, which is also uppercase.
    /// </summary>
    internal const string ModelHash = "35EC1ECD9EE7F85073C99C00020B7F6751B69506EEACF683BC8665F6117F85B0";
    /// <summary>
    /// Exact length required before hashing; a file of any other size is rejected without reading
    /// its contents.
    /// </summary>
    internal const long ModelBytes = 16_454_560L;
    internal const string ModelFile = "selfie_skin_multiclass.onnx";
    /// <summary>
    /// Guards creation and replacement of the preparation task so concurrent callers share one
    /// Prepare run.
    /// </summary>
    static readonly Lock ModelSync = new();
    /// <summary>
    /// Written by Prepare only after the test run; volatile so other threads see the fully built
    /// instance without taking ModelSync.
    /// </summary>
    static volatile PictureExposedSkin? shared;
    /// <summary>
    /// In-flight or finished Prepare task; its result is null on success or a message for the user.
    /// </summary>
    static Task<string?>? preparation;
    /// <summary>
    /// Segmentation result: Labels in model coordinates (empty on no signal or failure), an Error
    /// message and optional Margin confidence bytes; Width and Height default to Side.
    /// </summary>
    internal sealed record Regions(PicturePersonRegion[] Labels, string? Error, int Width = Side,
        int Height = Side, byte[]? Margin = null) : IDisposable {
        public void Dispose() { }
    }
    /// <summary>
    /// Rectangle inside the square model input where the picture is placed, centred and with its
    /// aspect kept; cells outside it are zero padding.
    /// </summary>
    internal readonly record struct ModelWindow(int Width, int Height) {
        /// <summary>
        /// Centring offset; for 16:9, For gives Width 256 and Height 144, so Left is 0 and Top is
        /// (256 - 144) / 2 = 56.
        /// </summary>
        internal int Left => (Side - Width) / 2;
        internal int Top => (Side - Height) / 2;
        internal bool Full => Width == Side && Height == Side;
        /// <summary>
        /// Fits the longer side to Side and scales the other by the aspect, with each side at least
        /// 1; a non-finite or non-positive aspect gives the full square. Example: aspect 0.75 gives
        /// Width round(192) = 192 and Height 256.
        /// </summary>
        internal static ModelWindow For(double aspect) {
            static int Size(double factor) => Math.Max(1, (int)Math.Round(Side * factor));
            return !double.IsFinite(aspect) || aspect <= 0
                ? new(Side, Side) : new(Size(Math.Min(1, aspect)),
                    Size(Math.Min(1, 1 / aspect)));
        }
        /// <summary>
        /// Maps pixel (x, y) of a width×height picture to the nearest model cell inside the window,
        /// sampling at pixel centres. Example: window 256×144, height 1080, y = 0 gives row 56 +
        /// 144/2160 = 56 by integer division.
        /// </summary>
        internal int Pixel(int x, int y, int width, int height) =>
            (Top + (2 * y + 1) * Height / (2 * height)) * Side + Left +
            (2 * x + 1) * Width / (2 * width);
        /// <summary>
        /// Stretches the window back over the whole Side×Side grid by nearest-neighbour sampling,
        /// so callers index results as if the picture filled the square; a full window is returned
        /// as is, without a copy.
        /// </summary>
        internal T[] Expand<T>(T[] labels) {
            if (Full) return labels;
            var expanded = new T[labels.Length];
            for (int y = 0; y < Side; y++) {
                // 512 is 2*Side: the same centre sampling as Pixel with the target size fixed at
                // Side. For Height 144, output row 0 reads window row 0 and row 255 reads
                // 511*144/512 = 143.
                int row = (Top + (2 * y + 1) * Height / 512) * Side + Left;
                for (int x = 0; x < Side; x++)
                    expanded[y * Side + x] = labels[row + (2 * x + 1) * Width / 512];
            }
            return expanded;
        }
    }
    /// <summary>
    /// Per-user location, preferred by Prepare over the copy next to the application.
    /// </summary>
    internal static string UserModelPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BroadcastMonitor", "Models", "AutoSelect", ModelFile);
    private static string BundledModelPath =>
        Path.Combine(AppContext.BaseDirectory, "Models", ModelFile);
    internal static bool IsReady => shared != null;
    /// <summary>
    /// Null until a shared instance exists; otherwise the profiled device name, else an NPU or
    /// DirectML label from usingNpu, which Run clears after a fallback.
    /// </summary>
    internal static string? BackendStatus {
        get {
            var instance = shared;
            return instance == null ? null : instance.profiledDevice?.Name ??
                (Volatile.Read(in instance.usingNpu)
                    ? "OpenVINO (Intel NPU)" : "DirectML");
        }
    }
    /// <summary>
    /// True when a model is loaded or either file exists; a file's existence says nothing about
    /// whether it passes verification.
    /// </summary>
    internal static bool IsInstalled =>
        IsReady || File.Exists(UserModelPath) || File.Exists(BundledModelPath);
    /// <summary>
    /// Message from the last preparation once it has completed; null before any run, while it is
    /// still running, and after a success.
    /// </summary>
    internal static string? SetupError {
        get {
            var active = Volatile.Read(ref preparation);
            return active is { IsCompletedSuccessfully: true } ? active.Result : null;
        }
    }
    /// <summary>
    /// Raised only through NotifyModelChanged; nothing else in this class invokes it.
    /// </summary>
    internal static event Action? ModelChanged;
    internal static void NotifyModelChanged() => ModelChanged?.Invoke();
    /// <summary>
    /// Disposes the shared session when the process exits.
    /// </summary>
    static PictureExposedSkin() {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => shared?.Dispose();
    }
    /// <summary>
    /// Starts Prepare at most once; later calls get the same task, even a finished one carrying an
    /// error, unless retry is set and that task has completed. Once shared is set, a completed null
    /// task is returned and preparation is left untouched.
    /// </summary>
    internal static Task<string?> PrepareAsync(bool retry = false) {
        using var _ = ModelSync.EnterScope();
        if (IsReady) return Task.FromResult<string?>(null);
        if (preparation == null || retry && preparation.IsCompleted)
            preparation = Task.Run(Prepare);
        return preparation;
    }
    /// <summary>
    /// Loads and test-runs the model, turning each failure type into a message for the user instead
    /// of throwing; returns null on success.
    /// </summary>
    private static string? Prepare() {
        var path = File.Exists(UserModelPath) ? UserModelPath : BundledModelPath;
        if (!File.Exists(path)) return "The Auto-Select model is not installed.";
        try {
            // A small BGRA frame cleared to zero drives one run through conversion, inference and
            // Classify, so a session that loads but cannot execute is caught here rather than on
            // the first real frame.
            using var shape = VideoFrame.Rent(16, 2, 2, 8, VideoPixelFormat.Bgra8, 0, TimeSpan.Zero,
                true, VideoColorSpace.Rec709, VideoTransferFunction.Srgb);
            shape.WritablePixels.Clear();
            var instance = new PictureExposedSkin(path);
            // If the test run throws, the instance is disposed before rethrowing, so its session
            // is released and shared stays null.
            try { instance.DetectRegions(shape, false); }
            catch { instance.Dispose(); throw; }
            shared = instance;
            return null;
        } catch (InvalidDataException) {
            return "The installed model did not pass verification. Download or import a fresh copy.";
        } catch (IOException) {
            return "The installed model could not be read. Download or import a fresh copy.";
        } catch (UnauthorizedAccessException) {
            return "Broadcast Monitor could not open the installed model. Check file permissions or install a fresh copy.";
        } catch (Exception) {
            return "The model could not start on the selected hardware. Check Hardware profile, model setup and graphics drivers, then try Check model again.";
        }
    }
    /// <summary>
    /// Checks the exact length before reading and hashing; the returned bytes are what the NPU and
    /// DirectML sessions are built from.
    /// </summary>
    static byte[] ReadVerifiedModel(string path) {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != ModelBytes) throw new InvalidDataException("Unrecognized Auto-Select model size.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        if (Convert.ToHexString(SHA256.HashData(bytes)) != ModelHash)
            throw new InvalidDataException("Unrecognized Auto-Select model hash.");
        return bytes;
    }
    /// <summary>
    /// Validation-only entry point: throws InvalidDataException or I/O exceptions and discards the
    /// bytes.
    /// </summary>
    internal static void VerifyModelFile(string path) => ReadVerifiedModel(path);
    /// <summary>
    /// Picks a backend in order: the hardware-profile device selected for this path, then an NPU
    /// through IntelOpenVino.TryConfigure, then DirectML. Failures in the first two are swallowed
    /// so the next option is tried; a DirectML failure propagates to Prepare.
    /// </summary>
    private PictureExposedSkin(string path) {
        this.path = path;
        // Verification runs first, even though the profiled session opens from the path, so a file
        // that fails the checks reaches no backend.
        var bytes = ReadVerifiedModel(path);
        var selected = InferenceDevices.Selected(path);
        if (selected != null) {
            try {
                session = ProfiledModelSession.Open(new HardwareProfileModel("MediaPipe", path,
                    HardwareModelKind.MediaPipe, [path]), selected);
                profiledDevice = selected;
            } catch (Exception) { }
        }
        // profiledDevice is assigned only after Open returns, so it stays null when the profiled
        // attempt threw.
        if (profiledDevice == null) {
            try {
                using var options = CreateSessionOptions();
                options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_BASIC;
                // If the NPU cannot be configured, no session is created here and control falls
                // through to DirectML.
                if (IntelOpenVino.TryConfigure(options, OrtHardwareDeviceType.NPU)) {
                    session = new InferenceSession(bytes, options);
                    usingNpu = true;
                    return;
                }
            } catch (Exception) { }
            session = CreateDirectMlSession(bytes);
        }
    }
    /// <summary>
    /// Common options: sequential execution, fixed thread counts, memory pattern off, errors-only
    /// logging; each caller disposes them after building its session.
    /// </summary>
    private static SessionOptions CreateSessionOptions() => new() {
        IntraOpNumThreads = 4, InterOpNumThreads = 1, EnableMemoryPattern = false,
        ExecutionMode = Microsoft.ML.OnnxRuntime.ExecutionMode.ORT_SEQUENTIAL,
        LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
    };
    private static InferenceSession CreateDirectMlSession(byte[] bytes) {
        using var options = CreateSessionOptions();
        // DirectML on device id 0.
        options.AppendExecutionProvider_DML(0);
        return new InferenceSession(bytes, options);
    }
    /// <summary>
    /// Kept so Run can reload and re-verify the model when it falls back to DirectML.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Serializes Run and Dispose, because input is one reused tensor and Run may swap the session
    /// on fallback.
    /// </summary>
    private readonly Lock sync = new();
    /// <summary>
    /// NHWC float tensor, batch 1, RGB in 0..1; reused by every call, so its contents are
    /// meaningful only while sync is held.
    /// </summary>
    private readonly DenseTensor<float> input = new([1, Side, Side, 3], false);
    private InferenceSession? session;
    /// <summary>
    /// Set in the constructor and cleared by Run's fallback; BackendStatus reads it without the
    /// lock through Volatile.Read.
    /// </summary>
    private bool usingNpu;
    private InferenceDevice? profiledDevice;
    /// <summary>
    /// Cached entry point: results are stored on the frame through AcquireResource under a key
    /// built from the options, so repeat requests with the same frame and options share one
    /// inference. Without signal it returns empty labels and no error; without a loaded model it
    /// waits synchronously for preparation and returns its error.
    /// </summary>
    internal static Regions ReadRegions(VideoFrame frame, bool refineEdges = false,
        bool subjectDetail = false, bool keepMargin = false, PictureSubjectTracker? tracker = null) {
        if (!frame.HasSignal) return new(Array.Empty<PicturePersonRegion>(), null);
        if (shared == null) {
            // Blocks on PrepareAsync; a non-null result means preparation failed, and SetupError
            // then carries the same message.
            if (!IsInstalled || PrepareAsync().GetAwaiter().GetResult() != null)
                return new(Array.Empty<PicturePersonRegion>(),
                    SetupError ?? "Install the Auto-Select model first.");
        }
        if (refineEdges) {
            var (edgeWidth, edgeHeight) = PictureRegionEdges.Size(frame.Width, frame.Height);
            // Edge refinement runs only when the edge grid is larger than Side in either
            // dimension; otherwise refineEdges is ignored and the plain pass below runs.
            if (Math.Max(edgeWidth, edgeHeight) > Side)
                using (var resource = frame.AcquireResource(
                    ("picture.person-edges.v3", subjectDetail, tracker),
                    edgeWidth * (long)edgeHeight, source => {
                        // The coarse pass recurses with refineEdges false, so it takes the plain
                        // cached path and cannot loop; empty coarse labels are returned unrefined.
                        var coarse = ReadRegions(source, false, subjectDetail, false, tracker);
                        if (coarse.Labels.Length == 0) return coarse;
                        using var visual = VideoFrameConverter.Convert(source,
                            VideoPixelFormat.Bgra8);
                        return PictureRegionEdges.Refine(visual, coarse);
                    })) return resource.Value;
        }
        // Used only in the size argument to AcquireResource: 512² in detail mode, doubled when
        // margins are kept.
        int modelSide = subjectDetail ? 512 : Side;
        using var result = frame.AcquireResource(("picture.person-regions.v4", subjectDetail,
            keepMargin, tracker), modelSide * (long)modelSide * (keepMargin ? 2 : 1), input => {
            try {
                if (!subjectDetail) return shared.DetectRegions(input, keepMargin);
                // Any detail failure is swallowed and the call retries as a plain ReadRegions with
                // subjectDetail off, still honouring keepMargin.
                try {
                    // Without a tracker a one-off plan is built and null is passed as tracker, so
                    // nothing is stored between frames.
                    if (tracker == null)
                        return shared.DetectDetail(input, keepMargin, null,
                            new(null, null, true, false));
                    // The tracker's gate stops Begin, the detail pass and Finish for one tracker
                    // from interleaving across frames; on failure Reset clears its state before
                    // the fallback runs.
                    using var _ = tracker.Gate.EnterScope();
                    try { return shared.DetectDetail(input, keepMargin, tracker, tracker.Begin(input)); }
                    catch { tracker.Reset(); throw; }
                } catch (Exception) { }
                return ReadRegions(input, keepMargin: keepMargin);
            } catch (Exception) {
                return new(Array.Empty<PicturePersonRegion>(),
                    "Auto-Select model or GPU unavailable.");
            }
        });
        return result.Value;
    }
    /// <summary>
    /// Runs inference on the frame's developed analysis input but rasterizes the guide at the
    /// original frame size; empty labels give a guide built with no face detections.
    /// </summary>
    internal static PictureSkinGuide DetectShared(VideoFrame frame) {
        using var input = frame.AcquireDevelopedAnalysisInput();
        var labels = ReadRegions(input).Labels;
        return labels.Length == 0
            ? PictureSkinGuide.Create(frame.Width, frame.Height, Array.Empty<FaceDetection>())
            : CreateGuide(frame.Width, frame.Height, labels);
    }
    /// <summary>
    /// Reruns the model on crops that PicturePausedAccessory chooses around detected faces; with no
    /// labels, no loaded model or no faces, the baseline is returned untouched.
    /// </summary>
    internal static Regions RefinePausedAccessories(VideoFrame frame, Regions baseline,
        CancellationToken cancellation) {
        if (baseline.Labels.Length == 0 || !IsReady) return baseline;
        cancellation.ThrowIfCancellationRequested();
        using var faces = FacesDetector.Acquire(frame, false, EvaluatorConsumer.Other);
        if (faces.Value.Detections.Length == 0) return baseline;
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        return PicturePausedAccessory.Refine(frame, baseline, faces.Value.Detections, (crop, keepMargin) => {
            // Crop aspect is corrected by the pixel aspect ratio so the window matches the
            // displayed shape; each crop result is expanded to the full square like a frame
            // result.
            var window = ModelWindow.For(crop.Width * frame.PixelAspectRatio / crop.Height);
            var margin = keepMargin ? new byte[65_536] : null;
            // Run still takes the instance lock, so these calls wait behind any other inference.
            var tile = shared.Run(bgra, window, crop, default,
                margin);
            return new(window.Expand(tile), null, Margin: margin == null ? null : window.Expand(margin));
        }, cancellation);
    }
    internal PictureSkinGuide Detect(VideoFrame frame) =>
        CreateGuide(frame.Width, frame.Height, DetectRegions(frame).Labels);
    /// <summary>
    /// Single full-frame pass: the window follows the display aspect ratio, and labels and margins
    /// come back expanded to the whole model square.
    /// </summary>
    private Regions DetectRegions(VideoFrame frame, bool keepMargin = false) {
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        var window = ModelWindow.For(frame.DisplayAspectRatio);
        // 65,536 = Side*Side, one margin byte per model cell.
        var margin = keepMargin ? new byte[65_536] : null;
        var tile = Run(bgra, window, scores: default,
            margin: margin);
        return new(window.Expand(tile), null, Margin: margin == null ? null : window.Expand(margin));
    }
    /// <summary>
    /// Runs a full-frame pass and, when a subject target is known, a second pass on its crop, then
    /// merges both using their class scores. When the plan asks for detection, face detection runs
    /// on a worker task alongside the full pass; otherwise the plan's own target is used.
    /// </summary>
    private Regions DetectDetail(VideoFrame frame, bool keepMargin,
        PictureSubjectTracker? tracker, PictureSubjectTracker.Plan plan) {
        // With nothing to detect and no known target, the tracker is told there is no subject and
        // the plain pass is used.
        if (!plan.Detect && plan.Target == null) {
            tracker?.Finish(frame, plan, null);
            return DetectRegions(frame, keepMargin);
        }
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        var fullWindow = ModelWindow.For(frame.DisplayAspectRatio);
        // The full score map; rented arrays may be longer, so every use slices to exactly this
        // length.
        const int scoreStride = Side * Side * Classes;
        // Keep the scratch scores for both tiles live until the final merge has consumed them.
        var fullScores = ArrayPool<float>.Shared.Rent(scoreStride);
        try {
            var fresh = plan.Target;
            var detection = plan.Detect ? Task.Run(() => DetectTarget(frame)) : null;
            // Full-pass margins are requested only when detection runs in this call.
            var fullMargin = keepMargin && plan.Detect ? new byte[65_536] : null;
            PicturePersonRegion[] fullLabels;
            try {
                fullLabels = Run(bgra, fullWindow, scores: fullScores.AsSpan(0, scoreStride),
                    margin: fullMargin);
            } finally { if (detection != null) fresh = detection.GetAwaiter().GetResult(); }
            tracker?.Finish(frame, plan, fresh);
            // No target: only the full pass is returned, shaped like a DetectRegions result.
            if (fresh is not { } target)
                return new(fullWindow.Expand(fullLabels), null, Margin: fullMargin == null ? null : fullWindow.Expand(fullMargin));

            var crop = target.Crop;
            var window = ModelWindow.For(crop.Width * frame.PixelAspectRatio / crop.Height);
            var detailScores = ArrayPool<float>.Shared.Rent(scoreStride);
            try {
                // The tracker is passed only when the plan says Remember, letting Run reuse or
                // store this crop's results.
                var detailLabels = Run(bgra, window, crop, detailScores.AsSpan(0, scoreStride),
                    tracker: plan.Remember ? tracker : null);
                return PictureSubjectDetail.Merge(frame.Width, frame.Height, crop,
                    fullWindow, window, fullLabels, detailLabels, fullScores, detailScores, keepMargin);
            } finally { ArrayPool<float>.Shared.Return(detailScores); }
        } finally { ArrayPool<float>.Shared.Return(fullScores); }
    }
    /// <summary>
    /// Face-detection failures count as no target, so the full-frame result still stands.
    /// </summary>
    private static PictureSubjectDetail.Target? DetectTarget(VideoFrame frame) {
        try {
            using var faces = FacesDetector.Acquire(frame, false, EvaluatorConsumer.Other);
            return PictureSubjectDetail.Choose(frame.Width, frame.Height, faces.Value.Detections);
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// One model pass under the instance lock: fill input, brighten dark SDR, let the tracker
    /// supply stored results for this crop and input, else infer. An ONNX Runtime or data error on
    /// a profiled or NPU session switches this instance to a freshly verified DirectML session for
    /// good and retries once.
    /// </summary>
    private PicturePersonRegion[] Run(
        VideoFrame frame, ModelWindow window, CropRectangle? crop = null, Span<float> scores = default,
        Span<byte> margin = default, PictureSubjectTracker? tracker = null) {
        var workload = new PerformanceWorkload("MediaPipe input", profiledDevice?.Name ??
                (usingNpu ? "Intel NPU" : "DirectML"), frame.Width, frame.Height,
            OperationPerformanceCollector.Shared.IsEnabled ? frame.PixelFormat.ToString() : "", "") {
            Resource = profiledDevice?.ResourceKey ?? ""
        };
        // Times the wait for the lock separately from input preparation.
        var preparationTimer = OperationPerformanceCollector.Shared.Begin(
            workload with { Stage = PerformanceStage.Synchronization });
        using var locked = sync.EnterScope();
        preparationTimer.Complete();
        var inputTimer = OperationPerformanceCollector.Shared.Begin(
            workload with { Stage = PerformanceStage.InputPreparation });
        PrepareInput(frame, input.Buffer.Span, window, crop);
        LiftDarkSdrInput(input.Buffer.Span, frame.TransferFunction, window);
        inputTimer.Complete();
        // crop! holds because a tracker reaches Run only from DetectDetail's crop pass, where crop
        // is set.
        if (tracker?.ReuseDetail(crop!, input.Buffer.Span) is { } reused) {
            // Reused scores are copied into the caller's buffer, so Merge sees them as if freshly
            // computed.
            reused.Scores.AsSpan().CopyTo(scores);
            return reused.Labels;
        }
        PicturePersonRegion[] labels;
        try { labels = RunInference(scores, margin); }
        catch (Exception ex) when ((usingNpu || profiledDevice != null) && ((ex is OnnxRuntimeException) || (ex is InvalidDataException))) {
            // The replacement is built before the old session is disposed, so a failure here
            // leaves the old session in place.
            var fallback = CreateDirectMlSession(ReadVerifiedModel(path));
            session!.Dispose();
            session = fallback; Volatile.Write(ref usingNpu, false); profiledDevice = null;
            labels = RunInference(scores, margin);
        }
        // Stores results with the prepared input so a later frame can skip inference for it.
        tracker?.StoreDetail(crop!, input.Buffer.Span, scores, labels);
        return labels;
    }
    /// <summary>
    /// Feeds the shared input tensor to the session while the caller holds sync; Single throws
    /// unless the model returns exactly one output.
    /// </summary>
    private PicturePersonRegion[] RunInference(Span<float> scores, Span<byte> margin) {
        var workload = new PerformanceWorkload("MediaPipe inference", profiledDevice?.Name ??
                (usingNpu ? "Intel NPU" : "DirectML"), Side, Side, "Float32", "") {
            Resource = profiledDevice?.ResourceKey ?? ""
        };
        var inferenceTimer = OperationPerformanceCollector.Shared.Begin(
            workload with { Stage = PerformanceStage.Processing });
        using var results = session!.Run(
            new[] { NamedOnnxValue.CreateFromTensor("input_29", input) });
        inferenceTimer.Complete();
        var postTimer = OperationPerformanceCollector.Shared.Begin(
            workload with { Stage = PerformanceStage.ResultProcessing });
        var logits = results.Single().AsTensor<float>().ToDenseTensor().Buffer;
        var tile = Classify(logits.Span, scores, margin);
        postTimer.Complete();
        return tile;
    }
    /// <summary>
    /// Validates the output, applies a separable [1,2,1]/4 blur to each class with border clamping,
    /// then takes the arg-max class per pixel. It can also write the blurred scores and, as a
    /// margin byte, the gap between the top two scores.
    /// </summary>
    internal static PicturePersonRegion[] Classify(ReadOnlySpan<float> logits,
        Span<float> scores = default, Span<byte> margin = default) {
        if (logits.Length != Side * Side * Classes)
            throw new InvalidDataException("Unexpected exposed-skin model output size.");
        // One NaN or infinity rejects the whole output, which Run treats as grounds for the
        // DirectML fallback.
        foreach (var value in logits) if (!float.IsFinite(value))
                throw new InvalidDataException("Nonfinite exposed-skin model output.");
        const int stride = Side * Classes;
        var regions = new PicturePersonRegion[Side * Side];
        var smooth = ArrayPool<float>.Shared.Rent(logits.Length);
        try {
            // First smooth each logit class horizontally, then vertically.
            for (int y = 0; y < Side; y++) {
                var source = logits.Slice(y * stride, stride);
                var filtered = smooth.AsSpan(y * stride, stride);
                // Left edge: the missing neighbour takes the centre value, so the centre weight
                // becomes 0.75.
                for (int c = 0; c < Classes; c++)
                    filtered[c] = source[c] * 0.75f + source[c + Classes] * 0.25f;
                // c ± Classes is the same class in the neighbouring pixel, since each pixel holds
                // Classes consecutive values.
                for (int c = Classes; c < stride - Classes; c++)
                    filtered[c] = source[c] * 0.5f + (source[c - Classes] + source[c + Classes]) * 0.25f;
                for (int c = stride - Classes; c < stride; c++)
                    filtered[c] = source[c] * 0.75f + source[c - Classes] * 0.25f;
            }
            for (int y = 0; y < Side; y++) {
                // Rows are clamped at the borders: row 0 uses itself as the row above, so its
                // centre weight is effectively 0.75.
                int above = Math.Max(0, y - 1) * stride, row = y * stride;
                int below = Math.Min(Side - 1, y + 1) * stride;
                for (int x = 0; x < Side; x++) {
                    var best = float.NegativeInfinity;
                    var second = float.NegativeInfinity;
                    var regionClass = 0;
                    for (int c = 0; c < Classes; c++) {
                        int offset = x * Classes + c;
                        var score = smooth[row + offset] * 0.5f +
                            (smooth[above + offset] + smooth[below + offset]) * 0.25f;
                        if (!scores.IsEmpty) scores[row + offset] = score;
                        // Ties keep the lower class index, because only a strictly larger score
                        // replaces best.
                        if (score > best) { second = best; best = score; regionClass = c; }
                        else second = Math.Max(second, score);
                    }
                    regions[y * Side + x] = (PicturePersonRegion)regionClass;
                    if (!margin.IsEmpty) margin[y * Side + x] = EncodeMargin(best - second);
                }
            }
        } finally { ArrayPool<float>.Shared.Return(smooth); }
        return regions;
    }
    /// <summary>
    /// Scales the top-two gap by 32 and saturates: gap 0.5 gives 16, and any gap of 7.97 or more
    /// gives 255.
    /// </summary>
    internal static byte EncodeMargin(float value) =>
        (byte)Math.Clamp(value * 32, 0, 255);
    /// <summary>
    /// Samples the region map by nearest neighbour at any output size and marks body and face skin;
    /// regions must already be expanded to the full square. Example: width 1920, x 1919 reads
    /// column 1919*256/1920 = 255.
    /// </summary>
    internal static PictureSkinGuide CreateGuide(int width, int height, PicturePersonRegion[] regions) =>
        PictureSkinGuide.Rasterize(width, height, (x, y) => {
            var region = regions[y * Side / height * Side + x * Side / width];
            return region is PicturePersonRegion.BodySkin or PicturePersonRegion.FaceSkin;
        });
    /// <summary>
    /// Bilinearly resamples the crop, or the whole frame, into the window area of the tensor,
    /// reading 4-byte BGRA pixels and writing R, G, B in 0..1. Cells outside the window are zeroed
    /// first when the window does not fill the square.
    /// </summary>
    internal static void PrepareInput(VideoFrame frame, Span<float> rgb, ModelWindow window,
        CropRectangle? crop = null) {
        var pixels = frame.Pixels;
        int cropX = crop?.X ?? 0, cropY = crop?.Y ?? 0;
        int cropWidth = crop?.Width ?? frame.Width, cropHeight = crop?.Height ?? frame.Height;
        if (!window.Full) rgb.Clear();
        for (int y = 0; y < window.Height; y++) {
            // Pixel-centre mapping clamped to the crop, so edge samples repeat edge pixels.
            // Example: crop height 1080 into 144 rows gives sy = 0.5*1080/144 - 0.5 = 3.25 for y =
            // 0, so top 3 and ty 0.25.
            float sy = cropY + Math.Clamp((y + 0.5f) * cropHeight / window.Height - 0.5f,
                0, cropHeight - 1);
            // bottom is clamped to the crop's last row so the lower tap never leaves the crop.
            int top = (int)sy, bottom = Math.Min(top + 1, cropY + cropHeight - 1);
            float ty = sy - top;
            for (int x = 0; x < window.Width; x++) {
                float sx = cropX + Math.Clamp((x + 0.5f) * cropWidth / window.Width - 0.5f,
                    0, cropWidth - 1);
                int left = (int)sx, right = Math.Min(left + 1, cropX + cropWidth - 1);
                float tx = sx - left;
                for (int i = 0; i < 3; i++) {
                    // i counts R, G, B in the tensor, while channel picks byte 2, 1 or 0 of the
                    // BGRA pixel.
                    int channel = 2 - i;
                    float a = pixels[top * frame.RowBytes + left * 4 + channel];
                    float b = pixels[top * frame.RowBytes + right * 4 + channel];
                    float c = pixels[bottom * frame.RowBytes + left * 4 + channel];
                    float d = pixels[bottom * frame.RowBytes + right * 4 + channel];
                    float upper = a + (b - a) * tx, lower = c + (d - c) * tx;
                    rgb[((y + window.Top) * Side + x + window.Left) * 3 + i] =
                        (upper + (lower - upper) * ty) / 255;
                }
            }
        }
    }
    /// <summary>
    /// Lifts an underexposed SDR picture before inference, so dark skin still reaches the model:
    /// when the window's mean Y′ is under 0.25, every value is raised by one power that brings the
    /// mean to 0.25 (exponent at least 0.5), which keeps black and white where they are. PQ and HLG
    /// pictures are left alone.
    /// </summary>
    internal static void LiftDarkSdrInput(Span<float> rgb, VideoTransferFunction transfer, ModelWindow window) {
        if (transfer is VideoTransferFunction.Pq or VideoTransferFunction.Hlg) return;
        double sum = 0;
        for (int y = 0; y < window.Height; y++)
            for (int x = 0; x < window.Width; x++) {
                int p = ((y + window.Top) * Side + x + window.Left) * 3;
                // Rec. 709 luma weights applied to the gamma-coded values.
                sum += 0.2126 * rgb[p] + 0.7152 * rgb[p + 1] + 0.0722 * rgb[p + 2];
            }
        double mean = sum / Math.Max(1, window.Width * window.Height);
        // Example: mean 0.0625 gives exponent ln 0.25 / ln 0.0625 = 0.5; mean 0.01 would give 0.30
        // and is clamped to 0.5. Windows with a mean of 0.001 or less are left as they are.
        if (mean >= 0.25 || mean <= 0.001) return;
        float exponent = (float)Math.Max(0.5, Math.Log(0.25) / Math.Log(mean));
        for (int y = 0; y < window.Height; y++) {
            var row = rgb.Slice(((y + window.Top) * Side + window.Left) * 3, window.Width * 3);
            for (int i = 0; i < row.Length; i++) row[i] = MathF.Pow(row[i], exponent);
        }
    }
    /// <summary>
    /// Takes sync, so disposal waits for any running inference to finish.
    /// </summary>
    public void Dispose() {
        using var _ = sync.EnterScope();
        session!.Dispose();
    }
}
