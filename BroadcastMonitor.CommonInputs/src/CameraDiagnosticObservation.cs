using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BroadcastMonitor.CommonInputs;

/// <summary>Observes one OpenCV probe: succeeds after three consistent valid frames, or fails on the first
/// rejected or changing frame.</summary>
internal sealed class CameraDiagnosticObservation
{
    private CameraCaptureRequest requested;
    /// <summary>
    /// Continuations run asynchronously, so awaiting code never runs inline on the capture callback
    /// thread that completes the task.
    /// </summary>
    private readonly TaskCompletionSource<string> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int frames;
    private long firstFrame;
    private int firstWidth, firstHeight, firstFormat;
    private int stage;
    private CameraCaptureRequest? delivered;
    public CameraDiagnosticObservation(CameraCaptureRequest request) => requested = request;
    /// How far the open attempt progressed: opened, configured, or neither.
    internal CameraFailureStage Stage => (CameraFailureStage)Volatile.Read(in stage);
    /// Adapter readback, not a promise that the camera honoured the request. Empty until a format is configured.
    internal string Negotiated
    {
        // The field is read once into a local, so the null check and formatting both use the same
        // snapshot. A non-positive width means no concrete format was configured.
        get { var delivered = Volatile.Read(in this.delivered); return delivered is null || delivered.Width <= 0 ? "" : $" Negotiated: {delivered.DisplayName}."; }
    }
    internal void Opened() => Volatile.Write(ref stage, (int)CameraFailureStage.Format);
    internal void Configured(CameraCaptureRequest format)
    {
        // The format is published before the stage, so a reader that sees Configured can also see
        // the delivered format.
        Volatile.Write(ref delivered, format);
        Volatile.Write(ref stage, (int)CameraFailureStage.Frames);
    }
    internal Task<string> Completion => completion.Task;
    internal void Observe(int width, int height, int fourCC, double negotiatedFps = 0)
    {
        // Once the task has succeeded or failed, later frames are ignored.
        if (completion.Task.IsCompleted) return;
        try
            // Apply the same rejection used by real UVC capture.
            { requested.ValidateResult(width, height, fourCC); }
        catch (Exception ex) { Fail(ex); return; }
        var now = Stopwatch.GetTimestamp();
        // The first frame sets the reference size and format, and its timestamp starts the fps
        // measurement.
        if (frames == 0) { firstFrame = now; firstWidth = width; firstHeight = height; firstFormat = fourCC; }
        else if (width != firstWidth || height != firstHeight || fourCC != firstFormat)
        {
            Fail(new InvalidOperationException("The camera changed dimensions or pixel format during the test."));
            return;
        }
        frames++;
        if (frames < 3) return;
        var elapsed = Stopwatch.GetElapsedTime(firstFrame, now).TotalSeconds;
        // Three frames span two intervals. For example, 2 intervals over 0.08 s gives 25.0
        // observed fps.
        var observed = elapsed > 0 ? FormattableString.Invariant($" · {(frames - 1) / elapsed:0.0} observed fps") : "";
        var negotiated = negotiatedFps > 0 ? FormattableString.Invariant($" · {negotiatedFps:0.###} negotiated fps") : "";
        completion.TrySetResult($"Received {frames} frames · {width} × {height} · {CameraCaptureRequest.DescribePixelFormat(fourCC)}{negotiated}{observed}. Verify the picture visually.");
    }
    /// <summary>
    /// Fail only ever records the first outcome, so a success or failure that has already been set
    /// is never overwritten.
    /// </summary>
    internal void Fail(Exception error) => completion.TrySetException(error);
}
