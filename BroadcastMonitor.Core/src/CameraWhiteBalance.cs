/*
 * Measures how far a small, supposedly neutral picture patch sits from neutral chromaticity in
 * BGRA camera frames, after passing its pixels through optional camera-base and display LUTs.
 * PicturePatch builds the reference: a disc of pixel points around a normalized position, plus
 * their average u,v. Arm rechecks that reference against a live frame, and MeasureAsync collects
 * three fresh frames and returns their median residue. Both go through Read, and the first Read
 * that succeeds stores a coarse luma layout and patch brightness that later Reads must still
 * match.
 */
using System.Diagnostics;
using System.Numerics;

namespace BroadcastMonitor.Core;

public sealed record CameraParameterChoice(ulong Value, string Label) { public override string ToString() => Label; }
public sealed record CameraParameter(string Id, string Label, ulong Value, string DisplayValue,
    bool Writable, IReadOnlyList<CameraParameterChoice> Choices,
    bool IsRange = false, long Minimum = 0, long Maximum = 0, long Step = 1, long Number = 0);
public sealed record CameraControlResult(string CameraName, string? Error) { public bool Succeeded => Error is null; }

/// <summary>Locks one controlled picture patch of the active camera and grades only its chromaticity residue.</summary>
public sealed class CameraWhiteBalanceSampler
{
    /// <summary>
    /// The median index FrameCount / 2 is 1, which is the middle of three sorted readings.
    /// </summary>
    private const int FrameCount = 3;
    private SharedFrameSource frames;
    private WhiteBalanceReference reference;
    private readonly CubeLut? lut;
    private readonly CameraBaseLutSettings? cameraBase;
    private Func<bool> isCurrent;
    private long lastSequence;
    private TimeSpan lastTimestamp;
    /// <summary>
    /// A 14×24 grid of mean-removed luma values, set by the first successful Read and compared by
    /// every later Read.
    /// </summary>
    private double[]? signature;
    private double initialLuma;

    public CameraWhiteBalanceSampler(SharedFrameSource frames, WhiteBalanceReference reference, Func<bool> isCurrent)
    {
        this.frames = frames;
        this.reference = reference;
        this.isCurrent = isCurrent;
        lut = this.frames.Lut; cameraBase = this.frames.CameraBaseLut;
        lastSequence = reference.Sequence; lastTimestamp = reference.Timestamp;
    }

    public void Arm()
    {
        using var frame = frames.AcquireUnprocessed();
        // The frame must be no older than the reference and at most two seconds newer, and every
        // reference point must lie inside the reference frame size.
        if (!isCurrent() || frame is null || frame.Timestamp < reference.Timestamp || frame.Timestamp - reference.Timestamp > TimeSpan.FromSeconds(2) ||
            reference.Points.Any(p => p.X < 0 || p.X >= reference.Width || p.Y < 0 || p.Y >= reference.Height))
            throw new InvalidOperationException("The reference is stale or unavailable. Select the reference again.");
        var (u, v) = Read(frame);
        if (Radius(u - reference.U, v - reference.V) > .04) throw new InvalidOperationException("The selected reference changed. Select the reference again.");
    }

