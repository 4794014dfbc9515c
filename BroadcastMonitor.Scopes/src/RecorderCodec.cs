namespace BroadcastMonitor.Scopes;

/// <summary>An encoder FFmpeg reports.</summary>
/// <param name="Id">FFmpeg encoder identifier.</param>
/// <param name="Name">Human readable name.</param>
/// <param name="Hardware">True for GPU/accelerated encoders (NVENC, QSV, AMF).</param>
public sealed record RecorderCodec(string Id, string Name, bool Hardware)
{
    /// <summary>Runtime probe result for this platform/hardware.</summary>
    public bool Available { get; init; } = true;

    /// <summary>Why an unavailable codec failed, when known.</summary>
    public string AvailabilityDetail { get; init; } = "";

    /// <summary>
    /// The "None" entry shows only its name, with no hardware or software tag; an unavailable codec
    /// always gets the unavailable suffix.
    /// </summary>
    public override string ToString() => (Id == "None" ? Name : Name + (Hardware ? " · hardware" : " · software")) + (Available ? "" : " · unavailable");
}
