/*
 * Groups the inspection options and frame width and height into one immutable value that compares
 * equal field by field.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

    /// <summary>
    /// Positional properties are init-only, so a changed setting needs a with-expression copy.
    /// </summary>
    internal readonly record struct GpuInspectionSettings(
        bool Hdr,
        VideoTransferFunction Transfer,
        double HlgPeak,
        double Limit,
        ChromaticityGamut TargetGamut,
        bool LegalRgb,
        double RgbTolerance,
        int Width,
        int Height);