    public async Task<WhiteBalanceMeasurement> MeasureAsync(CancellationToken token)
    {
        var started = Stopwatch.GetTimestamp();
        var values = new List<(double U, double V)>();
        using (var confirm = frames.AcquireUnprocessed())
        {
            // The eight-second age limit only applies while no signature exists, which means Arm
            // has not yet completed a Read.
            if (confirm is not null && signature is null && (confirm.Timestamp < reference.Timestamp || confirm.Timestamp - reference.Timestamp > TimeSpan.FromSeconds(8)))
                throw new InvalidOperationException("The reference is stale. Select the reference again.");
            // Marks the current frame as already seen, so the loop below only accepts newer
            // frames.
            if (confirm is not null) { lastSequence = confirm.Sequence; lastTimestamp = confirm.Timestamp; }
        }
        while (values.Count < FrameCount)
        {
            token.ThrowIfCancellationRequested();
            // The LUT is compared by instance, so replacing it with a different object aborts the
            // measurement even if the contents are the same.
            if (!isCurrent() || !ReferenceEquals(frames.Lut, lut) || frames.CameraBaseLut != cameraBase)
                throw new InvalidOperationException("The camera signal or source settings changed during Auto WB.");
            using (var frame = frames.AcquireUnprocessed())
                if (frame is not null && (frame.Sequence != lastSequence || frame.Timestamp != lastTimestamp)) { lastSequence = frame.Sequence; lastTimestamp = frame.Timestamp; values.Add(Read(frame)); }
            // The three-second limit covers the whole loop, including the 90 ms waits.
            if (Stopwatch.GetElapsedTime(started) > TimeSpan.FromSeconds(3)) throw new InvalidOperationException("The camera stopped delivering fresh frames.");
            if (values.Count < FrameCount) await Task.Delay(90, token);
        }
        // U and V take separate medians. For example, U readings .01, .03 and .02 sort to .01,
        // .02, .03, giving .02.
        var (u, v) = (values.Select(x => x.U).Order().ElementAt(FrameCount / 2), values.Select(x => x.V).Order().ElementAt(FrameCount / 2));
        var maxDeviation = values.Max(m => Radius(m.U - u, m.V - v));
        if (maxDeviation > .012) throw new InvalidOperationException("The reference color is changing. Keep the camera, subject and lighting still.");
        // Returns the residue radius of the medians, the largest spread of any single reading, and
        // the median u and v, in that order.
        return new(Radius(u, v), maxDeviation, u, v);
    }

    private (double U, double V) Read(VideoFrame frame)
    {
        if (!frame.HasSignal || frame.PixelFormat != VideoPixelFormat.Bgra8 || frame.Width != reference.Width || frame.Height != reference.Height)
            throw new InvalidOperationException("The camera signal or image size changed during Auto WB.");
        var pixels = frame.Pixels; double[] structure = new double[14 * 24];
        // Samples cell centres. With a width of 1920, x=0 gives px 40 and x=23 gives 1880. With a
        // height of 1080, y=0 gives row 38.
        for (var y = 0; y < 14; y++) for (var x = 0; x < 24; x++)
        { var px = (2 * x + 1) * frame.Width / 48; var i = (2 * y + 1) * frame.Height / 28 * frame.RowBytes + px * 4; structure[y * 24 + x] = Luma(pixels[i + 2], pixels[i + 1], pixels[i]) / 255.0; }
        // Removing the mean means a uniform brightness shift alone does not count as a layout
        // change.
        var mean = structure.Average(); for (var i = 0; i < structure.Length; i++) structure[i] -= mean;
        if (signature is not null)
        { var difference = structure.Select((value, i) => Math.Abs(value - signature[i])).ToArray(); if (difference.Average() > .032 || difference.Count(x => x > .09) > structure.Length / 12) throw new InvalidOperationException("The shot moved or the lighting changed. Keep the camera and subject still."); }
        double pu = 0, pv = 0, currentLuma = 0; var measured = 0; var clipped = 0;
        foreach (var point in reference.Points)
        {
            if (!TryReadReferencePixel(pixels, frame.RowBytes, point, lut, cameraBase?.Lut, out var rgb, out var luma, out var isClipped)) { if (isClipped) clipped++; }
            else { pu += (rgb.Z - luma) / 1.8556; pv += (rgb.X - luma) / 1.5748; currentLuma += luma; measured++; }
        }
        // For example, 437 points require max(12, ceil(305.9)) = 306 usable pixels.
        var required = Math.Max(12, (int)Math.Ceiling(reference.Points.Count * .7));
        // A clipping exception is raised only when the clipped pixels would have made up the
        // shortfall.
        if (measured < required) throw measured + clipped >= required ? new WhiteBalanceClippingException() : new InvalidOperationException("Too few usable reference pixels remain. Select a neutral patch with visible detail.");
        currentLuma /= measured;
        // The first successful Read stores the baseline layout and luma, and it rejects patches
        // whose residue radius exceeds .16.
        if (signature is null) { signature = structure; initialLuma = currentLuma; if (Radius(pu / measured, pv / measured) > .16) throw new InvalidOperationException("The selected reference is too saturated or has changed."); }
        else if (Math.Abs(currentLuma - initialLuma) > .10) throw new InvalidOperationException("The selected reference changed brightness. Keep the camera, subject and lighting still.");
        return (pu / measured, pv / measured);
    }

