/*
 * Immutable record of HDR static metadata: the red, green, blue and white-point chromaticity
 * coordinates, the minimum and maximum mastering luminance, and the MaxCll and MaxFall light
 * levels.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Core;

public sealed record VideoHdrStaticMetadata
{
    /// <summary>
    /// Every value is nullable, so a field that is absent stays null rather than becoming zero.
    /// </summary>
    public double? RedX { get; init; }
    public double? RedY { get; init; }
    public double? GreenX { get; init; }
    public double? GreenY { get; init; }
    public double? BlueX { get; init; }
    public double? BlueY { get; init; }
    public double? WhiteX { get; init; }
    public double? WhiteY { get; init; }
    public double? MinMasteringLuminance { get; init; }
    public double? MaxMasteringLuminance { get; init; }
    public double? MaxCll { get; init; }
    public double? MaxFall { get; init; }
}
