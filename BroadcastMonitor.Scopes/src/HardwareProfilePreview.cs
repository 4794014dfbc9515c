namespace BroadcastMonitor.Scopes;

/// <summary>A BGRA preview of one inference engine's output.</summary>
/// <remarks>The bytes are held by reference.</remarks>
internal sealed record HardwareProfilePreview(int Width, int Height, byte[] Bgra, string Caption)
{
    /// <summary>
    /// These bounds are tested before the checked product in Valid, so it peaks at 640 × 480 × 4 =
    /// 1,228,800 and cannot overflow.
    /// </summary>
    private const int MaximumWidth = 640;
    private const int MaximumHeight = 480;
    private const int MaximumCaption = 2048;

    /// <summary>Indicates whether both dimensions are positive and bounded, the length matches exactly, and the caption
    /// is bounded.</summary>
    internal bool Valid =>
        Width is > 0 and <= MaximumWidth &&
        Height is > 0 and <= MaximumHeight &&
        Bgra?.Length == checked(Width * Height * 4) &&
        Caption?.Length <= MaximumCaption;
}