    internal static WhiteBalanceReference PicturePatch(VideoFrame frame, CubeLut? lut, double x, double y, CubeLut? cameraBase = null)
    {
        // Converts the normalized position to a pixel and keeps it inside the frame.
        var cx = Math.Clamp((int)(x * frame.Width), 0, frame.Width - 1); var cy = Math.Clamp((int)(y * frame.Height), 0, frame.Height - 1);
        // The disc radius scales with frame height. For example, a height of 1080 gives 16,
        // clamped to the range 3 to 24.
        var r = Math.Clamp(frame.Height / 65, 3, 24); var pixels = new List<WhiteBalancePoint>(); double u = 0, v = 0; var measured = 0;
        var source = frame.Pixels;
        for (var ey = Math.Max(0, cy - r); ey <= Math.Min(frame.Height - 1, cy + r); ey++) for (var ex = Math.Max(0, cx - r); ex <= Math.Min(frame.Width - 1, cx + r); ex++)
        { var dx = ex - cx; var dy = ey - cy; if (dx * dx + dy * dy > r * r) continue; var point = new WhiteBalancePoint(ex, ey); pixels.Add(point); if (TryReadReferencePixel(source, frame.RowBytes, point, lut, cameraBase, out var rgb, out var luma, out _)) { u += (rgb.Z - luma) / 1.8556; v += (rgb.X - luma) / 1.5748; measured++; } }
        // Math.Max(1, measured) avoids dividing by zero, and gives a zero residue when no pixel
        // was usable.
        return new(frame.Width, frame.Height, pixels, frame.Sequence, frame.Timestamp, u / Math.Max(1, measured), v / Math.Max(1, measured));
    }

    private static bool TryReadReferencePixel(ReadOnlySpan<byte> pixels, int stride, WhiteBalancePoint point, CubeLut? lut, CubeLut? cameraBase, out Vector3 rgb, out double y, out bool clipped)
    {
        // The bytes are in BGRA order, so red is at +2, green at +1 and blue at +0.
        var i = point.Y * stride + point.X * 4;
        rgb = new(pixels[i + 2] / 255.0f, pixels[i + 1] / 255.0f, pixels[i] / 255.0f);
        // The raw camera values are checked at .915 before any LUT is applied.
        y = 0; clipped = NearClip(rgb, 0.915f); if (clipped) return false;
        if (cameraBase is not null) rgb = Vector3.Clamp(cameraBase.Sample(rgb), Vector3.Zero, Vector3.One);
        if (lut is not null) rgb = Vector3.Clamp(lut.Sample(rgb), Vector3.Zero, Vector3.One);
        // Once the 3D LUT compresses highlights to its final encoded ceiling the residue is no longer observable.
        clipped = NearClip(rgb, 0.980f); if (clipped || Math.Min(rgb.X, Math.Min(rgb.Y, rgb.Z)) <= 0.015f) return false;
        // Only pixels with luma between .10 and .94 count.
        y = Luma(rgb.X, rgb.Y, rgb.Z); return y >= 0.10 && y <= 0.94;
    }
    /// <summary>
    /// Reports clipping when the brightest channel reaches white or the darkest is at most one code
    /// value.
    /// </summary>
    private static bool NearClip(Vector3 rgb, float white) => Math.Max(rgb.X, Math.Max(rgb.Y, rgb.Z)) >= white || Math.Min(rgb.X, Math.Min(rgb.Y, rgb.Z)) <= 1f / 255;
    private static double Luma(double r, double g, double b) => .2126 * r + .7152 * g + .0722 * b;
    private static double Radius(double u, double v) => Math.Sqrt(u * u + v * v);
}
public readonly record struct WhiteBalancePoint(int X, int Y);
