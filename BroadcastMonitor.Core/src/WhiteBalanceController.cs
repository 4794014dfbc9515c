namespace BroadcastMonitor.Core;

/// <summary>
/// Immutable snapshot of a reference region: frame size, sampled points, and U and V values, tagged
/// with a sequence number and timestamp.
/// </summary>
public sealed record WhiteBalanceReference(
    int Width,
    int Height,
    IReadOnlyList<WhiteBalancePoint> Points,
    long Sequence,
    TimeSpan Timestamp,
    double U,
    double V);

/// <summary>
/// U and V default to zero, so callers may supply only chroma and noise.
/// </summary>
public readonly record struct WhiteBalanceMeasurement(
    double Chroma,
    double Noise,
    double U = 0,
    double V = 0);

/// <summary>
/// Temperature and tint are carried both as display strings and as raw unsigned values, beside the
/// chroma before and after.
/// </summary>
public sealed record WhiteBalanceResult(
    string Temperature,
    string Tint,
    double InitialChroma,
    double FinalChroma,
    bool OnTarget,
    ulong TemperatureValue,
    ulong TintValue,
    double FinalU,
    double FinalV,
    bool ClippingLimited,
    bool ReadbackLimited);

/// <summary>
/// The message is fixed, so it takes no arguments; code outside this assembly can only catch it as
/// InvalidOperationException.
/// </summary>
internal sealed class WhiteBalanceClippingException()
    : InvalidOperationException("Too few reference pixels are away from clipping. " +
        "Select a darker, evenly lit neutral patch.");
