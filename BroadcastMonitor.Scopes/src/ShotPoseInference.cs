/*
 * Runs a two-stage body-pose analysis on video frames: a person detector finds up to four people,
 * then a pose model locates 17 joints inside a padded crop around each one. Configure publishes
 * the requested model folder, then loads and warms both models on a background task; TryRead
 * serves results only once that generation is loaded. A single shared instance, its generation and
 * a readiness string are static state guarded by Gate, with volatile reads for the flags callers
 * poll. Each model opens on a selected device and falls back to the CPU if opening or running
 * fails there.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using BroadcastMonitor.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using Rect = System.Windows.Rect;

namespace BroadcastMonitor.Scopes;

internal sealed class ShotPoseInference : IDisposable
{
    /// <summary>
    /// Expected file sizes are checked before hashing, so a wrong-sized file is rejected without
    /// being read in full.
    /// </summary>
    internal const string PoseFile = "rtmpose-small.onnx";
    internal const string DetectorFile = "yolox-tiny-person.onnx";
    internal const long PoseBytes = 21_890_172;
    internal const long DetectorBytes = 20_283_006;
    /// <summary>
    /// Expected SHA-256 digests as uppercase hex, the form Convert.ToHexString produces.
    /// </summary>
    const string PoseHash = "9AEB635B83F86AEA45CF45D85798F7EBA1A162DE8E0D721C44E54FE5EEBAF47D";
    const string DetectorHash = "CEB11C07298F95C50D7C5ABEB906D03340C85F23AA79E3E66966E7FB6C307250";
    /// <summary>
    /// active is the generation last requested; loaded is the one whose models finished warming.
    /// Reads are served only when they are the same object.
    /// </summary>
    static Configuration? active, loaded;
    static ShotPoseInference? shared;
    static readonly Lock Gate = new();
    static string readiness = "Off";
    /// <summary>
    /// Replaced with a fresh object on every Configure and again when preparation ends, so
    /// observers can detect a change by reference comparison.
    /// </summary>
    static object? stateIdentity;
    internal static object ConfigurationIdentity => Volatile.Read(ref stateIdentity)!;
    internal static bool Enabled => Volatile.Read(ref active) is not null;
    internal static string Readiness => Volatile.Read(ref readiness);
    internal static Task Preparation { get; private set; } = Task.CompletedTask;

    readonly Model pose, detector;
    /// <summary>
    /// Once set, live reads on this instance return null; only a new instance from a later
    /// Configure clears it.
    /// </summary>
    bool liveRetired;

    internal static void Configure(string? folder)
    {
        var generation = folder is null ? null : new Configuration(folder);
        Volatile.Write(ref active, generation);
        Volatile.Write(ref stateIdentity, new());
        Volatile.Write(ref readiness, folder is null ? "Off" : "Loading and warming up…");
        Preparation = Task.Run(() =>
        {
            using var gate = Gate.EnterScope();
            // Configure may be called again before this task gets the gate; a superseded
            // generation then does nothing.
            if (!ReferenceEquals(active, generation)) return;
            // Clearing loaded first makes TryRead return null while the new models load.
            shared?.Dispose(); shared = null; loaded = null;
            if (generation is null) return;
            try
            {
                shared = new(generation.Folder);
                using var probe = VideoFrame.Rent(16, 2, 2, 8, VideoPixelFormat.Bgra8);
                probe.WritablePixels.Clear();
                shared.Read(probe);
                // Read alone may find nobody in a blank frame and skip the pose model, so the pose
                // model is also run directly on a 2×2 crop to warm it.
                using var output = shared.pose.Run(PoseInput(probe, new(0, 0, 2, 2), out var pose));
                DecodePose(output, pose, 2, 2);
                loaded = generation;
                if (ReferenceEquals(active, generation)) Volatile.Write(ref readiness, "Ready · " + shared.Backend);
            }
            catch (Exception ex)
            {
                shared?.Dispose(); shared = null;
                if (ReferenceEquals(active, generation)) Volatile.Write(ref readiness, "Unavailable · " + ex.Message);
            }
            // A second identity change tells observers that preparation has finished, whether it
            // succeeded or failed.
            if (ReferenceEquals(active, generation)) Volatile.Write(ref stateIdentity, new());
        });
    }

    internal static ShotPoseReading? TryRead(VideoFrame frame, bool frozen)
    {
        if (!Enabled) return null;
        // Frozen frames wait for the gate; live frames are dropped if inference is busy instead of
        // queueing.
        if (frozen) Gate.Enter();
        else if (!Gate.TryEnter()) return null;
        try
        {
            var generation = active;
            if (generation is null || !ReferenceEquals(generation, loaded) || shared is null || (!frozen && shared.liveRetired)) return null;
            var timer = Stopwatch.StartNew();
            try
            {
                var result = shared.Read(frame);
                // The 400 ms budget applies only to live frames; one slow live read retires live
                // analysis but frozen reads continue.
                if (!frozen && timer.Elapsed.TotalMilliseconds > 400)
                {
                    shared.liveRetired = true;
                    Volatile.Write(ref readiness, "Paused analysis only · live inference exceeded 400 ms; re-enable to retry");
                    return null;
                }
                // Configure can change active without the gate, so a result from a replaced
                // generation is discarded.
                return ReferenceEquals(generation, active) ? result : null;
            }
            catch (Exception ex)
            {
                Volatile.Write(ref readiness, "Analysis unavailable · " + ex.Message);
                // Any failure, frozen or live, retires live analysis on this instance.
                shared.liveRetired = true;
                return null;
            }
        }
        finally { Gate.Exit(); }
    }

    string Backend => "detector: " + detector.Backend + "; pose: " + pose.Backend;

    ShotPoseInference(string folder)
    {
        // Files are verified before any session opens. If the pose model fails to load, the
        // detector already opened is disposed before rethrowing.
        VerifyFolder(folder);
        detector = new(Path.Combine(folder, DetectorFile), HardwareModelKind.ShotPersonDetector);
        try { pose = new(Path.Combine(folder, PoseFile), HardwareModelKind.RtmPoseSmall); }
        catch { detector.Dispose(); throw; }
    }

    internal static void VerifyFolder(string folder)
    {
        VerifyModelFile(Path.Combine(folder, PoseFile), HardwareModelKind.RtmPoseSmall);
        VerifyModelFile(Path.Combine(folder, DetectorFile), HardwareModelKind.ShotPersonDetector);
    }

    internal static void VerifyModelFile(string path, HardwareModelKind kind)
    {
        bool pose = kind == HardwareModelKind.RtmPoseSmall;
        using var stream = File.OpenRead(path);
        // The || short-circuits, so the hash is computed only when the length matches.
        if (stream.Length != (pose ? PoseBytes : DetectorBytes) ||
            Convert.ToHexString(SHA256.HashData(stream)) != (pose ? PoseHash : DetectorHash))
            throw new InvalidDataException("Unrecognized " + (pose ? "RTMPose Small" : "YOLOX Tiny") + " model.");
    }

    // Load the installed models and run both against an empty calibration sample.
    internal static void ProbeFolder(string folder)
    {
        // Builds its own instance apart from the shared one and lets exceptions reach the caller,
        // unlike Configure, which records them in readiness.
        using var probe = new ShotPoseInference(folder);
        using var frame = VideoFrame.Rent(16, 2, 2, 8, VideoPixelFormat.Bgra8);
        frame.WritablePixels.Clear();
        probe.Read(frame);
        using var output = probe.pose.Run(PoseInput(frame, new(0, 0, 2, 2), out var pose));
        DecodePose(output, pose, 2, 2);
    }

    ShotPoseReading Read(VideoFrame frame)
    {
        using var bgra = frame.Acquire(VideoPixelFormat.Bgra8);
        using var detected = detector.Run(DetectorInput(bgra, out double sx, out double sy));
        var boxes = DecodePeople(detected, sx, sy, frame.Width, frame.Height);
        var people = new List<ShotPersonPose>();
        foreach (var box in boxes)
        {
            // Each box gets its own crop and pose run on the same BGRA pixels the detector saw.
            using var output = pose.Run(PoseInput(bgra, box, out var crop));
            people.Add(new(box, DecodePose(output, crop, frame.Width, frame.Height)));
        }
        return new([.. people], Backend);
    }

    /// <summary>
    /// Single throws if the named output is missing or appears more than once.
    /// </summary>
    internal static Rect[] DecodePeople(IEnumerable<DisposableNamedOnnxValue> output, double sx, double sy, int width, int height) =>
        DecodePeople(output.Single(value => value.Name == "dets").AsTensor<float>(), output.Single(value => value.Name == "labels").AsTensor<long>(), sx, sy, width, height);

    internal static Rect[] DecodePeople(Tensor<float> dets, Tensor<long> labels, double sx, double sy, int width, int height)
    {
        // Expects dets as [1, N, 5] (box corners and score) and labels as [1, N], with N capped at
        // 1000.
        if (dets.Rank != 3 || dets.Dimensions[0] != 1 || dets.Dimensions[2] != 5 || labels.Rank != 2 || labels.Dimensions[0] != 1 || labels.Dimensions[1] != dets.Dimensions[1] || dets.Dimensions[1] > 1000) throw new InvalidDataException("Unexpected person detector output.");
        var people = new List<(Rect Bounds, float Score)>();
        for (int i = 0; i < dets.Dimensions[1]; i++)
        {
            // The whole row is checked before the label filter, so a nonfinite value in any row
            // rejects the frame.
            for (int j = 0; j < 5; j++) if (!float.IsFinite(dets[0, i, j])) throw new InvalidDataException("Nonfinite person detection.");
            if (labels[0, i] != 0 || dets[0, i, 4] < .6f) continue;
            // Dividing by sx and sy maps detector pixels back to frame pixels; for 1920×1080 at
            // square pixels both are 416/1920, so x = 208 becomes 960.
            double left = Math.Clamp(dets[0, i, 0] / sx, 0, width), top = Math.Clamp(dets[0, i, 1] / sy, 0, height);
            double right = Math.Clamp(dets[0, i, 2] / sx, 0, width), bottom = Math.Clamp(dets[0, i, 3] / sy, 0, height);
            // Boxes narrower than 24 or shorter than 48 frame pixels are dropped after clamping.
            if (right - left >= 24 && bottom - top >= 48) people.Add((new(left, top, right - left, bottom - top), dets[0, i, 4]));
        }
        // Highest score first, larger area breaking ties, at most four people.
        return [.. people.OrderByDescending(item => item.Score).ThenByDescending(item => item.Bounds.Width * item.Bounds.Height).Take(4).Select(item => item.Bounds)];
    }

    internal static ShotJoint[] DecodePose(IEnumerable<DisposableNamedOnnxValue> output, Rect crop, int width, int height) =>
        DecodePose(output.Single(value => value.Name == "simcc_x").AsTensor<float>(), output.Single(value => value.Name == "simcc_y").AsTensor<float>(), crop, width, height);

    internal static ShotJoint[] DecodePose(Tensor<float> x, Tensor<float> y, Rect crop, int width, int height)
    {
        (int Index, float Score) Maximum(Tensor<float> tensor, int joint, int length)
        {
            // Strict > keeps the first index on ties.
            int index = 0; float best = float.NegativeInfinity;
            for (int i = 0; i < length; i++)
            {
                float value = tensor[0, joint, i];
                if (!float.IsFinite(value)) throw new InvalidDataException("Nonfinite pose coordinate.");
                if (value > best) { best = value; index = i; }
            }
            return (index, best);
        }
        if (!x.Dimensions.SequenceEqual([1, 17, 384]) || !y.Dimensions.SequenceEqual([1, 17, 512])) throw new InvalidDataException("Unexpected RTMPose SimCC shape.");
        var joints = new ShotJoint[17];
        for (int joint = 0; joint < 17; joint++)
        {
            var maxX = Maximum(x, joint, 384); int indexX = maxX.Index; float scoreX = maxX.Score;
            var maxY = Maximum(y, joint, 512); int indexY = maxY.Index; float scoreY = maxY.Score;
            // Each axis has two bins per model pixel: indexX 192 gives 192 / 2 / 192 = 0.5, the
            // horizontal centre of the crop.
            double left = crop.X + indexX / 2.0 / 192 * crop.Width, top = crop.Y + indexY / 2.0 / 256 * crop.Height;
            // Joints are stored as fractions of the frame. Confidence is the weaker of the two
            // axis peaks, or 0 when the joint lands outside the frame.
            joints[joint] = new(new(left / width, top / height), left >= 0 && left < width && top >= 0 && top < height ? Math.Min(scoreX, scoreY) : 0);
        }
        return joints;
    }

    internal static unsafe DenseTensor<float> DetectorInput(VideoFrame bgra, out double sx, out double sy)
    {
        // Fits the aspect-corrected width and the height inside 416. For 1920×1080 at ratio 1,
        // scale is 416/1080 ≈ 0.2167, giving 416×234.
        double scale = Math.Min(416 / (bgra.Width * bgra.PixelAspectRatio), 416 / (double)bgra.Height);
        int resizedWidth = Math.Clamp((int)Math.Round(bgra.Width * bgra.PixelAspectRatio * scale), 1, 416);
        int resizedHeight = Math.Clamp((int)Math.Round(bgra.Height * scale), 1, 416);
        // sx folds in the pixel aspect ratio, so detector x coordinates map straight back to
        // stored pixels.
        sx = resizedWidth / (double)bgra.Width; sy = resizedHeight / (double)bgra.Height;
        using var resized = new Mat();
        // The Mat refers to the pinned pixels, so the resize has to finish inside the fixed block.
        fixed (byte* pixels = &bgra.Pixels.GetPinnableReference()) using (var source = Mat.FromPixelData(bgra.Height, bgra.Width, MatType.CV_8UC4, (IntPtr)pixels, bgra.RowBytes)) Cv2.Resize(source, resized, new(resizedWidth, resizedHeight), 0, 0, InterpolationFlags.Linear);
        var input = new DenseTensor<float>([1, 3, 416, 416], false);
        // The image fills the top-left corner; the rest of the 416×416 input keeps the value 114.
        input.Buffer.Span.Fill(114);
        for (int y = 0; y < resizedHeight; ++y) for (int x = 0; x < resizedWidth; ++x)
        {
            var p = resized.At<Vec4b>(y, x);
            // Channels are copied in B, G, R order as raw 0–255 values, without normalization.
            input[0, 0, y, x] = p.Item0;
            input[0, 1, y, x] = p.Item1;
            input[0, 2, y, x] = p.Item2;
        }
        return input;
    }

    internal static Rect PoseCrop(Rect box, double pixelAspectRatio)
    {
        // OpenMMLab's top-down prediction geometry: 3:4 in model pixels,
        // with source squareness corrected for anamorphic video.
        double width = box.Width, height = box.Height, ratio = .75 / pixelAspectRatio;
        // Grows the shorter side until width/height equals ratio. A 100×300 box at ratio 1 becomes
        // 225×300.
        if (width > height * ratio) height = width / ratio; else width = height * ratio;
        // Adds 25% margin, making that example 281.25×375, still centred on the box.
        width *= 1.25; height *= 1.25;
        return new(box.X + box.Width / 2 - width / 2, box.Y + box.Height / 2 - height / 2, width, height);
    }

    internal static unsafe DenseTensor<float> PoseInput(VideoFrame bgra, Rect box, out Rect crop)
    {
        crop = PoseCrop(box, bgra.PixelAspectRatio);
        using var affine = new Mat(2, 3, MatType.CV_64FC1);
        using var warped = new Mat();
        // Maps the crop onto 192×256: with crop X 100 and width 384, frame x 100 goes to 0 and x
        // 484 goes to 192.
        affine.Set(0, 0, 192 / crop.Width); affine.Set(0, 1, 0.0); affine.Set(0, 2, -crop.X * 192 / crop.Width);
        affine.Set(1, 0, 0.0); affine.Set(1, 1, 256 / crop.Height); affine.Set(1, 2, -crop.Y * 256 / crop.Height);
        fixed (byte* pixels = &bgra.Pixels.GetPinnableReference()) using (var source = Mat.FromPixelData(bgra.Height, bgra.Width, MatType.CV_8UC4, (IntPtr)pixels, bgra.RowBytes))
            Cv2.WarpAffine(source, warped, affine, new(192, 256), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(0));
        var input = new DenseTensor<float>([1, 3, 256, 192], false);
        for (int y = 0; y < 256; ++y) for (int x = 0; x < 192; ++x)
        {
            var p = warped.At<Vec4b>(y, x);
            // Channels are reordered to R, G, B and each is normalized by its own mean and
            // standard deviation.
            input[0, 0, y, x] = (p.Item2 - 123.675f) / 58.395f;
            input[0, 1, y, x] = (p.Item1 - 116.28f) / 57.12f;
            input[0, 2, y, x] = (p.Item0 - 103.53f) / 57.375f;
        }
        return input;
    }

    public void Dispose() { pose?.Dispose(); detector?.Dispose(); }

    /// <summary>
    /// A generation token compared by reference, so reconfiguring with the same folder still counts
    /// as a new generation.
    /// </summary>
    sealed class Configuration(string folder) { internal string Folder { get; } = folder; }

    sealed class Model : IDisposable
    {
        readonly string path; readonly HardwareModelKind kind; InferenceSession? session; bool cpu;
        internal string Backend { get; private set; } = "";
        internal Model(string path, HardwareModelKind kind) { this.path = path; this.kind = kind; Open(false); }

        void Open(bool fallback)
        {
            // A fallback always uses the CPU; otherwise the device selected for this path is used,
            // or the CPU if none is selected.
            var device = fallback ? InferenceDevice.Cpu : InferenceDevices.Selected(path) ?? InferenceDevice.Cpu;
            var model = new HardwareProfileModel("Shot body pose", path, kind, [path]);
            // An unsupported device throws without trying the CPU.
            if (!model.Supports(device)) throw new InvalidDataException("Unsupported body-pose backend.");
            // The filter lets only a non-CPU first attempt retry on the CPU, so recursion goes one
            // level deep at most.
            try { session = ProfiledModelSession.Open(model, device); cpu = device.Backend == "CPU"; Backend = device.Name; }
            catch when (!fallback && device.Backend != "CPU") { Open(true); }
        }

        internal IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(DenseTensor<float> input)
        {
            // A failure on a non-CPU device reopens the session on the CPU and reruns the same
            // input once; CPU failures propagate.
            try { return session!.Run([NamedOnnxValue.CreateFromTensor("input", input)]); }
            catch when (!cpu) { session!.Dispose(); session = null; Open(true); return session!.Run([NamedOnnxValue.CreateFromTensor("input", input)]); }
        }
        public void Dispose() => session?.Dispose();
    }
}

/// <summary>
/// Focus and LightingDifference are nullable, while ClipPercent always carries a value.
/// </summary>
internal sealed record ShotFaceQuality(Rect Bounds, double? Focus, double? LightingDifference, double ClipPercent);
