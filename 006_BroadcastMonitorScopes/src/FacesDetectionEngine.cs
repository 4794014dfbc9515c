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
    private readonly Mat small, bgr, results;
    private readonly bool? useGpu;
    private readonly bool useNpu, useProfile;
    private NpuYuNet? npuDetector;
    private bool npuDetectionFailed, profileChecked;
    private InferenceDevice profiledDevice;
    private FacesAppearance? appearance;
    private FacesLandmarker? landmarker;
    private bool landmarkerFailed, appearanceFailed;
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

    public string LandmarkStatus => landmarkerFailed ? "mesh unavailable"
        : "478-point mesh" + (landmarker == null ? "" : " · " + landmarker.BackendStatus);
    public string AppearanceStatus => appearanceFailed ? "SFace unavailable • motion tracking"
        : "SFace matching" + (appearance == null ? "" : " · " + appearance.BackendStatus);
    public byte[]? Scene { get; private set; }

    /// <summary>
    /// A missing baseline never counts as a cut; a size mismatch or an empty current thumbnail with
    /// a baseline always does.
    /// </summary>
    internal static bool IsSceneChange(byte[]? previous, byte[] current)
    {
        if (previous == null || previous.Length != current.Length || current.Length == 0)
            return previous != null; // only the first decoded thumbnail is baseline
        return IsSceneChange(previous.AsSpan(), current.AsSpan());
    }

    internal static bool IsSceneChange(ReadOnlySpan<byte> previous, ReadOnlySpan<byte> current)
    {
        long difference = 0, reference = 0;
        int offset = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // The vector loop handles whole blocks only; the scalar loop below finishes the
            // remainder, or everything when acceleration is off.
            for (; offset <= current.Length - Vector<byte>.Count; offset += Vector<byte>.Count)
            {
                var before = new Vector<byte>(previous[offset..]);
                var after = new Vector<byte>(current[offset..]);
                var peak = Vector.Max(before, after);
                // Max minus min gives the absolute difference without byte underflow; widening
                // stops Vector.Sum overflowing in bytes.
                Vector.Widen(peak - Vector.Min(before, after), out var low, out var high);
                Vector.Widen(peak, out var lowReference, out var highReference);
                difference += Vector.Sum(low) + Vector.Sum(high);
                reference += Vector.Sum(lowReference) + Vector.Sum(highReference);
            }
        }
        for (; offset < current.Length; offset++)
        {
            difference += Math.Abs(int.CreateChecked(current[offset]) - previous[offset]);
            reference += Math.Max(current[offset], previous[offset]);
        }
        // A cut is a mean change above about 30.6 of 255, or above about 10.2 when that change is
        // over 35% of the summed per-pixel maxima; the 32-per-pixel floor keeps dark frames from
        // inflating the ratio.
        double meanDelta = (double)difference / current.Length;
        return meanDelta > 0.12 * 255
            || (meanDelta > 0.04 * 255
                && (double)difference / Math.Max(32.0 * current.Length, reference) > 0.35);
    }

    /// <summary>
    /// Drops faces under 24 pixels and keeps at most the 32 largest by area, largest first.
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
