/*
 * Finds faces in video frames with YuNet on a copy scaled to fit 640×384, and keeps a 32×18 BGR
 * thumbnail in Scene for cut detection through IsSceneChange. Detect first tries an NPU or
 * profiled device when enabled and falls back to OpenCV's FaceDetectorYN on CPU or CUDA. Enrich
 * then adds SFace embeddings and the landmark mesh on the full-resolution picture, using the
 * full-frame coordinates Detect returns. The Mats are reused across calls and the models are
 * created lazily. A failure flag turns off its path for the rest of the engine's life.
 */
using System.IO;
using System.Numerics;

using BroadcastMonitor.Core;

using OpenCvSharp;

namespace BroadcastMonitor.Scopes;

internal sealed class FacesDetectionEngine : IDisposable
{
    private static readonly string DetectorPath = Path.Combine(AppContext.BaseDirectory,
        "Models", "face_detection_yunet_2023mar.onnx");
    private FaceDetectorYN? detector;
    /// <summary>
    /// Reusable buffers: small is the scaled picture from Detect, bgr the full-size picture from
    /// Enrich, results the raw detector rows.
    /// </summary>
    private readonly Mat small, bgr, results;
    private readonly bool? useGpu;
    private readonly bool useNpu, useProfile;
    private NpuYuNet? npuDetector;
    /// <summary>
    /// profileChecked makes the profiled-device lookup happen only on the first Detect.
    /// </summary>
    private bool npuDetectionFailed, profileChecked;
    private InferenceDevice profiledDevice;
    private FacesAppearance? appearance;
    private FacesLandmarker? landmarker;
    private bool landmarkerFailed, appearanceFailed;
    /// <summary>
    /// Input size the current OpenCV detector was built for; a different frame size forces a
    /// rebuild.
    /// </summary>
    private Size inputSize;

    public FacesDetectionEngine(bool? useGpu = null, bool useNpu = false, bool useProfile = false)
    {
        this.useGpu = useGpu;
        this.useNpu = useNpu;
        this.useProfile = useProfile;
        DetectionStatus = "YuNet · CPU";
        small = new Mat(); bgr = new Mat(); results = new Mat();
    }

    public string DetectionStatus { get; private set; }

    /// <summary>
    /// The backend name appears only once the model has been created by the first Enrich that
    /// reaches it.
    /// </summary>
    public string LandmarkStatus => landmarkerFailed ? "mesh unavailable"
        : "478-point mesh" + (landmarker == null ? "" : " · " + landmarker.BackendStatus);
    public string AppearanceStatus => appearanceFailed ? "SFace unavailable • motion tracking"
        : "SFace matching" + (appearance == null ? "" : " · " + appearance.BackendStatus);
    /// <summary>
    /// Replaced on every Detect: 32×18 pixels × 3 channels = 1728 bytes.
    /// </summary>
    public byte[]? Scene { get; private set; }

    /// <summary>
    /// A null previous gives false, so the first thumbnail is only a baseline; a length mismatch or
    /// empty current with a previous present counts as a cut.
    /// </summary>
    internal static bool IsSceneChange(byte[]? previous, byte[] current)
    {
        if (previous == null || previous.Length != current.Length || current.Length == 0)
            return previous != null; // only the first decoded thumbnail is baseline
        return IsSceneChange(previous.AsSpan(), current.AsSpan());
    }

