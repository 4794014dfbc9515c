namespace BroadcastMonitor.Scopes;

/// <summary>A container format FFmpeg can mux, offered in the recorder panel.</summary>
/// <param name="Id">FFmpeg muxer name.</param>
/// <param name="Name">Display label.</param>
public sealed record RecorderContainer(string Id, string Name)
{
    /// <summary>
    /// Shows the muxer name after the label, so a format with a shared label still reads
    /// differently.
    /// </summary>
    public override string ToString() => $"{Name} [{Id}]";
}
