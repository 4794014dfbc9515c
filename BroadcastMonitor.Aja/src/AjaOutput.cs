/*
 * Sends video frames with matching audio to one opened AJA session: SendAudio keeps the latest
 * stereo block, and each SendVideo writes a frame with one frame's worth of that audio. A lock
 * serializes all calls, and a zero session marks the output as disposed.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Aja;

internal sealed class AjaOutput : IVideoOutput
{
    private IAjaApi api;
    private VideoMode mode;
    private readonly bool audioEnabled;
    private readonly Lock sync = new();
    private nint session;
    private int[] pendingAudio;
    private long remainder;

    public AjaOutput(IAjaApi api, nint handle, VideoMode mode, bool audioEnabled)
    {
        this.api = api;
        this.mode = mode;
        this.audioEnabled = audioEnabled;
        session = handle;
        pendingAudio = [];
    }
    public void SendAudio(float[] stereo48Khz)
    {
        using var _ = sync.EnterScope();
        ObjectDisposedException.ThrowIf(session == 0, this);
        if (stereo48Khz.Length % 2 != 0 || stereo48Khz.Length > 96_000)
            throw new ArgumentException("Expected at most one second of stereo audio.");
        if (audioEnabled)
            pendingAudio = ConvertAudio(stereo48Khz);
    }
    internal static int[] ConvertAudio(float[] samples)
    {
        var converted = new int[samples.Length];
        for (var i = 0; i < samples.Length; i++)
            converted[i] = float.IsFinite(samples[i]) ? (int)Math.Clamp(Math.Round(samples[i] * 2147483648.0), int.MinValue, int.MaxValue) : 0;
        return converted;
    }
    public void SendVideo(byte[] bgra)
    {
        using var _ = sync.EnterScope();
        ObjectDisposedException.ThrowIf(session == 0, this);
        if (bgra.Length != checked(mode.Width * mode.Height * 4)) throw new ArgumentException("Incorrect AJA output raster size.");
        // Remainder carries fractional sample time between frames: at 1001/30000 the first frame
        // gets 1601 samples leaving 18000, and the next gets 1602.
        remainder += checked(48_000L * mode.FrameDuration);
        var count = checked((int)(remainder / mode.TimeScale));
        remainder %= mode.TimeScale;
        var audio = audioEnabled ? new int[count * 2] : [];
        // Stored audio is cut to the frame's sample count or padded with zeros.
        Array.Copy(pendingAudio, audio, Math.Min(pendingAudio.Length, audio.Length));
        pendingAudio = [];
        api.Write(session, bgra, audio);
    }
    public void Dispose()
    {
        using var _ = sync.EnterScope();
        if (session == 0) return;
        var handle = session;
        // The session is cleared before Close, so later calls throw and a repeated Dispose returns
        // early.
        session = 0;
        pendingAudio = [];
        api.Close(handle);
    }
}
