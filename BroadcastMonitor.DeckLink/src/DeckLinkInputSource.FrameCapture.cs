using System.Diagnostics;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using DeckLinkAPI;

namespace BroadcastMonitor.DeckLink;

internal sealed partial class DeckLinkInputSource
{
    /// <summary>
    /// Runs on the SDK's capture thread. Audio is published first, then the picture is copied into
    /// a rented frame that the listener owns. Without an input source only one no-signal frame is
    /// published after two seconds, and recovery restarts are requested.
    /// </summary>
    public void VideoInputFrameArrived(IDeckLinkVideoInputFrame? videoFrame, IDeckLinkAudioInputPacket? audioPacket)
    {
        Volatile.Write(ref lastCallback, Stopwatch.GetTimestamp());
        try
        {
            if (!Volatile.Read(in running)) return;
            CaptureAudio(audioPacket);
            if (videoFrame is null) { ReportFrameDrop("The device delivered audio without video; frames were dropped."); return; }
            var hasSignal = (videoFrame.GetFlags() & _BMDFrameFlags.bmdFrameHasNoInputSource) == 0;
            if (!hasSignal)
            {
                SetStatus(VideoInputState.NoSignal, $"No input signal on {Descriptor.DisplayName}");
                RecoverFromSustainedNoSignal();
                if (!ShouldPublishNoSignalFrame()) return;
            }
            else
            {
                // A signal frame ends the no-signal spell, so a later loss waits two seconds again
                // and may publish its own no-signal frame.
                Volatile.Write(ref noSignalSince, 0);
                Volatile.Write(ref noSignalFramePublished, 0);
                if (Status.State == VideoInputState.NoSignal) SetStatus(VideoInputState.Running, $"Signal restored on {Descriptor.DisplayName}");
            }
            if (CopyFrame(videoFrame, hasSignal) is not { } frame) return;
            var listeners = FrameArrived;
            if (listeners is null) frame.Dispose();
            else listeners(frame);
        }
        catch (Exception ex)
        {
            SetStatus(VideoInputState.Faulted, $"Frame capture failed: {ex.Message} (HRESULT 0x{ex.HResult:X8})");
        }
        finally
        {
            ReleaseCallbackObject(videoFrame);
            ReleaseCallbackObject(audioPacket);
        }
    }

    /// <summary>
    /// Copies the SDK-owned pixels, which are valid only during the callback. Colour space,
    /// transfer and range come from the automatic interpretation of the frame's metadata and ST 352
    /// packets.
    /// </summary>
    private unsafe VideoFrame? CopyFrame(IDeckLinkVideoInputFrame source, bool hasSignal)
    {
        var framesPerSecond = Volatile.Read(in activeFramesPerSecond);
        var captured = source.GetPixelFormat();
        var metadata = ReadSignalMetadata(source) with
        {
            FramesPerSecond = framesPerSecond,
            VancCapture = vancRequires10Bit == true && captured != _BMDPixelFormat.bmdFormat10BitYUV
                ? "Unavailable: this device reads VANC only from 10-bit YUV capture" : "Read from each frame",
            HancCapture = hancSupported != true ? "Not supported by this device" : hancCapture?.Status ?? "Read from each frame"
        };
        int rowBytes = source.GetRowBytes(), height = metadata.Height;
        var length = (long)rowBytes * height;
        if (metadata.PixelFormat is not { } format || metadata.Width <= 0 || height <= 0 || rowBytes <= 0 || length > int.MaxValue)
        {
            ReportFrameDrop($"Frames were dropped: {metadata.CapturePixelFormat} at {metadata.Width}×{height} cannot be captured.");
            return null;
        }
        var ancillary = ReadAncillaryData(source, metadata);
        var interpretation = ancillary.SignalMetadata!.AutomaticInterpretation!;
        TimeSpan? synchronization = null;
        // Stream time is requested in TimeSpan ticks, on the same clock as the audio packet time.
        try { source.GetStreamTime(out var time, out _, TimeSpan.TicksPerSecond); synchronization = TimeSpan.FromTicks(time); }
        catch (COMException) { }
        var frame = VideoFrame.Rent((int)length, metadata.Width, height, rowBytes, format, Interlocked.Increment(ref sequence), clock.Elapsed,
            hasSignal, interpretation.ColorSpace, interpretation.Transfer, 1, ancillary, framesPerSecond, synchronization, codeRange: interpretation.Range);
        try
        {
            var buffer = (IDeckLinkVideoBuffer)source;
            buffer.StartAccess(_BMDBufferAccessFlags.bmdBufferAccessRead);
            try
            {
                buffer.GetBytes(out var bytes);
                if (bytes == nint.Zero) throw new InvalidOperationException("The frame has no pixel buffer.");
                new ReadOnlySpan<byte>((void*)bytes, (int)length).CopyTo(frame.WritablePixels);
            }
            finally { buffer.EndAccess(_BMDBufferAccessFlags.bmdBufferAccessRead); }
            return frame;
        }
        catch
        {
            frame.Dispose();
            throw;
        }
    }
}