    /// <summary>
    /// Sums absolute byte differences and per-byte maxima. Example over 1728 bytes: a mean delta of
    /// 15 exceeds 0.04·255 = 10.2 but not 30.6, difference = 25920, and with reference 60000 the
    /// ratio is 25920 / max(55296, 60000) ≈ 0.43 &gt; 0.35, so it is a cut.
    /// </summary>
    internal static bool IsSceneChange(ReadOnlySpan<byte> previous, ReadOnlySpan<byte> current)
    {
        long difference = 0, reference = 0;
        int offset = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // Max minus min gives |before − after| without leaving unsigned bytes; widening to
            // 16-bit lanes before summing keeps the lane sums from wrapping.
            for (; offset <= current.Length - Vector<byte>.Count; offset += Vector<byte>.Count)
            {
                var before = new Vector<byte>(previous[offset..]);
                var after = new Vector<byte>(current[offset..]);
                var peak = Vector.Max(before, after);
                Vector.Widen(peak - Vector.Min(before, after), out var low, out var high);
                Vector.Widen(peak, out var lowReference, out var highReference);
                difference += Vector.Sum(low) + Vector.Sum(high);
                reference += Vector.Sum(lowReference) + Vector.Sum(highReference);
            }
        }
        // Scalar tail for the bytes the vector loop did not cover, or all bytes when vectors are
        // not accelerated.
        for (; offset < current.Length; offset++)
        {
            difference += Math.Abs(int.CreateChecked(current[offset]) - previous[offset]);
            reference += Math.Max(current[offset], previous[offset]);
        }
        double meanDelta = (double)difference / current.Length;
        return meanDelta > 0.12 * 255
            || (meanDelta > 0.04 * 255
                && (double)difference / Math.Max(32.0 * current.Length, reference) > 0.35);
    }

    /// <summary>
    /// Runs YuNet on the frame scaled to fit its 640x384 grid, on the profiled device or the NPU
    /// when chosen and otherwise through OpenCV, and keeps a small thumbnail as the scene for cut
    /// detection. Faces come back in full-frame pixels.
    /// </summary>
    public FaceDetection[] Detect(VideoFrame source)
    {
        using VideoFrame frame = VideoFrameConverter.Convert(source, VideoPixelFormat.Bgra8);
        // Fit inside 640×384 keeping aspect: 1920×1080 gives min(0.333, 0.356) → 640×360, and
        // 320×180 is scaled up by 2 to the same size.
        double scale = Math.Min(640.0 / frame.Width, 384.0 / frame.Height);
        // Max(1, …) keeps both dimensions non-zero for extreme aspect ratios.
        var size = new Size(Math.Max(1, (int)Math.Round(frame.Width * scale)), Math.Max(1, (int)Math.Round(frame.Height * scale)));
        ReadBgr(frame, size, small);
        using (var thumbnail = new Mat())
        {
            Cv2.Resize(small, thumbnail, new Size(32, 18), 0, 0, InterpolationFlags.Area);
            thumbnail.GetArray(out Vec3b[] pixels);
            Scene = System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.AsSpan()).ToArray();
        }
        // Factors back to frame pixels, e.g. 1920 / 640 = 3.
        double scaleX = frame.Width / (double)size.Width, scaleY = frame.Height / (double)size.Height;
        if (useProfile && !profileChecked)
        {
            profileChecked = true;
            profiledDevice = InferenceDevices.Selected(DetectorPath);
        }
        // The accelerated path is tried when the NPU is requested or profiling chose a device, and
        // only for sizes NpuYuNet accepts.
        if ((useNpu || profiledDevice != null) && !npuDetectionFailed && NpuYuNet.Supports(size))
        {
            try
            {
                npuDetector ??= new NpuYuNet(DetectorPath, profiledDevice);
                var found = npuDetector.Detect(small, scaleX, scaleY);
                DetectionStatus = "YuNet · " + (profiledDevice?.Name ?? "Intel NPU");
                return Order(found);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A failing accelerator is not tried again; OpenCV on the CPU takes over.
                npuDetectionFailed = true;
                // After the flag is set, the same call continues to the OpenCV detector below, so
                // this frame still gets detections.
                npuDetector?.Dispose();
                npuDetector = null;
            }
        }
        // FaceDetectorYN is bound to one input size, with score threshold 0.85, NMS threshold 0.3
        // and at most 500 candidates.
        if (detector == null || inputSize != size)
        {
            detector?.Dispose();
            // A null useGpu means CPU here.
            bool gpu = useGpu == true;
            detector = FaceDetectorYN.Create(DetectorPath, "", size, 0.85f, 0.3f, 500,
                gpu ? OpenCvSharp.Dnn.Backend.CUDA : OpenCvSharp.Dnn.Backend.OPENCV,
                gpu ? OpenCvSharp.Dnn.Target.CUDA : OpenCvSharp.Dnn.Target.CPU);
            inputSize = size;
            DetectionStatus = gpu ? "YuNet · CUDA" : "YuNet · CPU";
        }
        detector.Detect(small, results);
        var faces = new List<FaceDetection>();
        // Each row is x, y, width, height, five landmark pairs (eyes, nose tip, mouth corners)
        // and the score, in detector pixels.
        for (int row = 0; row < results.Rows; row++)
        {
            float Value(int column) => results.At<float>(row, column);
            // Landmark index i reads columns 4+2i and 5+2i; index 2, the nose tip, is passed last
            // after the score in column 14.
            System.Windows.Point Landmark(int index) => new(Value(4 + index * 2) * scaleX, Value(5 + index * 2) * scaleY);
            faces.Add(new FaceDetection(new System.Windows.Rect(Value(0) * scaleX, Value(1) * scaleY, Value(2) * scaleX, Value(3) * scaleY),
                Landmark(0), Landmark(1), Landmark(3), Landmark(4), Value(14), Landmark(2)));
        }
        return Order(faces);
    }

    /// <summary>
    /// Adds the SFace appearance embedding and the 478-point landmark mesh to each detection, on
    /// the full-resolution picture. A model that cannot load leaves its part out from then on.
    /// </summary>
    public FaceDetection[] Enrich(VideoFrame source, FaceDetection[] detections)
    {
        // No detections: returns the same array without converting the frame or loading any model.
        if (detections.Length == 0) return detections;
        using VideoFrame frame = VideoFrameConverter.Convert(source, VideoPixelFormat.Bgra8);
        ReadBgr(frame, new Size(frame.Width, frame.Height), bgr);
        var enriched = new FaceDetection[detections.Length];
        for (int index = 0; index < detections.Length; index++)
        {
            var face = detections[index];
            float[]? embedding = null;
            FaceLandmarkGeometry? geometry = null;
            if (!appearanceFailed)
            {
                // Scale 1, 1 because detections are already in full-frame pixels, matching bgr.
                try { embedding = (appearance ??= new FacesAppearance(useGpu, useNpu, useProfile)).Extract(bgr, face, 1, 1); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { appearanceFailed = true; appearance?.Dispose(); appearance = null; }
            }
            if (!landmarkerFailed)
            {
                try { geometry = (landmarker ??= new FacesLandmarker(useGpu, useNpu, useProfile)).Extract(bgr, face); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { landmarkerFailed = true; landmarker?.Dispose(); landmarker = null; }
            }
            // Copies the detection; embedding or geometry stay null when a model is disabled or
            // rejects the face.
            enriched[index] = face with { Embedding = embedding, Geometry = geometry };
        }
        return enriched;
    }

    /// <summary>
    /// Wraps the pinned BGRA pixels in a Mat using RowBytes as the row step, so padded rows are
    /// read correctly; the wrapper is disposed before the pin ends.
    /// </summary>
    private static unsafe void ReadBgr(VideoFrame bgra, Size size, Mat destination)
    {
        fixed (byte* pixels = &bgra.Pixels.GetPinnableReference())
        using (var source = Mat.FromPixelData(bgra.Height, bgra.Width, MatType.CV_8UC4, (IntPtr)pixels, bgra.RowBytes))
        using (var resized = new Mat())
        {
            // Same size skips the resize and only drops the alpha channel.
            if (size.Width == bgra.Width && size.Height == bgra.Height) Cv2.CvtColor(source, destination, ColorConversionCodes.BGRA2BGR);
            else
            {
                Cv2.Resize(source, resized, size, 0, 0, InterpolationFlags.Area);
                Cv2.CvtColor(resized, destination, ColorConversionCodes.BGRA2BGR);
            }
        }
    }

    /// <summary>
    /// Drops faces under 24 pixels on either side, puts the largest areas first and keeps at most
    /// 32.
    /// </summary>
    private static FaceDetection[] Order(IEnumerable<FaceDetection> faces)
        => faces.Where(face => face.Bounds.Width >= 24 && face.Bounds.Height >= 24)
            .OrderByDescending(face => face.Bounds.Width * face.Bounds.Height)
            .Take(32).ToArray();

    public void Dispose()
    {
        npuDetector?.Dispose();
        detector?.Dispose();
        appearance?.Dispose();
        landmarker?.Dispose();
        small.Dispose(); bgr.Dispose(); results.Dispose();
    }
}
