/*
 * A scope view with three modes fixed at construction: HDR luminance on a log nits axis, a video
 * level and gamut violation map, and a single-line component plot under a picture preview. UI
 * handlers rebuild an immutable Settings record and publish it with Volatile.Write; render code
 * reads one snapshot per frame with Volatile.Read, so a frame never mixes old and new options.
 * Render draws on the CPU into a rented ScopeFrame clamped to 320..1280 by 180..720, and
 * TryPresentGpuAsync hands HDR and violation frames to the GPU unless a mask, highlight or Line
 * mode needs the CPU. ReferencePlanes, MapLineSelection, FormatGraphHover and
 * CaptureSampleProjection repeat the renderers' margins, so plot geometry has to change in all of
 * them together.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Thickness = System.Windows.Thickness;
using System.Windows.Media;
using System.Windows.Shapes;
using BroadcastMonitor.Core;
using Colors = System.Windows.Media.Colors;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoInspectionView : RealtimeScopeView, IScopeControls
{
    /// <summary>
    /// Transfer is a selector index (0 source, 1 PQ, 2 HLG), Gamut is an index 0..3 where 3 means
    /// the frame's own gamut, RgbTolerance is a fraction (0.01 is 1%), X and Y are source pixel
    /// coordinates and PreviewFraction is the share of raster height taken by the line preview.
    /// </summary>
    private sealed record Settings(
        int Transfer = 0, double HlgPeak = 1000, double Limit = 1000,
        int Gamut = 0, bool RgbLegal = false, int X = 0, int Y = 0, bool RgbLine = false,
        double RgbTolerance = 0.01, bool AfterLut = false,
        double PreviewFraction = 0.34);

    private readonly VideoInspectionDisplay display;
    private readonly StackPanel options;
    private readonly ScopeGridIntensity gridIntensity;
    private readonly ComboBox transferSelector, hlgPeakSelector, gamutSelector, lineSelector;
    private readonly CheckBox rgbLegal, measureAfterLut;
    private readonly TextBox limitBox, toleranceBox, xBox, yBox;
    /// <summary>
    /// Replaced as a whole and never changed in place; render threads read it through
    /// Volatile.Read.
    /// </summary>
    private Settings settings = new();
    /// <summary>
    /// Written on the render thread and read by SelectPixel on the UI thread; zero until the first
    /// frame renders, which SelectPixel treats as nothing to map yet.
    /// </summary>
    private int sourceWidth, sourceHeight, lineRasterWidth, lineRasterHeight;
    private double sourceAspect;
    private readonly VideoInspectionRow inspectionRow;
    private readonly VideoInspectionRow[] linePreviewRows;
    /// <summary>
    /// Guide lines of the HDR plot, in nits, drawn on the log axis.
    /// </summary>
    private static readonly int[] HdrGuideNits = [0, 1, 10, 100, 203, 1000, 4000, 10000];
    /// <summary>
    /// Line plot guides as signal fractions, from -25% to 125% in 25% steps.
    /// </summary>
    private static readonly double[] LineGuideLevels = [-0.25, 0, 0.25, 0.5, 0.75, 1, 1.25];

    /// <summary>
    /// Builds the controls for every mode but adds only the current mode's ones to the options
    /// panel; the pixel pane and splitter are created only in Line mode and stay null otherwise,
    /// which the methods that use them check.
    /// </summary>
    public VideoInspectionView(VideoInspectionDisplay display)
    {
        this.display = display;
        options = new StackPanel();
        gridIntensity = new ScopeGridIntensity();
        gridIntensity.Changed += InvalidateRender;
        inspectionRow = new VideoInspectionRow();
        // One scratch row per preview worker, since a row holds per-pixel state.
        linePreviewRows = [.. Enumerable.Range(0, ScopeParallel.MaxDegree).Select(_ => new VideoInspectionRow())];
        hdrDensity = new HdrDensityRenderer();
        // The selected indexes are stored directly in Settings, so the item order here fixes the
        // meaning of Transfer, Gamut and RgbLine.
        transferSelector = new ComboBox { ItemsSource = new[] { "Source", "PQ", "HLG" }, SelectedIndex = 0, Width = 110 };
        hlgPeakSelector = new ComboBox { ItemsSource = new[] { "1000 nits", "2000 nits", "4000 nits" }, SelectedIndex = 0, Width = 110 };
        gamutSelector = new ComboBox { ItemsSource = new[] { "Rec.709", "Display P3", "Rec.2020", "Source" }, SelectedIndex = 0, Width = 110 };
        lineSelector = new ComboBox { ItemsSource = new[] { "Native components", "RGB (normalized)" }, SelectedIndex = 0, Width = 150 };
        rgbLegal = new CheckBox { Content = "Require legal-range RGB codes" };
        measureAfterLut = new CheckBox { Content = "Measure after source LUT" };
        limitBox = new TextBox { Text = "1000", Width = 70 };
        // The tolerance box holds percent; its starting "1" becomes 0.01 in Settings.
        toleranceBox = new TextBox { Text = "1", Width = 70 };
        xBox = new TextBox { Text = "0", Width = 70 };
        yBox = new TextBox { Text = "0", Width = 70 };
        transferSelector.SelectionChanged += OnTransferSelectorChanged;
        hlgPeakSelector.SelectionChanged += OnHlgPeakSelectorChanged;
        gamutSelector.SelectionChanged += OnGamutSelectorChanged;
        lineSelector.SelectionChanged += OnLineSelectorChanged;
        rgbLegal.Checked += OnLegalRgbRequested;
        rgbLegal.Unchecked += OnLegalRgbCleared;
        measureAfterLut.Checked += OnAfterLutChecked;
        measureAfterLut.Unchecked += OnAfterLutCleared;
        limitBox.TextChanged += OnLimitTextChanged;
        limitBox.LostKeyboardFocus += OnLimitFocusLost;
        toleranceBox.TextChanged += OnRgbToleranceChanged;
        toleranceBox.LostKeyboardFocus += OnToleranceFocusLost;
        xBox.TextChanged += OnColumnChanged;
        yBox.TextChanged += OnLineChanged;
        // Any mode other than Hdr or Violations gets the line options here.
        switch (display)
        {
            case VideoInspectionDisplay.Hdr:
                options.Children.Add(ScopeOptionsLayout.Section("HDR luminance",
                    ScopeOptionsLayout.Row("Transfer", transferSelector),
                    ScopeOptionsLayout.Row("HLG display peak", hlgPeakSelector),
                    ScopeOptionsLayout.Row("Limit (nits)", limitBox)));
                break;
            case VideoInspectionDisplay.Violations:
                options.Children.Add(ScopeOptionsLayout.Section("Video level / gamut",
                    ScopeOptionsLayout.Row("Target gamut", gamutSelector), rgbLegal,
                    ScopeOptionsLayout.Row("RGB tolerance (%)", toleranceBox)));
                break;
            default:
                options.Children.Add(ScopeOptionsLayout.Section("Line",
                    ScopeOptionsLayout.Row("Source column", xBox),
                    ScopeOptionsLayout.Row("Source line", yBox)));
                // The point inspector reads the selected pixel; the splitter resizes the preview
                // strip above the line plot.
                pixelInformation = new PixelInformationPane();
                pixelInformation.SampleSizeChanged += RefreshPointInspectorReadout;
                pixelInformation.Pane.HorizontalAlignment = HorizontalAlignment.Right;
                pixelInformation.Pane.VerticalAlignment = VerticalAlignment.Bottom;
                Children.Add(pixelInformation.Pane);
                lineSplitter = new Thumb { Height = 6, VerticalAlignment = VerticalAlignment.Top, Cursor = Cursors.SizeNS, Opacity = 0.6 };
                lineSplitter.DragDelta += OnLineSplitterDragged;
                Children.Add(lineSplitter);
                OutputSurface.SizeChanged += OnLineViewportChanged;
                OutputSurface.MouseLeftButtonDown += SelectPixel;
                break;
        }
        // The Grid section is left out for Violations because that mode draws no grid lines.
        options.Children.Add(ScopeOptionsLayout.Section("Measurement", measureAfterLut));
        if (display != VideoInspectionDisplay.Violations)
            options.Children.Add(ScopeOptionsLayout.Section("Grid", gridIntensity.Control));
        EnableGraphNavigation();
    }

    /// <summary>
    /// Automation controls for the current mode; numeric values go through the text boxes, so they
    /// pass the same parsing and clamping as typed input.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls()
    {
        foreach (ScopeControl control in PictureNavigationControls()) yield return control;
        yield return ScopeControl.Toggle(
            "measure-after-lut", "Measure after source LUT", measureAfterLut);
        if (display != VideoInspectionDisplay.Violations)
            yield return gridIntensity.AutomationControl();
        switch (display)
        {
            case VideoInspectionDisplay.Hdr:
                yield return ScopeControl.IndexedChoice(
                    "transfer", "Transfer", transferSelector,
                    ["source", "pq", "hlg"]);
                yield return ScopeControl.IndexedChoice(
                    "hlg-peak", "HLG display peak", hlgPeakSelector,
                    ["1000", "2000", "4000"]);
                // The 0.01..10000 range matches the clamp RefreshSettings applies to typed limits.
                yield return ScopeControl.BoundedNumber(
                    "limit", "Luminance limit", () => Volatile.Read(ref settings).Limit,
                    value => WriteControlNumber(limitBox, value), 0.01, 10000, 1, "nits");
                break;
            case VideoInspectionDisplay.Violations:
                yield return ScopeControl.IndexedChoice(
                    "target-gamut", "Target gamut", gamutSelector,
                    ["rec709", "display-p3", "rec2020", "source"]);
                yield return ScopeControl.Toggle(
                    "legal-rgb", "Require legal-range RGB codes", rgbLegal);
                // Exposed in percent, 0..10, the same range RefreshSettings clamps to before
                // dividing by 100.
                yield return ScopeControl.BoundedNumber(
                    "rgb-tolerance", "RGB tolerance", () => Volatile.Read(ref settings).RgbTolerance * 100,
                    value => WriteControlNumber(toleranceBox, value), 0, 10, 0.1, "%");
                break;
            case VideoInspectionDisplay.Line:
                yield return ScopeControl.IndexedChoice(
                    "components", "Components", lineSelector,
                    ["native", "rgb-normalized"]);
                yield return ScopeControl.BoundedNumber(
                    "column", "Source column", () => Volatile.Read(ref settings).X,
                    value => WriteControlNumber(xBox, value), 0, 100000, 1, "px", true);
                yield return ScopeControl.BoundedNumber(
                    "line", "Source line", () => Volatile.Read(ref settings).Y,
                    value => WriteControlNumber(yBox, value), 0, 100000, 1, "px", true);
                break;
        }
    }

    /// <summary>
    /// Invariant formatting matches the invariant parsing in RefreshSettings; setting Text raises
    /// TextChanged, which refreshes the settings.
    /// </summary>
    private static void WriteControlNumber(TextBox box, double value)
    {
        box.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override bool ReferenceGutter => display == VideoInspectionDisplay.Hdr;
    /// <summary>
    /// Maps data points (X in percent of picture width, Y in nits or percent) to fractions of the
    /// surface using the same margins as the renderers, plus the inverse mapping; Violations has no
    /// plot and so no plane.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes
    {
        get
        {
            if (display == VideoInspectionDisplay.Violations)
                return [];
            // HDR uses fixed pixel margins of 55, 12, 36 and 42; the line plot spans 6%..98%
            // across and runs from 48 px below the preview to 22 px above the bottom.
            var size = presenterSize;
            (double left, double right) = display == VideoInspectionDisplay.Hdr
                ? (55d / size.Width, 1 - 12d / size.Width)
                : (0.06, 0.98);
            (double top, double bottom) = display == VideoInspectionDisplay.Hdr
                ? (36d / size.Height, 1 - 42d / size.Height)
                : ((LinePreviewBounds(size.Width, size.Height, sourceAspect, settings.PreviewFraction)
                    .Height + 48d) / size.Height, 1 - 22d / size.Height);
            // On a surface too small for the margins, such as a height of 70 where top 36/70 ≈ .51
            // lies below bottom 1 - 42/70 = .4, fixed fractions are used instead.
            if (bottom <= top || right <= left) { (left, right, top, bottom) = (.06, .98, .08, .92); }
            bool hdr = display == VideoInspectionDisplay.Hdr;
            // HDR heights follow log10(1 + nits) / log10(10001), so 100 nits sits about halfway up
            // the plot; line levels follow (percent + 25) / 150, so 100% sits at 125/150 of the
            // plot height.
            return [new(hdr ? "hdr" : "line", hdr ? "HDR luminance" : "Line level",
                "% picture width", hdr ? "nits" : "%",
                0, 100, hdr ? 0 : -25, hdr ? 10000 : 125,
                p => new(left + p.X / 100 * (right - left),
                    bottom - (hdr ? Math.Log10(1 + Math.Max(0, p.Y)) / Math.Log10(10001)
                        : (p.Y + 25) / 150) * (bottom - top)),
                p => new((p.X - left) / (right - left) * 100,
                    hdr ? Math.Pow(10001, (bottom - p.Y) / (bottom - top)) - 1
                        : (bottom - p.Y) / (bottom - top) * 150 - 25))];
        }
    }
    /// <summary>
    /// Surface size in device pixels, at least 1 in each direction so the margin divisions in
    /// ReferencePlanes never divide by zero.
    /// </summary>
    private (int Width, int Height) presenterSize
    {
        get
        {
            var size = OutputSurface.DisplayPixelSize;
            return (Math.Max(1, size.Width), Math.Max(1, size.Height));
        }
    }
    protected override bool SupportsColorInspection => display != VideoInspectionDisplay.Violations;
    protected override bool SupportsRegionInspection => true;

    /// <summary>
    /// Passed to every row reader and kernel this view creates.
    /// </summary>
    internal bool UseSimd { get; set; } = true;

    public override FrameworkElement? PrimarySelector =>
        display == VideoInspectionDisplay.Line ? lineSelector : null;
    public override FrameworkElement OptionsElement => options;
    protected override VideoPixelFormat? RequestedFormat => null;

    /// <summary>
    /// Returns false to leave the frame to the CPU Render path; otherwise the shader measures the
    /// frame and the callback draws the guide overlay from its counts.
    /// </summary>
    protected override ValueTask<bool> TryPresentGpuAsync(
        VideoFrame frame, GpuBitmapPresenter target, Func<bool> isCurrent)
    {
        // Masks, Line mode and HDR highlight bounds are handled only by the CPU renderers.
        if (SampleMask is not null || display == VideoInspectionDisplay.Line ||
            (display == VideoInspectionDisplay.Hdr && HighlightBounds(frame) is not null))
            return ValueTask.FromResult(false);
        // One snapshot serves both the shader settings and the later callback, so the overlay
        // describes the settings that were measured.
        var selected = Volatile.Read(ref settings);
        // The same transfer choice as RenderHdr: an explicit PQ or HLG override, otherwise the
        // frame's own curve.
        VideoTransferFunction transfer = display == VideoInspectionDisplay.Hdr
            ? selected.Transfer == 1 ? VideoTransferFunction.Pq
                : selected.Transfer == 2 ? VideoTransferFunction.Hlg
                : frame.TransferFunction
            : frame.TransferFunction;
        // Without a PQ or HLG curve the CPU render shows the requirement message instead.
        if (display == VideoInspectionDisplay.Hdr &&
            transfer is not (VideoTransferFunction.Pq or VideoTransferFunction.Hlg))
            return ValueTask.FromResult(false);
        var source = ChromaticityReference.Resolve(ChromaticityGamut.Source, frame.ColorSpace);
        // Index mapping identical to RenderViolations, so GPU and CPU measure against the same
        // target gamut.
        var gamut = selected.Gamut switch
        {
            1 => ChromaticityGamut.DisplayP3,
            2 => ChromaticityGamut.Rec2020,
            3 => source,
            _ => ChromaticityGamut.Rec709
        };
        var resolution = target.DisplayPixelSize;
        // The same clamp as Render, so GPU and CPU outputs have equal raster sizes.
        int width = Math.Clamp(resolution.Width, 320, 1280), height = Math.Clamp(resolution.Height, 180, 720);
        var gpu = new GpuInspectionSettings(display == VideoInspectionDisplay.Hdr, transfer, selected.HlgPeak,
            selected.Limit, gamut, selected.RgbLegal, selected.RgbTolerance, width, height);
        return target.TrySubmitInspectionAsync(frame, gpu, measurement =>
        {
            // The shader has a cheap RGB extrema pass for every inspector. Publish
            // it without a second full-frame pass; masked measurements are local.
            if (!gpu.Hdr && measurement.FirstCount == 0 && frame.SourceLut is null && frame.SampleMask is null)
                SharedVideoSignalMeasurements.Publish(frame, new VideoSignalLevels(
                    measurement.MinimumRgb, measurement.MaximumRgb, 0, 0));
            var output = ScopeFrame.Rent(width, height, DisplayAspectRatio,
                frame.Sequence, frame.Timestamp, frame.HasSignal,
                VideoColorSpace.Rec709, VideoTransferFunction.Srgb);
            output.InspectionColors = InspectionColors;
            try
            {
                // Only the guides and text are drawn, with the transparent flag, onto a cleared
                // frame.
                Array.Clear(output.WritableBuffer, 0, width * height * 4);
                if (gpu.Hdr)
                    DrawHdrGuides(frame, output.WritableBuffer, width, height, selected,
                        transfer, measurement.MaximumNits, measurement.FirstCount,
                        measurement.SecondCount, measurement.SampleCount, true);
                else
                    DrawViolationGuides(frame, output.WritableBuffer, width, height, selected,
                        gamut, measurement.FirstCount, measurement.SecondCount,
                        measurement.ThirdCount, measurement.MinimumRgb,
                        measurement.MaximumRgb, measurement.SampleCount, true);
                return output;
            }
            catch { output.Dispose(); throw; }
        }, isCurrent, InvalidateRender);
    }
    /// <summary>
    /// Preparation is needed for an analysis region, or for after-LUT measurement when the base
    /// view also needs it.
    /// </summary>
    protected override bool RequiresSourcePreparation =>
        source?.AnalysisRegion is not null ||
        (Volatile.Read(ref settings).AfterLut && base.RequiresSourcePreparation);
    protected override VideoFrame? AcquireSourceFrame(SharedFrameSource? current) =>
        current?.AcquireForAnalysis(Volatile.Read(ref settings).AfterLut);
    protected override void OnPresentationViewportChanged() => UpdateLineSplitter();

    /// <summary>
    /// Only Line mode has a splitter, and it is shown only in the Fit viewport; its top margin
    /// follows the bottom of the preview strip.
    /// </summary>
    private void UpdateLineSplitter()
    {
        if (lineSplitter is null) return;
        lineSplitter.Visibility = PresentationViewport == PictureViewport.Fit
            ? Visibility.Visible : Visibility.Collapsed;
        if (lineSplitter.Visibility != Visibility.Visible) return;
        var rasterHeight = Math.Clamp(OutputSurface.DisplayPixelSize.Height, 180, 720);
        // Preview height depends only on raster height and fraction, so the width and aspect
        // passed here do not change it.
        var preview = LinePreviewBounds(320, rasterHeight, 1, previewFraction);
        // Scales the preview height from raster rows to surface units and centres the 6-unit thumb
        // on the edge: a 480-row raster at .34 gives 163 rows, and a 600-unit surface puts the
        // thumb at 600 * 163 / 480 - 3 ≈ 200.8.
        lineSplitter.Margin = new(0, Math.Max(0, OutputSurface.ActualHeight *
            preview.Height / rasterHeight - 3), 0, 0);
    }

    /// <summary>
    /// The preview takes fraction of the height but leaves 96 rows for the plot where the raster
    /// allows, and is as wide as the source aspect permits, centred at the top. For 640x360 at .34
    /// with aspect 16/9: height 122, width 216, X (640 - 216) / 2 = 212.
    /// </summary>
    internal static Int32Rect LinePreviewBounds(
        int width, int height, double sourceAspect, double fraction = .34)
    {
        int previewHeight = Math.Clamp((int)(height * fraction), 1, Math.Max(1, height - 96));
        int previewWidth = Math.Max(1, Math.Min(width, (int)(previewHeight * sourceAspect)));
        return new((width - previewWidth) / 2, 0, previewWidth, previewHeight);
    }

    /// <summary>
    /// Maps a pointer on the surface to source coordinates: inside the preview it returns both
    /// column and line, in the plot below it returns only the column (SourceY null, keep the
    /// current line), and beside the preview or outside the raster it returns null.
    /// </summary>
    internal static (int SourceX, int? SourceY)? MapLineSelection(
        Point pointer, Size surface, int rasterWidth, int rasterHeight, int sourceWidth,
        int sourceHeight, double sourceAspect, double fraction = .34)
    {
        if (surface.Width <= 0 || surface.Height <= 0 || rasterWidth <= 0 ||
            rasterHeight <= 0 || sourceWidth <= 0 || sourceHeight <= 0) return null;
        // Surface units are first scaled to raster pixels so that the preview bounds, computed in
        // raster pixels, apply.
        double x = pointer.X / surface.Width * rasterWidth;
        double y = pointer.Y / surface.Height * rasterHeight;
        if (x < 0 || x >= rasterWidth || y < 0 || y >= rasterHeight) return null;
        var preview = LinePreviewBounds(rasterWidth, rasterHeight, sourceAspect, fraction);
        if (y < preview.Height)
        {
            if (x < preview.X || x >= preview.X + preview.Width) return null;
            // With the preview at X 212 and width 216, a raster x of 300 in a 1920-wide source
            // gives (300 - 212) * 1920 / 216 = 782.
            return (Math.Clamp((int)(x - preview.X) * sourceWidth / preview.Width,
                0, sourceWidth - 1), Math.Clamp((int)y * sourceHeight / preview.Height,
                    0, sourceHeight - 1));
        }
        // The plot spans the same 6%..98% as RenderLine, scaled by sourceWidth - 1 so the right
        // edge maps to the last column: on a 640 raster, x 333 gives (333 - 38) * 1919 / 589 =
        // 961.
        int left = (int)(rasterWidth * .06), right = (int)(rasterWidth * .98);
        return (Math.Clamp((int)((x - left) * (sourceWidth - 1) / Math.Max(1, right - left)),
            0, sourceWidth - 1), null);
    }

    /// <summary>
    /// Text that is empty, not an integer or out of int range becomes 0; negatives clamp to 0 and
    /// large values to 100000.
    /// </summary>
    private static int Coordinate(string text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? Math.Clamp(value, 0, 100_000) : 0;

    /// <summary>
    /// Reads every control, keeps the previous limit or tolerance when its text does not parse or
    /// is not finite, and publishes a new snapshot; the preview fraction comes from the field the
    /// splitter drag sets, not from a control.
    /// </summary>
    private void RefreshSettings()
    {
        var selected = Volatile.Read(ref settings);
        double limit = double.TryParse(limitBox.Text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var parsedLimit) && double.IsFinite(parsedLimit)
            ? Math.Clamp(parsedLimit, .01, 10000) : selected.Limit;
        double tolerance = double.TryParse(toleranceBox.Text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var parsedTolerance) && double.IsFinite(parsedTolerance)
            ? Math.Clamp(parsedTolerance, 0, 10) / 100 : selected.RgbTolerance;
        // HLG peak index 0, 1 or 2 gives 1000, 2000 or 4000 nits; an index of -1 with no selection
        // is raised to 0, giving 1000.
        Volatile.Write(ref settings, new Settings(transferSelector.SelectedIndex,
            1000 * Math.Pow(2, Math.Max(0, hlgPeakSelector.SelectedIndex)),
            limit, gamutSelector.SelectedIndex,
            rgbLegal.IsChecked == true, Coordinate(xBox.Text), Coordinate(yBox.Text),
            lineSelector.SelectedIndex == 1, tolerance, measureAfterLut.IsChecked == true,
            previewFraction));
        // After publishing, the render is invalidated and the readout and splitter are updated
        // from the new snapshot.
        InvalidateRender();
        RefreshPointInspectorReadout();
        UpdateLineSplitter();
    }

    private readonly PixelInformationPane? pixelInformation;
    private readonly Thumb? lineSplitter;
    /// <summary>
    /// Current splitter position on the UI thread, copied into Settings on each refresh and clamped
    /// to .15..0.7.
    /// </summary>
    private double previewFraction = .34;

    /// <summary>
    /// Shows the selected pixel in the pane, clamped to the current frame, so a column past the
    /// right edge reads the last column; no frame or no signal resets the pane.
    /// </summary>
    protected override void RefreshPointInspectorReadout()
    {
        if (pixelInformation is null) return;
        using var frame = AcquireInspectorFrame();
        if (frame is null || !frame.HasSignal) { pixelInformation.Reset(); return; }
        var selected = Volatile.Read(ref settings);
        int x = Math.Clamp(selected.X, 0, frame.Width - 1);
        int y = Math.Clamp(selected.Y, 0, frame.Height - 1);
        pixelInformation.Update(frame, x, y);
    }
    protected override void OnPointInspectorReset() => pixelInformation?.Reset();

    /// <summary>
    /// Turns a click on the line view into a column and, when it lands in the preview, a line, and
    /// writes them into the text boxes so that their TextChanged handlers refresh the settings.
    /// </summary>
    private void SelectPixel(object? sender, MouseButtonEventArgs args)
    {
        if (args.Handled) return;
        int sourceWidth = Volatile.Read(ref this.sourceWidth);
        int sourceHeight = Volatile.Read(ref this.sourceHeight);
        if (sourceWidth == 0 || sourceHeight == 0) return;
        var pointer = args.GetPosition(OutputSurface);
        var crop = PresentationViewport.Crop;
        // Converts the click from the visible crop back to the uncropped surface: with crop X .5
        // and width .5 on an 800-unit surface, a click at 400 becomes (.5 + .5 * .5) * 800 = 600.
        pointer = new(
            (crop.X + pointer.X / Math.Max(1, OutputSurface.ActualWidth) * crop.Width) * OutputSurface.ActualWidth,
            (crop.Y + pointer.Y / Math.Max(1, OutputSurface.ActualHeight) * crop.Height) * OutputSurface.ActualHeight);
        if (MapLineSelection(pointer, new(OutputSurface.ActualWidth, OutputSurface.ActualHeight),
            Volatile.Read(ref lineRasterWidth), Volatile.Read(ref lineRasterHeight),
            sourceWidth, sourceHeight, Volatile.Read(ref this.sourceAspect),
            Volatile.Read(ref settings).PreviewFraction) is not { } position) return;
        xBox.Text = position.SourceX.ToString(CultureInfo.InvariantCulture);
        if (position.SourceY is { } selectedY)
            yBox.Text = selectedY.ToString(CultureInfo.InvariantCulture);
        // Marks the click consumed so later handlers do not also act on it.
        args.Handled = true;
    }

    protected override string PerformanceKind => display.ToString();
    /// <summary>
    /// Values are stored as invariant strings, tolerance in percent; booleans use bool.ToString,
    /// which bool.TryParse reads back in RestoreSettings. The sample size and preview fraction are
    /// written only in Line mode.
    /// </summary>
    public override IReadOnlyDictionary<string, string> CaptureSettings()
    {
        var saved = Volatile.Read(ref settings);
        var values = new Dictionary<string, string>
        {
            ["gridIntensity"] = gridIntensity.Setting,
            ["transfer"] = saved.Transfer.ToString(CultureInfo.InvariantCulture),
            ["hlgPeak"] = saved.HlgPeak.ToString(CultureInfo.InvariantCulture),
            ["limitNits"] = saved.Limit.ToString(CultureInfo.InvariantCulture),
            ["targetGamut"] = saved.Gamut.ToString(CultureInfo.InvariantCulture),
            ["rgbLegal"] = saved.RgbLegal.ToString(),
            ["column"] = saved.X.ToString(CultureInfo.InvariantCulture),
            ["line"] = saved.Y.ToString(CultureInfo.InvariantCulture),
            ["rgbLine"] = saved.RgbLine.ToString(),
            ["rgbTolerancePercent"] = (saved.RgbTolerance * 100).ToString(CultureInfo.InvariantCulture),
            ["afterLut"] = saved.AfterLut.ToString()
        };
        if (pixelInformation is not null)
        {
            values["pointInspectorSampleSize"] = pixelInformation.SampleSize.ToString(CultureInfo.InvariantCulture);
            values["previewFraction"] = saved.PreviewFraction.ToString(CultureInfo.InvariantCulture);
        }
        return CaptureGraphNavigation(values);
    }
    /// <summary>
    /// Sets each control from its saved value, skipping keys that are missing or do not parse, then
    /// refreshes once more so the preview fraction, which has no control, also enters the snapshot.
    /// </summary>
    public override void RestoreSettings(IReadOnlyDictionary<string, string> saved)
    {
        gridIntensity.Restore(saved);
        RestoreGraphNavigation(saved);
        // Restored before RefreshSettings runs so the new snapshot carries it.
        if (saved.TryGetValue("previewFraction", out var preview) && double.TryParse(preview,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction) &&
            double.IsFinite(fraction))
            previewFraction = Math.Clamp(fraction, .15, .7);
        if (saved.TryGetValue("pointInspectorSampleSize", out var sample)
            && int.TryParse(sample, out var r)) pixelInformation?.SetSampleSize(r);
        if (saved.TryGetValue("transfer", out var transfer) && int.TryParse(transfer, out var value))
            transferSelector.SelectedIndex = Math.Clamp(value, 0, 2);
        if (saved.TryGetValue("hlgPeak", out var peak) && double.TryParse(peak,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var edid) && double.IsFinite(edid))
            hlgPeakSelector.SelectedIndex = edid >= 4000 ? 2 : edid >= 2000 ? 1 : 0;
        // Limit, tolerance, column and line text is restored as saved; RefreshSettings parses and
        // clamps it.
        if (saved.TryGetValue("limitNits", out var limit)) limitBox.Text = limit;
        if (saved.TryGetValue("rgbTolerancePercent", out var tolerance)) toleranceBox.Text = tolerance;
        if (saved.TryGetValue("afterLut", out var afterLut) && bool.TryParse(afterLut, out var after))
            measureAfterLut.IsChecked = after;
        if (saved.TryGetValue("targetGamut", out var gamut) && int.TryParse(gamut, out var value3))
            gamutSelector.SelectedIndex = Math.Clamp(value3, 0, 3);
        if (saved.TryGetValue("rgbLegal", out var legal) && bool.TryParse(legal, out var value4))
            rgbLegal.IsChecked = value4;
        if (saved.TryGetValue("column", out var x)) xBox.Text = x;
        if (saved.TryGetValue("line", out var y)) yBox.Text = y;
        if (saved.TryGetValue("rgbLine", out var rgb) && bool.TryParse(rgb, out var value5))
            lineSelector.SelectedIndex = value5 ? 1 : 0;
        RefreshSettings();
    }

    /// <summary>
    /// CPU render: records the source size and display aspect for pointer mapping on the UI thread,
    /// rents a raster clamped to 320..1280 by 180..720, clears it, and dispatches to the current
    /// mode's renderer.
    /// </summary>
    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        var selected = Volatile.Read(ref settings);
        Volatile.Write(ref sourceWidth, frame.Width);
        Volatile.Write(ref sourceHeight, frame.Height);
        // Display aspect from pixel aspect ratio, so 720x576 with pixel aspect 16/15 gives 1.333.
        Volatile.Write(ref sourceAspect, frame.Width * frame.PixelAspectRatio / frame.Height);
        int width = Math.Clamp(targetWidth, 320, 1280);
        int height = Math.Clamp(targetHeight, 180, 720);
        var output = ScopeFrame.Rent(width, height, DisplayAspectRatio, frame.Sequence,
            frame.Timestamp, frame.HasSignal, VideoColorSpace.Rec709, VideoTransferFunction.Srgb);
        try
        {
            var pixels = output.WritableBuffer;
            // The cleared buffer is transparent black, which the density counters in RenderHdr
            // rely on starting from zero.
            Array.Clear(pixels, 0, width * height * 4);
            if (display == VideoInspectionDisplay.Hdr)
                RenderHdr(frame, pixels, width, height, selected);
            else if (display == VideoInspectionDisplay.Violations)
                RenderViolations(frame, pixels, width, height, selected);
            else
            {
                // Line mode records the raster size that MapLineSelection needs when SelectPixel
                // maps clicks.
                Volatile.Write(ref lineRasterWidth, width);
                Volatile.Write(ref lineRasterHeight, height);
                RenderLine(frame, pixels, width, height, selected);
            }
            return output;
        }
        catch { output.Dispose(); throw; }
    }

    /// <summary>
    /// Plots each source pixel's luminance against its column on the log nits axis and counts
    /// pixels over the limit and at RGB full scale. A whole unmasked frame goes to the density
    /// renderer; a highlight or mask uses the per-row loop below.
    /// </summary>
    private void RenderHdr(VideoFrame frame, byte[] pixels, int width, int height, Settings selected)
    {
        VideoTransferFunction transfer = selected.Transfer == 1 ? VideoTransferFunction.Pq
            : selected.Transfer == 2 ? VideoTransferFunction.Hlg : frame.TransferFunction;
        // Without a PQ or HLG curve there is no nits scale, so only the message is drawn.
        if (transfer is not (VideoTransferFunction.Pq or VideoTransferFunction.Hlg))
        {
            Raster.Text(pixels, width, height, 12, 20,
                "HDR requires PQ/HLG metadata or an explicit transfer override.", transparent: false);
            return;
        }
        var source = ChromaticityReference.Resolve(ChromaticityGamut.Source, frame.ColorSpace);
        var converter = new VideoInspectionKernel(
            frame.ColorSpace, transfer, selected.HlgPeak, source, source, UseSimd);
        var clip = HighlightBounds(frame);
        double maximumNits = 0;
        HlgPlotLuminance.PeakState hlgState = default;
        long over = 0, rails = 0, samples = 0;

        // These margins must match DrawHdrGuides, ReferencePlanes and FormatGraphHover.
        int left = 55, right = width - 12, top = 36, bottom = height - 42;
        // Plot height can change with window size/layout; rebuild the axis when it does.
        if (hdrAxis?.Height != bottom - top) hdrAxis = new(bottom - top);
        var axis = hdrAxis;
        HlgPlotLuminance? hlgPlot = null;
        // The HLG lookup is built only for frames of at least 921,600 samples (1280x720); smaller
        // frames evaluate luminance directly.
        if (transfer == VideoTransferFunction.Hlg && (long)frame.Width * frame.Height >= 921_600)
        {
            // The cached lookup is rebuilt when the axis, plot bottom, HLG peak or limit differ.
            if (this.hlgPlot?.Matches(axis, bottom, selected.HlgPeak, selected.Limit) != true)
                this.hlgPlot = new(axis, bottom, selected.HlgPeak, selected.Limit);
            hlgPlot = this.hlgPlot;
        }
        // Reuse one buffer across frames; every element is rewritten below.
        if (hdrColumns.Length != frame.Width) hdrColumns = new int[frame.Width];
        var columns = hdrColumns;
        int span = Math.Max(1, frame.Width - 1);
        // Spreads source columns over the plot, first to left and last to right: for 1920 columns
        // on a 640 raster, right is 628 and column 960 lands at 55 + 960 * 573 / 1919 = 341.
        for (int index = 0; index < columns.Length; index++) { columns[index] = left + index * (right - left) / span; }
        bool wholeFrame = clip is null && !HasSampleMask && frame.SampleMask is null;
        if (wholeFrame)
        {
            long scope = (long)frame.Width * frame.Height;
            // Frames under 921,600 samples use one worker; larger ones use up to one worker per
            // source row, limited by the parallel maximum.
            int workers = scope < 921_600 ? 1 : Math.Min(frame.Height, ScopeParallel.MaxDegree);
            var statistics = hdrDensity.Render(frame, pixels, width, height, columns,
                converter, axis, hlgPlot, selected.Limit, UseSimd, workers);
            DrawHdrGuides(frame, pixels, width, height, selected, transfer, statistics.Maximum,
                statistics.Over, statistics.Rails, scope);
            return;
        }
        // Without highlight bounds the raster is used as one uint counter per pixel and resolved
        // into colours afterwards; with highlight bounds each sample is blended straight into the
        // raster instead.
        var density = clip is null
            ? MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(0, width * height * 4)) : default;
        for (int y = 0; y < frame.Height; y++)
        {
            var packed = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            inspectionRow.ReadHdr(frame, packed, UseSimd);
            // Fills the row's Light and RGB arrays for this source row, taking both masks and the
            // row index.
            converter.Analyze(inspectionRow, frame.Width, true, 0,
                frame.SampleMask, SampleMask, y, hlgPlot is not null);
            for (int x = 0; x < frame.Width; x++)
            {
                if (HasSampleMask && !IncludesSample(x, y)) continue;
                samples++;
                double light = inspectionRow.Light[x];
                int plotRow;
                bool overLimit;
                // The HLG lookup returns the plot row and the over-limit flag and tracks the
                // maximum in hlgState; otherwise light is in nits and compared with the limit
                // directly.
                if (hlgPlot is not null)
                {
                    plotRow = hlgPlot.Evaluate(light, ref hlgState, out overLimit);
                }
                else
                {
                    maximumNits = Math.Max(maximumNits, light);
                    overLimit = light > selected.Limit;
                    plotRow = axis.Row(light, bottom);
                }
                if (overLimit) over++;
                // A pixel counts at the rails when any RGB component reaches 1.0.
                if (Math.Max(inspectionRow.Red[x], Math.Max(inspectionRow.Green[x],
                    inspectionRow.Blue[x])) >= 1) rails++;
                int column = columns[x];
                if (density.Length > 0)
                {
                    // The unsigned cast also skips negative rows, so samples plotted above or
                    // below the raster are dropped.
                    if ((uint)plotRow >= (uint)height) continue;
                    ++density[plotRow * width + column];
                    continue;
                }
                // Samples inside the highlight are blended in yellow and the rest in green, each
                // at alpha 32 so dense areas build up.
                bool highlighted = InHighlight(clip, x, y);
                Raster.Blend(pixels, width, height, column, plotRow,
                    highlighted ? (byte)0 : (byte)100, highlighted ? (byte)255 : (byte)230,
                    highlighted ? (byte)255 : (byte)140, 32, false);
            }
        }
        if (density.Length > 0) HdrPlotDensity.Resolve(density);
        // The HLG path takes its maximum from the lookup state rather than from maximumNits.
        DrawHdrGuides(frame, pixels, width, height, selected, transfer,
            hlgPlot is null ? maximumNits : hlgState.Maximum, over, rails, samples);
    }
    /// <summary>
    /// Preview strip with the selected line and column marked, and below it the selected line's
    /// three components plotted across the picture width on the -25..125% axis.
    /// </summary>
    private void RenderLine(VideoFrame frame, byte[] pixels, int width, int height, Settings selected)
    {
        // Stored coordinates may exceed this frame, so they are clamped to its last row and
        // column.
        int line = Math.Clamp(selected.Y, 0, frame.Height - 1), column = Math.Clamp(selected.X, 0, frame.Width - 1);
        var preview = LinePreviewBounds(width, height, frame.Width * frame.PixelAspectRatio / frame.Height, selected.PreviewFraction);
        int workers = linePreviewRows.Length;
        // Each worker draws an equal band of preview rows with its own scratch row; with 122 rows
        // and 8 workers, worker 0 draws rows 0..14 and worker 1 rows 15..29.
        Parallel.For(0, workers, ScopeParallel.Options, worker =>
        {
            var row = linePreviewRows[worker];
            for (int y = preview.Height * worker / workers; y < preview.Height * (worker + 1) / workers; y++)
            {
                // Each preview row and column takes the source row and pixel at the same
                // proportional position, rounded down.
                int sourceY = y * frame.Height / preview.Height;
                row.Read(frame, frame.Pixels.Slice(sourceY * frame.RowBytes, frame.RowBytes), UseSimd);
                for (int x = 0; x < preview.Width; x++)
                {
                    var sample = row.Sample(x * frame.Width / preview.Width);
                    Raster.Blend(pixels, width, height, preview.X + x, y, Byte(sample.Blue), Byte(sample.Green), Byte(sample.Red), 255);
                }
            }
        });
        // The selected line and column are marked on the preview at their scaled positions.
        int markY = line * preview.Height / frame.Height, markX = preview.X + column * preview.Width / frame.Width;
        Raster.Line(pixels, width, height, preview.X, markY, preview.X + preview.Width - 1, markY, 0, 220, 255, 200);
        Raster.Line(pixels, width, height, markX, 0, markX, preview.Height - 1, 0, 220, 255, 120);

        // The plot matches ReferencePlanes: 6%..98% of the width, from 48 px below the preview to
        // 22 px above the bottom.
        int left = (int)(width * .06), right = (int)(width * .98), top = preview.Height + 48, bottom = height - 22;
        // When the preview leaves no room for a plot, only the preview is drawn.
        if (bottom <= top) return;
        // Levels clamp to -25%..125% and map linearly into the plot; with top 170 and bottom 338,
        // a level of 1.0 lands 1.25 / 1.5 * 168 = 140 rows up, at row 198.
        int Row(double level) => bottom - (int)Math.Round((Math.Clamp(level, -.25, 1.25) + .25) / 1.5 * (bottom - top));
        int Column(int x) => left + x * (right - left) / Math.Max(1, frame.Width - 1);
        foreach (double guide in LineGuideLevels)
        {
            gridIntensity.GridLine(pixels, width, height, left, Row(guide), right, Row(guide));
            gridIntensity.Text(pixels, width, height, 2, Row(guide) - 5, FormattableString.Invariant($"{guide * 100:0}%"));
        }
        gridIntensity.GridLine(pixels, width, height, Column(column), top, Column(column), bottom);
        // The shared inspection row is read only after Parallel.For has returned, so no preview
        // worker is using it.
        inspectionRow.Read(frame, frame.Pixels.Slice(line * frame.RowBytes, frame.RowBytes), UseSimd);
        bool yuv = inspectionRow.Yuv && !selected.RgbLine;
        // Native YUV is drawn as Y′ white, Cb blue and Cr red; RGB components in their own colours.
        (byte B, byte G, byte R)[] colors = yuv
            ? [(230, 230, 230), (255, 120, 60), (60, 60, 255)]
            : [(60, 60, 255), (60, 230, 60), (255, 120, 60)];
        // RGB mode plots normalized RGB; native mode divides codes by their scale, so a 10-bit
        // code of 940 plots at 940 / 1023 ≈ 0.92.
        double Level(NativeVideoSample sample, int component) => selected.RgbLine
            ? component == 0 ? sample.Red : component == 1 ? sample.Green : sample.Blue
            : (component == 0 ? sample.First : component == 1 ? sample.Second : sample.Third) / (double)sample.Scale;
        // Each component is drawn as a polyline joining consecutive source columns.
        for (int component = 0; component < 3; component++)
        {
            var (b, g, r) = colors[component];
            int previousX = Column(0), previousY = Row(Level(inspectionRow.Sample(0), component));
            for (int x = 1; x < frame.Width; x++)
            {
                int plotX = Column(x), plotY = Row(Level(inspectionRow.Sample(x), component));
                Raster.Line(pixels, width, height, previousX, previousY, plotX, plotY, b, g, r, 200);
                (previousX, previousY) = (plotX, plotY);
            }
        }
        var selectedSample = inspectionRow.Sample(column);
        string names = yuv ? "Y′/Cb/Cr" : "R/G/B";
        Raster.Text(pixels, width, height, left, preview.Height + 8, FormattableString.Invariant(
            $"Line {line} · {frame.PixelFormat} · {(selected.RgbLine ? "RGB normalized" : "native codes")} · {(selected.AfterLut ? "after" : "before")} source LUT"));
        Raster.Text(pixels, width, height, left, preview.Height + 24, selected.RgbLine
            ? FormattableString.Invariant($"X {column} · R {selectedSample.Red * 100:0.00}% G {selectedSample.Green * 100:0.00}% B {selectedSample.Blue * 100:0.00}%")
            : FormattableString.Invariant($"X {column} · {names} {selectedSample.First} / {selectedSample.Second} / {selectedSample.Third} of {selectedSample.Scale}"));

        static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
    }

    /// <summary>
    /// Draws the nits grid, the limit line, the header and the summary lines; transparent is set
    /// when the overlay is drawn over GPU output.
    /// </summary>
    private void DrawHdrGuides(VideoFrame frame, byte[] pixels, int width, int height,
        Settings selected, VideoTransferFunction transfer, double maximum,
        long over, long rails, long samples, bool transparent = false)
    {
        const int left = 55, right = 12, top = 36, bottom = 42;
        int plotLeft = left;
        int plotRight = width - right;
        int plotTop = top;
        int plotBottom = height - bottom;
        // Rows come from HdrPlotAxis.ReferenceRow with the same plot bottom and height that the
        // renderers use.
        int Y(double nits) => HdrPlotAxis.ReferenceRow(nits, plotBottom, plotBottom - plotTop);
        foreach (int nits in HdrGuideNits)
        {
            int y = Y(nits);
            gridIntensity.GridLine(pixels, width, height, plotLeft, y, plotRight, y, transparent);
            gridIntensity.Text(pixels, width, height, 2, y - 5,
                nits.ToString(CultureInfo.InvariantCulture), transparent: transparent);
        }
        Raster.Line(pixels, width, height, plotLeft, Y(selected.Limit), plotRight,
            Y(selected.Limit), 60, 180, 255, 220, transparent);
        Raster.Text(pixels, width, height, 10, 8,
            $"{transfer} · nits (log axis) · {(selected.AfterLut ? "after" : "before")} " +
            $"source LUT" + (transfer == VideoTransferFunction.Hlg
                ? $" · {selected.HlgPeak:0} nit HLG reference display" : ""), transparent: transparent);
        // With no samples the percentage would divide by zero, so only a notice is shown.
        if (samples == 0)
        {
            Raster.Text(pixels, width, height, 10, height - 30, "No samples in selection", transparent: transparent);
            return;
        }
        // For example, 2,000 pixels over the limit out of 2,073,600 shows as 0.10%.
        Raster.Text(pixels, width, height, 10, height - 30,
            FormattableString.Invariant($"Max {maximum:0.0} nits · >{selected.Limit:0.0}: {over:N0} pixels ({100.0 * over / samples:0.00}%)"),
            transparent: transparent);
        Raster.Text(pixels, width, height, 10, height - 15,
            $"RGB at/above full scale: {rails:N0} pixels · values clamp for EOTF; inspect excursions in Video Level / Gamut",
            transparent: transparent);
    }

    /// <summary>
    /// Buffers kept between frames and reallocated only when their required length changes: map
    /// flags, column boundaries, per-worker rows and per-worker totals.
    /// </summary>
    private int[] violationFlags = [], violationColumns = [];
    private VideoInspectionRow[] violationRows = [];
    private ViolationStatistics[] violationBands = [];

    /// <summary>
    /// Draws a letterboxed, dimmed copy of the picture in the top area and colours each map cell
    /// that holds a violating source pixel, with the bottom 65 rows kept for four lines of text.
    /// </summary>
    private void RenderViolations(VideoFrame frame, byte[] pixels, int width, int height, Settings selected)
    {
        int mapHeight = height - 65;
        double aspect = frame.Width * frame.PixelAspectRatio / frame.Height;
        // The picture is fitted into the map area: at 640x360 the map is 295 rows high, and a 16:9
        // source becomes 524x295 with 58 columns on each side.
        int imageWidth = Math.Max(1, Math.Min(width, (int)(mapHeight * aspect)));
        int imageHeight = Math.Max(1, Math.Min(mapHeight, (int)(width / aspect)));
        int imageLeft = (width - imageWidth) / 2;
        int imageTop = (mapHeight - imageHeight) / 2;
        if (violationFlags.Length != width * mapHeight) violationFlags = new int[width * mapHeight];
        var flags = violationFlags;
        Array.Clear(flags);
        // One boundary more than source columns, so column x covers map columns columns[x] to
        // columns[x + 1].
        if (violationColumns.Length != frame.Width + 1) violationColumns = new int[frame.Width + 1];
        var columns = violationColumns;
        for (int column = 0; column < frame.Width; column++) columns[column] = column * imageWidth / frame.Width;
        columns[frame.Width] = imageWidth;
        var source = ChromaticityReference.Resolve(ChromaticityGamut.Source, frame.ColorSpace);
        var gamut = selected.Gamut switch
        {
            1 => ChromaticityGamut.DisplayP3,
            2 => ChromaticityGamut.Rec2020,
            3 => source,
            _ => ChromaticityGamut.Rec709
        };
        bool simd = UseSimd;
        bool masked = HasSampleMask;
        bool extendedRgb = ExtendedRgbReader.Supports(frame.PixelFormat);
        var kernel = new VideoInspectionKernel(frame.ColorSpace, frame.TransferFunction, 1000, source, gamut, simd);
        int partitions = Math.Min(imageHeight, frame.Height);
        // One worker for masks or frames under 921,600 samples; otherwise up to one per map row,
        // limited by the parallel maximum.
        int workers = masked || frame.SampleMask is not null || (long)frame.Width * frame.Height < 921_600
            ? 1 : Math.Min(partitions, ScopeParallel.MaxDegree);
        ViolationStatistics final;
        if (workers == 1)
            final = Statistics(inspectionRow, 0, frame.Height);
        else
        {
            // Worker 0 reuses inspectionRow; the rows and band array are rebuilt only when the
            // worker count changes.
            if (violationRows.Length != workers)
            {
                violationRows = [inspectionRow, .. Enumerable.Range(1, workers - 1).Select(_ => new VideoInspectionRow())];
                violationBands = new ViolationStatistics[workers];
            }
            // Each worker writes only its own slot, and the slots are merged in band order after
            // the loop.
            Parallel.For(0, workers, ScopeParallel.Options, worker =>
                violationBands[worker] = Statistics(violationRows[worker],
                    Bound(worker), Bound(worker + 1)));
            final = violationBands[0];
            for (int worker = 1; worker < workers; worker++) final = final.Append(violationBands[worker]);
        }

        // Splits source rows at the first row of a map row, so no two bands write the same map
        // row: for 2160 source rows, a 295-row image and 8 workers, band 1 starts at ceil(36 *
        // 2160 / 295) = 264, the first source row drawn on map row 36.
        int Bound(int band) => (int)(((long)(partitions * band / workers) * frame.Height + partitions - 1) / partitions);
        // Reads and analyzes each source row in its range, counts violations over the included
        // samples, and writes flags and preview colour into the map cells covered by each source
        // pixel.
        ViolationStatistics Statistics(VideoInspectionRow workspace, int start, int end)
        {
            var image = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
            var input = frame.PixelMemory.Span;
            long codes = 0, rgb = 0, gamut = 0, samples = 0;
            double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
            int excursion = 0, worstCode = 0;

            for (int y = start; y < end; y++)
            {
                int top = y * imageHeight / frame.Height;
                int bottom = (y + 1) * imageHeight / frame.Height;
                // A source row that covers no map row of its own still marks map row top, so its
                // violations are not lost.
                int previewRows = Math.Max(top + 1, bottom);
                var packed = input.Slice(y * frame.RowBytes, frame.RowBytes);
                if (extendedRgb) workspace.ReadViolationRgb(frame, packed, simd);
                else workspace.Read(frame, packed, simd, false);
                kernel.Analyze(
                    workspace, frame.Width, false, selected.RgbTolerance,
                    frame.SampleMask, SampleMask, y, false);
                for (int x = 0; x < frame.Width; x++)
                {
                    var sample = workspace.Sample(x);
                    bool illegal = false, outside = false, outsideGamut = false;
                    if (!masked || IncludesSample(x, y))
                    {
                        samples++;
                        // YUV code limits are 16..235 for luma and 16..240 for chroma, multiplied
                        // by 4 when the scale is 1023 (64..940 and 64..960).
                        if (sample.Yuv)
                        {
                            int codeMultiplier = sample.Scale == 1023 ? 4 : 1;
                            VideoSignalLevelAnalysis.IncludeCode(sample.First,
                                16 * codeMultiplier, 235 * codeMultiplier, ref excursion, ref worstCode);
                            VideoSignalLevelAnalysis.IncludeCode(sample.Second,
                                16 * codeMultiplier, 240 * codeMultiplier, ref excursion, ref worstCode);
                            VideoSignalLevelAnalysis.IncludeCode(sample.Third,
                                16 * codeMultiplier, 240 * codeMultiplier, ref excursion, ref worstCode);
                        }
                        double minimumRgb = sample.MinimumRgb, maximumRgb = sample.MaximumRgb;
                        illegal = sample.IllegalCodes;
                        // With legal-range RGB required, RGB formats are checked against 16..235
                        // scaled by bit depth: 16-bit (scale 65535) gives 4096..60160, 12-bit
                        // gives 256..3760 and 10-bit gives 64..940; extended RGB formats other
                        // than Gbrp16 use the value-based test.
                        if (!sample.Yuv && selected.RgbLegal)
                        {
                            if (extendedRgb && frame.PixelFormat != VideoPixelFormat.Gbrp16)
                                illegal = VideoInspectionAnalysis.IllegalExtendedRgb(minimumRgb, maximumRgb);
                            else
                            {
                                int codeMultiplier = sample.Scale == ushort.MaxValue ? 256
                                    : sample.Scale == 4095 ? 16 : sample.Scale == 1023 ? 4 : 1;
                                illegal = Math.Min(sample.First, Math.Min(sample.Second, sample.Third)) < 16 * codeMultiplier ||
                                    Math.Max(sample.First, Math.Max(sample.Second, sample.Third)) > 235 * codeMultiplier;
                            }
                        }
                        // Values are flagged beyond -tolerance and 1 + tolerance; the small
                        // epsilon keeps a value exactly at the edge from being flagged by
                        // rounding.
                        outside = minimumRgb < -selected.RgbTolerance - 1e-9 || maximumRgb > 1 + selected.RgbTolerance + 1e-9;
                        outsideGamut = workspace.Outside[x] != 0;
                        if (illegal) codes++;
                        if (outside) rgb++;
                        if (outsideGamut) gamut++;
                        minimum = Math.Min(minimum, minimumRgb);
                        maximum = Math.Max(maximum, maximumRgb);
                    }

                    int left = columns[x], right = columns[x + 1];
                    // Bits 1, 2 and 4 mark illegal codes, RGB excursions and out-of-gamut samples;
                    // they are OR-ed into the map cell.
                    int flagBits = (illegal ? 1 : 0) | (outside ? 2 : 0) | (outsideGamut ? 4 : 0);
                    // A source pixel draws preview colour only when it covers at least one map row
                    // and one map column; pixels that share a cell with others only add flags.
                    bool previewPixel = top < bottom && left < right;
                    if (flagBits == 0 && !previewPixel) continue;

                    // Preview colour is the pixel clamped to 0..1 and scaled to at most 70 of 255,
                    // packed as an opaque little-endian BGRA word.
                    uint preview = previewPixel
                        ? (uint)(unchecked((int)0xff_00_00_00) | (byte)(Math.Clamp(sample.Blue, 0, 1) * 70) |
                            ((byte)(Math.Clamp(sample.Green, 0, 1) * 70) << 8) |
                            ((byte)(Math.Clamp(sample.Red, 0, 1) * 70) << 16))
                        : 0;
                    int fillRight = Math.Max(left + 1, right);
                    for (int fillY = top; fillY < previewRows; fillY++)
                        for (int fillX = left; fillX < fillRight; fillX++)
                        {
                            int target = (fillY + imageTop) * width + fillX + imageLeft;
                            if (flagBits != 0) flags[target] |= flagBits;
                            if (previewPixel) image[target] = preview;
                        }
                }
            }

            return new(codes, rgb, gamut, samples, minimum, maximum, excursion, worstCode);
        }

        // Colours flagged cells over the preview by priority: red for illegal codes, then yellow
        // for RGB excursions, then magenta for out-of-gamut.
        var output = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
        for (int pixel = 0; pixel < flags.Length; pixel++)
        {
            int flag = flags[pixel];
            if (flag != 0)
                output[pixel] = (flag & 1) != 0 ? 0xFF_FF_32_32 : (flag & 2) != 0 ? 0xFF_FF_E6_19 : 0xFF_E6_3C_E6;
        }
        // Only whole-frame results are published; a masked selection would not describe the
        // frame's levels.
        if (!masked)
            SharedVideoSignalMeasurements.Publish(frame, new VideoSignalLevels(
                final.Minimum, final.Maximum, final.Excursion, final.WorstCode));
        DrawViolationGuides(frame, pixels, width, height, selected, gamut,
            final.Codes, final.Rgb, final.Gamut, final.Minimum, final.Maximum, final.Samples);
    }
    /// <summary>
    /// Writes the four summary lines into the 65-row strip under the map; it draws no flags itself.
    /// </summary>
    private static void DrawViolationGuides(VideoFrame frame, byte[] pixels, int width, int height, Settings selected,
        ChromaticityGamut target, long codes, long rgb, long gamut, double minimum, double maximum, long samples,
        bool transparent = false)
    {
        if (samples == 0)
        {
            Raster.Text(pixels, width, height, 8, height - 57, "No samples in selection", transparent: transparent);
            return;
        }
        Raster.Text(pixels, width, height, 8, height - 57,
            $"Red: illegal codes {codes:N0} · Yellow: RGB excursions {rgb:N0} · Magenta: outside {target} {gamut:N0}",
            transparent: transparent);
        Raster.Text(pixels, width, height, 8, height - 40,
            FormattableString.Invariant($"RGB min/max: {minimum * 100:0.00}% / {maximum * 100:0.00}% · checked {samples:N0} pixels"),
            transparent: transparent);
        Raster.Text(pixels, width, height, 8, height - 23,
            $"{frame.PixelFormat} · {frame.ColorSpace}/{frame.TransferFunction} · RGB tol. {selected.RgbTolerance * 100d:0.##}% · {(selected.AfterLut ? "after" : "before")} LUT",
            transparent: transparent);
        Raster.Text(pixels, width, height, 8, height - 9,
            "Map priority: illegal codes, RGB excursions, target gamut. Any violating source pixel marks its display cell.", transparent: transparent);
    }

    /// <summary>
    /// Hover text for a position given as a fraction of the surface, scaled to the clamped raster
    /// size that Render uses. HDR reports the column and luminance under the cursor; Line and
    /// Violations report the source pixel under it.
    /// </summary>
    protected override string FormatGraphHover(Point position, VideoFrame frame)
    {
        var rasterSize = OutputSurface.DisplayPixelSize;
        int rasterWidth = Math.Clamp(rasterSize.Width, 320, 1280);
        int rasterHeight = Math.Clamp(rasterSize.Height, 180, 720);
        double x = position.X * rasterWidth, y = position.Y * rasterHeight;
        int sourceX, sourceY;
        string subject = "Pixel · ";
        if (display == VideoInspectionDisplay.Hdr)
        {
            if (Volatile.Read(ref this.settings).Transfer == 0 &&
                frame.TransferFunction is not (VideoTransferFunction.Pq or VideoTransferFunction.Hlg))
                return "";
            // Inside the plot only, using the HDR margins 55, 12, 36 and 42.
            if (x is < 55 || x > rasterWidth - 12 || y is < 36 || y > rasterHeight - 42) return "";
            // The inverse of the column map: the plot width is rasterWidth - 67 (55 + 12).
            int hoveredColumn = Math.Clamp((int)Math.Round((x - 55) / (rasterWidth - 67) * (frame.Width - 1)),
                0, frame.Width - 1);
            // The inverse of the log axis over the plot height rasterHeight - 78 (36 + 42): on a
            // 720-row raster, y 378 gives 10001^(300 / 642) - 1 ≈ 73 nits.
            double hoveredAxis = Math.Pow(10001, (rasterHeight - 42 - y) /
                (rasterHeight - 78)) - 1;
            return FormattableString.Invariant(
                $"Cursor · X:{hoveredColumn} Luminance:{hoveredAxis:0.00} nits");
        }
        subject = "Pixel · ";
        if (display == VideoInspectionDisplay.Line)
        {
            var selected = Volatile.Read(ref settings);
            if (MapLineSelection(new(x, y), new(rasterWidth, rasterHeight), rasterWidth,
                rasterHeight, frame.Width, frame.Height, frame.DisplayAspectRatio,
                selected.PreviewFraction) is not { } selection) return "";
            // A column-only result comes from the plot area, so the pointer must also lie inside
            // the plot bounds and the label names the scanline.
            if (selection.SourceY is null)
            {
                if (x < rasterWidth * .06 || x > rasterWidth * .98 ||
                    y < rasterHeight * selected.PreviewFraction + 32 || y > rasterHeight - 24)
                    return "";
                subject = "Scanline sample · ";
            }
            sourceX = selection.SourceX;
            // Without a picked line, the hover reads the currently selected line.
            sourceY = Math.Clamp(selection.SourceY ?? selected.Y, 0, frame.Height - 1);
        }
        else
        {
            // Recomputes the violation map's letterbox from the 65-row text strip and the frame
            // aspect to find which source pixel lies under the cursor.
            int top = rasterHeight - 65;
            int previewWidth = Math.Max(1, Math.Min(rasterWidth, (int)(top *
                frame.DisplayAspectRatio)));
            int previewHeight = Math.Max(1, Math.Min(top, (int)(rasterWidth /
                frame.DisplayAspectRatio)));
            int left = (rasterWidth - previewWidth) / 2, insightTop = (top - previewHeight) / 2;
            if (x < left || x >= left + previewWidth || y < insightTop || y >= insightTop + previewHeight) return "";
            sourceX = Math.Clamp((int)((x - left) / previewWidth * frame.Width), 0, frame.Width - 1);
            sourceY = Math.Clamp((int)((y - insightTop) / previewHeight * frame.Height), 0, frame.Height - 1);
        }
        // The inspector frame is disposed in the finally block on every return path, including the
        // empty one.
        var analysis = AcquireInspectorFrame();
        try
        {
            if (analysis is null) return "";
            if (analysis.SampleMask is not null && !analysis.SampleMask.Includes(sourceX, sourceY))
                return "Outside selection";
            return subject + VideoPreviewView.FormatHoverSample(PointInspectorSample.Read(
                analysis, sourceX, sourceY, 1));
        }
        finally { analysis?.Dispose(); }
    }

    /// <summary>
    /// In Line mode the selected row, clamped to the frame, is highlighted.
    /// </summary>
    protected override int? HighlightSampleRow(VideoFrame frame) =>
        display == VideoInspectionDisplay.Line
            ? Math.Clamp(Volatile.Read(ref settings).Y, 0, frame.Height - 1) : null;

    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y) =>
        CaptureSampleProjection(frame)?.Invoke(x, y) ?? [];

    /// <summary>
    /// Builds a projection from source pixels to points on the reference plane, capturing one
    /// settings snapshot for all calls; Violations has no plane and returns null.
    /// </summary>
    protected override Func<int, int, IEnumerable<Point>>? CaptureSampleProjection(VideoFrame frame)
    {
        var plane = ReferencePlanes.FirstOrDefault();
        if (plane is null) return null;
        var selected = Volatile.Read(ref settings);
        return (x, y) =>
        {
            // Pixels outside the frame's sample mask project to nothing.
            if (frame.SampleMask is not null && !frame.SampleMask.Includes(x, y)) return [];
            var sample = VideoInspectionAnalysis.Read(frame, frame.Pixels.Slice(
                y * frame.RowBytes, frame.RowBytes), x, display == VideoInspectionDisplay.Hdr);
            // Source column as percent of picture width, so column 1919 of 1920 lands at 100.
            double sourceX = x * 100.0 / Math.Max(1, frame.Width - 1);
            if (display == VideoInspectionDisplay.Hdr)
            {
                // Keep the same unsupported-range decision surfaced by the scope.
                VideoTransferFunction guideTransfer = selected.Transfer == 1 ? VideoTransferFunction.Pq
                    : selected.Transfer == 2 ? VideoTransferFunction.Hlg : frame.TransferFunction;
                if (guideTransfer is not (VideoTransferFunction.Pq or VideoTransferFunction.Hlg)) return [];
                double nits = VideoInspectionAnalysis.Nits(sample, frame.ColorSpace,
                    guideTransfer, selected.HlgPeak, VideoInspectionAnalysis.LightTable(guideTransfer));
                return new[] { plane.Project(new(sourceX, nits)) };
            }
            // In Line mode only the selected line projects, giving three points that match the
            // plotted components and their -25%..125% clamp.
            if (y != Math.Clamp(selected.Y, 0, frame.Height - 1)) return [];
            double first = selected.RgbLine ? sample.Red : (double)sample.First / sample.Scale;
            double second = selected.RgbLine ? sample.Green : (double)sample.Second / sample.Scale;
            double third = selected.RgbLine ? sample.Blue : (double)sample.Third / sample.Scale;
            return new[]
            {
                plane.Project(new(sourceX, Math.Clamp(first, -.25, 1.25) * 100)),
                plane.Project(new(sourceX, Math.Clamp(second, -.25, 1.25) * 100)),
                plane.Project(new(sourceX, Math.Clamp(third, -.25, 1.25) * 100))
            };
        };
    }
}
