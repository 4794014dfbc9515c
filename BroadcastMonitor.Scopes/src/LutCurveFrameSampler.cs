/*
 * Samples a frame, or a cropped area of it, on a reduced grid and turns each sampled pixel into
 * the input that the LUT builder's grade curves key on. The constructor chooses which pixels to
 * read (the unprocessed source when the frame's LUT is a camera base), a decoder and the grid
 * size. SourceX, SourceY and Row map a grid position to a source row and column. Read then decodes
 * that pixel, passes it through any camera base and imported LUTs, and applies the global grade
 * stage.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal readonly ref struct LutCurveFrameSampler
{
    private readonly VideoFrame frame;
    private readonly System.ReadOnlySpan<byte> pixels;
    private readonly LuminanceTransform? transform;
    private readonly float normalize;
    private readonly CubeLut? cameraBase;
    private readonly CubeLut? originalLut;
    private readonly LutBuilderGrade? adjustments;
    private readonly int baseOutputScale;
    private readonly LutBuilderGrade.GlobalStage global;
    private readonly int left, top, sampleWidth, sampleHeight;
    internal int Width { get; }
    internal int Height { get; }

    internal LutCurveFrameSampler(VideoFrame frame, LutGlobalGrade grade, int maxDimension, CropRectangle? bounds = null, CubeLut? originalLut = null, LutBuilderGrade? adjustments = null)
    {
        cameraBase = frame.IsCameraBaseLut ? frame.SourceLut : null;
        this.originalLut = originalLut;
        this.adjustments = adjustments;
        this.frame = cameraBase is null ? frame : frame.UnprocessedSource;
        pixels = this.frame.Pixels;
        // LUT input decodes flagged full-range YUV at full range. Formats that ExtendedRgbReader
        // handles are read as normalized floats instead.
        transform = ExtendedRgbReader.Supports(this.frame.PixelFormat) ? null : LuminanceTransform.For(this.frame, cameraBase is not null || originalLut is not null);
        normalize = transform is null ? 1 : 1f / transform.Scale;
        // Taken from the displayed frame, not the source. Camera base LUT output is rounded to
        // this precision, and float output (0) is left unrounded.
        baseOutputScale = frame.PixelFormat switch { VideoPixelFormat.BgraFloat => 0, VideoPixelFormat.Bgra16 => 32768, VideoPixelFormat.Rgb12 => 4095, VideoPixelFormat.Rgb10 => 1023, _ => 255 };
        global = new LutBuilderGrade.GlobalStage(grade);
        left = bounds?.X ?? 0; top = bounds?.Y ?? 0; sampleWidth = bounds?.Width ?? frame.Width; sampleHeight = bounds?.Height ?? frame.Height;
        // Shrinks the grid so the longer side is at most maxDimension and never enlarges it. For
        // example, a 3840x2160 area at 512 gives 512x288.
        var factor = Math.Min(1d, (double)maxDimension / Math.Max(sampleWidth, sampleHeight));
        Width = Math.Max(1, (int)Math.Round(sampleWidth * factor));
        Height = Math.Max(1, (int)Math.Round(sampleHeight * factor));
    }

    /// <summary>
    /// Samples at cell centres. When 3840 columns shrink to 512, x = 0 gives 0.5 * 7.5 = 3.75,
    /// which truncates to left + 3.
    /// </summary>
    internal int SourceX(int x) => left + (int)((x + .5d) * sampleWidth / Width);
    internal int SourceY(int y) => top + (int)((y + .5d) * sampleHeight / Height);
    internal System.ReadOnlySpan<byte> Row(int sourceY) => pixels.Slice(sourceY * frame.RowBytes, frame.RowBytes);

    /// <summary>
    /// Reads one pixel as the grade curves see it: the source RGB, through the camera base LUT at
    /// the displayed frame's precision and the imported LUT, then the global grade. With
    /// adjustments, the channel curves key on the colour after the luma curve.
    /// </summary>
    internal LutBuilderGrade.CurveInput Read(System.ReadOnlySpan<byte> row, int x)
    {
        Vector3 rgb;
        if (transform is null)
        {
            ExtendedRgbReader.ReadNormalized(frame, row, x, frame.PixelFormat, out var red, out var green, out var blue, out _);
            // NaN channels become 0 before they reach the LUTs and grade.
            rgb = new(WithoutNaN((float)red), WithoutNaN((float)green), WithoutNaN((float)blue));
        }
        else
        {
            transform.ReadRgb(frame, row, x, frame.PixelFormat, out var red, out var green, out var blue);
            rgb = new Vector3(red, green, blue) * normalize;
        }
        if (cameraBase is not null)
        {
            rgb = cameraBase.Sample(rgb);
            if (baseOutputScale > 0) rgb = Vector3.Clamp(Vector3.Round(rgb * baseOutputScale) / baseOutputScale, Vector3.Zero, Vector3.One);
        }
        if (originalLut is not null) rgb = originalLut.Sample(rgb);
        var input = global.Evaluate(rgb);
        return adjustments is null ? input : input with { ChannelRgb = adjustments.ChannelInput(input) };
    }

    private static float WithoutNaN(float value) => float.IsNaN(value) ? 0 : value;
}
