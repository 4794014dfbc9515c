/*
 * Builds the vectorscope's source-colour trace and draws its white-balance guides, and turns
 * control events into the view's flags. PrepareSourceTrace maps each sampled pixel to a scope
 * position and adds a hit count plus its blue, green and red levels into four matching planes. The
 * non-layout path then blurs every plane with FilterSourceTrace, and SourceTraceAt divides the
 * summed colours by the count to get the average colour at a point. The handlers mostly set fields
 * read during drawing, and a few resync related controls. The HSV helpers turn 16-bit
 * little-endian planar samples into 16.16 fixed-point offsets.
 */
using BroadcastMonitor.Core;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace BroadcastMonitor.Scopes { internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest {
        /// <summary>
        /// Entry i allows i + 1 workers, so a worker count from 1 to 12 is looked up at index count
        /// - 1.
        /// </summary>
        private static readonly ParallelOptions[] PlanarWorkerOptions = Enumerable.Range(1, 12).Select(degree => new ParallelOptions { MaxDegreeOfParallelism = degree }).ToArray();
        /// <summary>
        /// Draws four rays, warm and green from VectorscopeWhiteBalance.Angles plus their opposites
        /// 180 degrees round. Magnification is fixed at 1 so the guides keep their size when the
        /// trace is zoomed. Each ray is 128 projected segments from radius 0 to .39, so it follows
        /// the layout's curvature, and in the rectangular layout the first point sits at 1e-12
        /// rather than exactly 0. Labels sit at radius .44, are skipped below 180 pixels of height,
        /// scale up by one step per 640 pixels, and are clamped inside the image.
        /// </summary>
        private void DrawLayoutWhiteBalanceGuides(int width, int height, VideoColorSpace space, VectorscopeLayoutTransform transform) { var directions = transform with { Magnification = 1 }; var (warm, green) = VectorscopeWhiteBalance.Angles(space); Cue(warm, "WARM", 0x55, 0x6e, 0x82); Cue(warm + 180, "COOL", 0x55, 0x6e, 0x82); Cue(green, "GREEN", 0x73, 0x82, 0x64); Cue(green + 180, "MAGENTA", 0x73, 0x82, 0x64); void Cue(double degrees, string label, byte blue, byte green, byte red) { double angle = GuideAngle(degrees, space) * Math.PI / 180; double x = Math.Cos(angle); double y = Math.Sin(angle); (double Px, double Py) previous = default; for (int step = 0; step <= 128; step++) { double radius = step == 0 && vectorLayout == VectorscopeLayout.Rectangular ? 1e-12 : .39 * step / 128; (double px, double py) = directions.Project(x * radius, y * radius); if (step > 0) gridIntensity.Line(pixels, width, height, (int)(previous.Px * width), (int)(previous.Py * height), (int)(px * width), (int)(py * height), blue, green, red, 160, false); previous = (px, py); } if (height < 180) return; int scale = Math.Max(1, height / 640); int textWidth = ScopeText.Measure(label, scale).Width; (double cx, double cy) = directions.Project(x * .44, y * .44); gridIntensity.Text(pixels, width, height, Math.Clamp((int)(cx * width) - textWidth / 2, 0, Math.Max(0, width - textWidth)), Math.Clamp((int)(cy * height) - Raster.TextHeight(scale) / 2, 0, Math.Max(0, height - Raster.TextHeight(scale))), label, scale, false); } }
        /// <summary>
        /// Comparison rendering gives -1 and monochrome inspection gives 0, ahead of the selector.
        /// The selector's 1 and 2 trade places, 3 stays 3, and any other index gives 0.
        /// </summary>
        private int EffectiveTraceColor => comparisonRender ? -1 : inspectionMonochrome ? 0 : traceColorMode switch { 1 => 2, 2 => 1, 3 => 3, _ => 0 };
        /// <summary>
        /// NaN becomes 0, and other values are clamped to 0..1 before scaling. For example 0.5
        /// gives 127.5, which Math.Round's default half-to-even rounding turns into 128.
        /// </summary>
        private static int SourceComponent(double value) => double.IsNaN(value) ? 0 : (int)Math.Round(Math.Clamp(value, 0, 1) * 255);
        /// <summary>
        /// Planes are reallocated only when the pixel count changes and are cleared otherwise.
        /// Plane 0 counts hits and planes 1 to 3 sum blue, green and red. The layout path floors
        /// the step (a 1920-wide frame on 512 gives 3), while the other path takes the ceiling (4)
        /// and samples the middle row of each band. Y codes are normalised as 10-bit (Y-64)/876 or
        /// 8-bit (Y-16)/219, so 940 gives 1.0. Equal R, G and B values are pinned to the centre.
        /// Fixed positions are 16.16, and RGB luminance is set against codes shifted 16 bits, so
        /// the luma weights act as 16.16 values. Chroma 960 in 10-bit lands radius × magnification
        /// from the centre. The final &gt;&gt;8 keeps 1/256-pixel precision.
        /// </summary>
        private void PrepareSourceTrace(VideoFrame frame, int width, int height, bool layout, double spacing = 1) { int size = checked(width * height); if (sourceTracePlanes.Length == 0 || sourceTracePlanes[0].Length != size) { sourceTracePlanes = [new long[size], new long[size], new long[size], new long[size]]; sourceTraceScratch = new long[size]; sourceTraceFiltered = new long[size]; } else foreach (var plane in sourceTracePlanes) Array.Clear(plane); var (redWeight, blueWeight, rVector, bVector) = VectorscopeReference.Matrix(frame.ColorSpace); var transform = DisplayTransformFor(frame.ColorSpace); int xStep = nativeResolution ? 1 : layout ? Math.Max(1, frame.Width / width) : Math.Max(1, (frame.Width + width - 1) / width); int yStep = nativeResolution ? 1 : layout ? Math.Max(1, frame.Height / height) : Math.Max(1, (frame.Height + height - 1) / height); for (int row = 0; row < frame.Height; row += yStep) { int sampleRow = layout ? row : Math.Min(frame.Height - 1, row + yStep / 2); var source = frame.Pixels.Slice(sampleRow * frame.RowBytes, frame.RowBytes); for (int x = 0; x < frame.Width; x += xStep) { if (!IncludesSample(x, sampleRow)) continue; var color = VideoInspectionAnalysis.Read(frame, source, x, false); double luma = color.Yuv ? (color.First - (color.Scale == 1023 ? 64 : 16)) / (color.Scale == 1023 ? 876d : 219d) : redWeight * color.Red + (1 - redWeight - blueWeight) * color.Green + blueWeight * color.Blue; if (!IncludesLuma(luma * 100)) continue; double px, py; (double vx, double vy) projected; if (RgbProjection) (px, py) = ProjectRgb(color.Red, color.Green, color.Blue); else if (color.Yuv) { double centerFraction = color.Scale == 1023 ? 512d : 128d; double scaleFraction = color.Scale == 1023 ? 896d : 224d; px = (color.Second - centerFraction) / scaleFraction; py = (color.Third - centerFraction) / scaleFraction; } else { px = (color.Blue - luma) / bVector; py = (color.Red - luma) / rVector; } if (!RgbProjection && double.IsFinite(color.Red) && color.Red == color.Green && color.Green == color.Blue) px = py = 0; if (layout) { projected = transform.Project(px, py); double pointX = projected.vx * width; double pointY = projected.vy * height; var layoutPoint = LayoutDensityPoint.Create(width, height, pointX, pointY); layoutPoint.Add(sourceTracePlanes[0], 1); layoutPoint.Add(sourceTracePlanes[1], SourceComponent(color.Blue)); layoutPoint.Add(sourceTracePlanes[2], SourceComponent(color.Green)); layoutPoint.Add(sourceTracePlanes[3], SourceComponent(color.Red)); continue; } int radius = (int)(width * .43); long fixedX, fixedY; if (!RgbProjection && !color.Yuv) { var (luminaR, luminaG, luminaB) = VectorscopeReference.LumaWeights(frame.ColorSpace); int range = color.Scale; long luminance = (long)luminaR * (long)color.First + (long)luminaG * (long)color.Second + (long)luminaB * (long)color.Third; int fixedU = (int)Math.Round(magnificationControl.Value * 2d * radius * 65536 / (bVector * range)); int fixedV = (int)Math.Round(magnificationControl.Value * 2d * radius * 65536 / (rVector * range)); fixedX = ((long)(width / 2) << 16) + (((((long)color.Third) << 16) - luminance) * fixedU >> 16); fixedY = ((long)(height / 2) << 16) - (((((long)color.First) << 16) - luminance) * fixedV >> 16); } else if (!RgbProjection) { int neutral = color.Scale == 1023 ? 512 : 128; int fixedScale = (int)Math.Round(magnificationControl.Value * radius * 65536 / (color.Scale == 1023 ? 448 : 112)); fixedX = ((long)(width / 2) << 16) + (long)(color.Second - neutral) * fixedScale; fixedY = ((long)(height / 2) << 16) - (long)(color.Third - neutral) * fixedScale; } else { fixedX = (long)Math.Round((width / 2 + 2 * radius * magnificationControl.Value * px) * 65536); fixedY = (long)Math.Round((height / 2 - 2 * radius * magnificationControl.Value * py) * 65536); } if (!double.IsFinite(px) || !double.IsFinite(py)) continue; double pointDensityX = (fixedX >> 8) / 256d; double pointDensityY = (fixedY >> 8) / 256d; var point = LayoutDensityPoint.Create(width, height, pointDensityX, pointDensityY); point.Add(sourceTracePlanes[0], 1); point.Add(sourceTracePlanes[1], SourceComponent(color.Blue)); point.Add(sourceTracePlanes[2], SourceComponent(color.Green)); point.Add(sourceTracePlanes[3], SourceComponent(color.Red)); } }
            // Each pass writes into sourceTraceFiltered, and the swap makes that result the live
            // plane while the old plane becomes the next output buffer. The filter walks width
            // rows of width samples, so this path relies on a square trace.
            if (!layout) for (int plane = 0; plane < 4; plane++) { FilterSourceTrace(sourceTracePlanes[plane], width, spacing); (sourceTracePlanes[plane], sourceTraceFiltered) = (sourceTraceFiltered, sourceTracePlanes[plane]); } }
        /// <summary>
        /// Separable blur: the horizontal pass writes sourceTraceScratch and the vertical pass
        /// reads it, so the order matters. The kernel weights are in 1/65536 units, and Floor(x +
        /// .5) rounds halves upward. Taps that fall past an edge are dropped without renormalising,
        /// so sums near the border come out lower. Rows run in parallel, and each one writes only
        /// its own slice.
        /// </summary>
        private void FilterSourceTrace(long[] input, int size, double spacing) { var kernel = densityKernel.GetFixed(spacing); int radius = kernel.Length / 2; Parallel.For(0, size, ScopeParallel.Options, y => { for (int x = 0; x < size; x++) { double sum = 0; for (int dx = Math.Max(-radius, -x); dx <= Math.Min(radius, size - 1 - x); dx++) sum += (double)input[y * size + x + dx] * kernel[dx + radius]; sourceTraceScratch[y * size + x] = (long)Math.Floor(sum / 65536 + .5); } }); Parallel.For(0, size, ScopeParallel.Options, y => { for (int x = 0; x < size; x++) { double sum = 0; for (int dy = Math.Max(-radius, -y); dy <= Math.Min(radius, size - 1 - y); dy++) sum += (double)sourceTraceScratch[(y + dy) * size + x] * kernel[dy + radius]; sourceTraceFiltered[y * size + x] = (long)Math.Floor(sum / 65536 + .5); } }); }
        /// <summary>
        /// Averages each colour sum with round-half-up integer division; for example a sum of 301
        /// over weight 2 gives (301+1)/2 = 151. A point with no hits returns black.
        /// </summary>
        private (byte Blue, byte Green, byte Red) SourceTraceAt(int index) { long weight = sourceTracePlanes[0][index]; return weight <= 0 ? new((byte)0, default, default) : ((byte)Math.Clamp((sourceTracePlanes[1][index] + weight / 2) / weight, 0, 255), (byte)Math.Clamp((sourceTracePlanes[2][index] + weight / 2) / weight, 0, 255), (byte)Math.Clamp((sourceTracePlanes[3][index] + weight / 2) / weight, 0, 255)); }
        /// <summary>
        /// Draws nothing in hue-saturation projection, with clusters off, or while comparison
        /// colours are shown. The picture bounds are moved from presenter into this element's
        /// coordinates and used as a clip. Each position gets a small dot, a gold ring for the
        /// active cluster, and its 1-based cluster number offset up and to the right.
        /// </summary>
        private sealed class ClusterSurface : FrameworkElement { private VectorscopeView owner; public ClusterSurface(VectorscopeView view) { owner = view; } protected override void OnRender(DrawingContext drawing) { if (owner.hueSaturation || !owner.clustersEnabled || owner.comparisonColors) return; var bounds = owner.PictureImageBounds(); var p = owner.presenter.TranslatePoint(default, this); bounds.Offset(p.X, p.Y); drawing.PushClip(new RectangleGeometry(bounds)); for (int index = 0; index < owner.shownClusters.Clusters.Length; index++) { var cluster = owner.shownClusters.Clusters[index]; var brush = ClusterLabelBrush(cluster); foreach (var pos in owner.ClusterPositions(cluster)) { drawing.DrawEllipse(brush, null, pos, 1.25, 1.25); if (cluster == owner.ActiveCluster) drawing.DrawEllipse(null, new Pen(Brushes.Gold, 1), pos, 3.5, 3.5); var label = new FormattedText((index + 1).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip); drawing.DrawText(label, new Point(pos.X + 6, pos.Y - 8)); } } drawing.Pop(); } }
        /// <summary>
        /// Index 1 selects hue-saturation and index 2 opponent chroma. The CPU arithmetic choice is
        /// enabled only for the RGB projection. The overlay toggles go inactive in hue-saturation,
        /// and clusters are reset because their positions depend on the projection.
        /// </summary>
        private void OnProjectionChanged(object? a, SelectionChangedEventArgs b) { hueSaturation = projectionSelector.SelectedIndex == 1; opponentChroma = projectionSelector.SelectedIndex == 2; cpuArithmeticSelector.IsEnabled = RgbProjection; foreach (string name in new[] { "primaryTargets", "fullBarsTargets", "iqLines", "skinToneTargets", "whiteBalanceGuides", "colorClusters" }) if (toggles.TryGetValue(name, out var toggle)) toggle.IsEnabled = !hueSaturation; if (clusterPane is not null) clusterPane.Visibility = !hueSaturation && clustersEnabled && !comparisonColors ? Visibility.Visible : Visibility.Collapsed; ResetClusters(); UpdateLayoutAvailability(); }
        /// <summary>
        /// Math.Max maps the -1 of an empty selection to the first arithmetic mode.
        /// </summary>
        private void OnCpuArithmeticChanged(object? a, SelectionChangedEventArgs b) => cpuArithmetic = (VectorCpuArithmetic)Math.Max(0, cpuArithmeticSelector.SelectedIndex);
        private void OnScalingModeChanged(object? a, SelectionChangedEventArgs b) { signalGain = scalingModeSelector.SelectedIndex == 1; UpdateMagnificationPresentation(); }
        private void OnViewModeChanged(object? a, SelectionChangedEventArgs b) { splitTones = viewModeSelector.SelectedIndex == 1; UpdateTonalOptionsVisibility(); }
        /// <summary>
        /// Checking also retries GPU tracing, while unchecking only clears the flag.
        /// </summary>
        private void OnGpuTraceChecked(object? a, RoutedEventArgs b) { gpuTrace = true; RetryGpuTrace(); }
        private void OnGpuTraceUnchecked(object? a, RoutedEventArgs b) { gpuTrace = false; }
        private void OnHalfFrameRateChecked(object? a, RoutedEventArgs b) => SetHalfFrameRate(true);
        private void OnHalfFrameRateUnchecked(object? a, RoutedEventArgs b) => SetHalfFrameRate(false);
        private void OnReticuleChecked(object? a, RoutedEventArgs b) { reticuleEnabled = true; }
        private void OnReticuleUnchecked(object? a, RoutedEventArgs b) { reticuleEnabled = false; }
        private void OnNativeResolutionChecked(object? a, RoutedEventArgs b) { nativeResolution = true; }
        private void OnNativeResolutionUnchecked(object? a, RoutedEventArgs b) { nativeResolution = false; }
        /// <summary>
        /// Setting the selector raises OnTraceColorChanged, which sets traceColorMode to match, so
        /// the checkbox and the selector stay in step.
        /// </summary>
        private void OnColorTraceChecked(object? a, RoutedEventArgs b) { colorTrace = true; traceColorSelector.SelectedIndex = 2; }
        private void OnColorTraceUnchecked(object? a, RoutedEventArgs b) { colorTrace = false; traceColorSelector.SelectedIndex = 0; }
        /// <summary>
        /// Both modes 2 and 3 count as colour trace, and an empty selection becomes mode 0.
        /// </summary>
        private void OnTraceColorChanged(object? a, SelectionChangedEventArgs b) { traceColorMode = Math.Max(0, traceColorSelector.SelectedIndex); colorTrace = traceColorMode is 2 or 3; }
        private void OnColorBackgroundChecked(object? a, RoutedEventArgs b) { colorBackground = true; }
        private void OnColorBackgroundUnchecked(object? a, RoutedEventArgs b) { colorBackground = false; }
        private void OnPrimaryTargetsChecked(object? a, RoutedEventArgs b) { primaryTargets = true; }
        private void OnPrimaryTargetsUnchecked(object? a, RoutedEventArgs b) { primaryTargets = false; }
        private void OnFullBarsTargetsChecked(object? a, RoutedEventArgs b) { fullBarsTargets = true; }
        private void OnFullBarsTargetsUnchecked(object? a, RoutedEventArgs b) { fullBarsTargets = false; }
        private void OnIqLinesChecked(object? a, RoutedEventArgs b) { iqLines = true; }
        private void OnIqLinesUnchecked(object? a, RoutedEventArgs b) { iqLines = false; }
        private void OnWhiteBalanceGuidesChecked(object? a, RoutedEventArgs b) { whiteBalanceGuides = true; }
        private void OnWhiteBalanceGuidesUnchecked(object? a, RoutedEventArgs b) { whiteBalanceGuides = false; }
        private void OnSkinToneTargetsChecked(object? a, RoutedEventArgs b) { skinToneTargets = true; }
        private void OnSkinToneTargetsUnchecked(object? a, RoutedEventArgs b) { skinToneTargets = false; }
        /// <summary>
        /// Rounds the slider to a whole percentage, so 72.6 shows as 73%.
        /// </summary>
        private void OnIntensityChanged(object a, RoutedPropertyChangedEventArgs<double> b) { traceIntensity = (int)Math.Round(intensitySlider.Value); intensityReadout.Text = $"{traceIntensity}%"; }
        /// <summary>
        /// Inspector mode takes the wheel first. Otherwise rectangular, semicircular and sector
        /// layouts rotate hue, and every other layout passes the steps to the zoom shortcut if one
        /// is set.
        /// </summary>
        private void OnWheelSteps(int steps) { if (inspectorMode) AdjustInspectorHue(steps); else if (vectorLayout is VectorscopeLayout.Rectangular or VectorscopeLayout.Semicircular or VectorscopeLayout.Sector) RotateHue(steps); else WheelShortcuts.Zoom?.Invoke(steps); }
        /// <summary>
        /// Sample x starts at byte 2x and is read as an unsigned little-endian 16-bit value, from 0
        /// to 65535.
        /// </summary>
        internal static int ReadSample16(ReadOnlySpan<byte> plane, int x) => BinaryPrimitives.ReadUInt16LittleEndian(plane[(x * 2)..]);
        /// <summary>
        /// Normalises each channel to 0..1 and projects it through VectorscopeHsv. The result is
        /// scaled by 2 × radius × magnification into 16.16 fixed point; for example rx = .25,
        /// radius 200 and magnification 1 give 100 pixels, which is 6553600.
        /// </summary>
        internal static void ProjectHsvSample(ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b, int x, int radius, double magnification, out long px, out long py) { (double rx, double ry) = VectorscopeHsv.Project(ReadSample16(r, x) / 65535d, ReadSample16(g, x) / 65535d, ReadSample16(b, x) / 65535d); px = (long)Math.Round(rx * 2 * radius * magnification * 65536); py = (long)Math.Round(ry * 2 * radius * magnification * 65536); }
        /// <summary>
        /// Gives the same result as ProjectHsvSample, with the three 16-bit reads written inline
        /// instead of through ReadSample16.
        /// </summary>
        internal static void ProjectHsvSampleDirect(ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b, int x, int radius, double magnification, out long px, out long py) { (double rx, double ry) = VectorscopeHsv.Project(BinaryPrimitives.ReadUInt16LittleEndian(r[(x * 2)..]) / 65535d, BinaryPrimitives.ReadUInt16LittleEndian(g[(x * 2)..]) / 65535d, BinaryPrimitives.ReadUInt16LittleEndian(b[(x * 2)..]) / 65535d); px = (long)Math.Round(rx * 2 * radius * magnification * 65536); py = (long)Math.Round(ry * 2 * radius * magnification * 65536); }
    }
}
