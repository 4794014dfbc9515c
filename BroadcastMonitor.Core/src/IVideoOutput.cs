namespace BroadcastMonitor.Core;

/// <summary>Optional source-health contract for a downstream output.</summary>
public interface IVideoOutputDiagnostics
{
    /// <summary>Current send-health counters for diagnostics.</summary>
    VideoOutputSendStatistics SendStatistics { get; }
}

/// <summary>Optional recipient-signal health contract for a downstream output.</summary>
public interface IVideoOutputSignalValidation
{
    /// <summary>
    /// Validates the exact frame **before** it is enqueued.  Implementations **must
    /// not** retain VideoFrame instances or use stored once-per-frame output state.
    /// Callers are serialized, so implementations may update local recipient-stream state.
    /// </summary>
    void ValidateDirectFrame(VideoFrame frame);
}

/// <summary>Optional contract for downstream outputs which retain frame metadata.</summary>
public interface IVideoOutputDependencies
{
    /// <summary>
    /// Replaces the set of source-frame metadata entries the output may retain from sent
    /// frames until replaced or disposed.
    /// </summary>
    void UpdateDependencies(IEnumerable<Guid> sourceIds);
}

/// <summary>Optional contract for additional video subscribers on native-capable outputs.</summary>
public interface IVideoOutputSubscriptions
{
    /// <summary>Number of active additional native video subscribers.</summary>
    int ActiveVideoSubscriptions { get; }
}

/// <summary>
/// Open takes the descriptor from Discover together with a mode and a name; audio selects whether
/// audio is sent.
/// </summary>
public interface IVideoOutputProvider
{
    IReadOnlyList<VideoOutputDescriptor> Discover();
    IVideoOutput Open(VideoOutputDescriptor destination, VideoMode mode, string name, bool audio);
}

public interface IVideoOutput : IDisposable
{
    /// <summary>
    /// Frames are packed BGRA bytes; their size must match the opened VideoMode.
    /// </summary>
    void SendVideo(byte[] bgra);
    /// <summary>
    /// Samples are interleaved stereo floats at 48 kHz.
    /// </summary>
    void SendAudio(float[] stereo48Khz);
}

/// <summary>Optional native-video fast path for outputs which can usually take authored frames directly.</summary>
public interface INativeVideoOutput
{
    /// <summary>True when this frame can be handed to the SDK without conversion; false selects BGRA fallback.</summary>
    bool CanSendNative(VideoFrame frame);

    /// <summary>Sends a native-compatible frame without conversion, freshness policy, or error recovery.</summary>
    void SendNative(VideoFrame frame);
}
