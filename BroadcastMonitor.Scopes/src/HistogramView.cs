/*
 * Builds a histogram scope that counts, for each video frame, how many samples fall at each signal
 * level in each lane, then rasterizes those counts as bars into a rented BGRA frame. Render picks
 * a GPU density path for plain single-channel modes at full range, and otherwise runs CPU
 * accumulation. Accumulate sends each frame to a reader chosen by pixel format, mode, mask and
 * highlight; every reader splits rows across per-worker histograms, which MergeWorkerHistograms
 * sums before DrawGrid and DrawHistogram paint the buffer. Hue-based modes also fill a
 * hue-by-saturation table so each hue bar can be painted in saturation bands. Each render leaves a
 * HoverHistogram snapshot that becomes the displayed one in OnFramePresented, and the hover text,
 * inspector points and region highlight read their counts from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

// Histogram scope: signal level on one axis, sample population on the other.
// Population is drawn linearly or as log1p of the bin count; one bin is one level step.
internal sealed class HistogramView : RealtimeScopeView, IChannelInspection, IScopeControls
{
    /// <summary>
    /// Candidate modes after edition filtering; the constructor guarantees at least one entry, and
    /// modes[0] is the default and the fallback for unknown ids.
    /// </summary>
    private readonly IWaveformMode[] modes;
    private readonly StackPanel options = new();
    private readonly ComboBox modeSelector;
    private readonly ComboBox layoutSelector;
    private readonly ComboBox orientationSelector;
    /// <summary>
    /// True when the Horizontal orientation is chosen: signal level then runs bottom to top and bar
    /// length grows to the right, so bins follow height instead of width.
    /// </summary>
    private bool horizontalBars;
    private readonly ScopeGridIntensity gridIntensity = new();
    private readonly ChannelInspection channelInspection = new();
    private readonly CheckBox gridToggle;
    private readonly CheckBox backgroundToggle;
    private bool colorBackground;
    private readonly ToggleButton countScale;
    /// <summary>
    /// Starts true to match the count-scale toggle, which is created checked; the Checked and
    /// Unchecked handlers keep the two in step afterwards.
    /// </summary>
    private bool logarithmicCounts = true;
    private readonly TraceWidth traceWidth = new();
    private readonly CheckBox resolutionToggle;
    private bool gridEnabled = true;
    private bool nativeResolution = true;
    private readonly Slider intensitySlider;
    private readonly TextBlock intensityReadout;
    /// <summary>
    /// Trace intensity in percent, 0 to 300 as limited by the slider and by RestoreSettings;
    /// DrawHistogram turns it into the bar alpha.
    /// </summary>
    private int traceIntensity = 100;
    /// <summary>
    /// Points at the writable buffer of the frame rented by the current RenderGraph call; every
    /// drawing helper writes into it, so it is only valid during that render.
    /// </summary>
    private byte[] pixels = Array.Empty<byte>();
    private IWaveformMode mode;
    private ParadeLayout layout = ParadeLayout.Tiled;
    /// <summary>
    /// Maps a level and its scale to a bin index; RenderGraph configures the bin count each frame,
    /// and the accumulators set the level scale they feed it.
    /// </summary>
    private readonly HistogramBinLookup binLookup = new();
    /// <summary>
    /// 0 shows the whole level range; any other value shows one third of it. For 1 the bins come
    /// from the top third, for 2 from the middle third, and for any other value from the bottom
    /// third. The bin count is tripled so the visible third still fills the lane.
    /// </summary>
    private int renderRange;
    /// <summary>
    /// Merged counts as [plane][bin]; MergeWorkerHistograms overwrites it after each accumulation,
    /// and the hover snapshot keeps clones of it.
    /// </summary>
    private long[][] histogram = Array.Empty<long[]>();
    /// <summary>
    /// Per-worker counts as [worker][plane][bin]. Each parallel worker writes only its own slice,
    /// so accumulation needs no locking; its length also fixes how many workers every Parallel.For
    /// below uses.
    /// </summary>
    private long[][][] workerHistograms = Array.Empty<long[][]>();
    // Allows the planar 16-bit RGB shortcut to be switched off so that the general path is used.
    internal bool UsePlanarRgbBins { get; set; } = true;
    /// <summary>
    /// Flattened bins×256 table of hue bin by saturation step. Length 0 means the current mode does
    /// not use hue bands, and every reader and DrawHistogram test for that.
    /// </summary>
    private long[] hueSaturations = Array.Empty<long>();
    /// <summary>
    /// Same layout as hueSaturations but counts only highlighted pixels; it stays empty unless a
    /// highlight is active for the render.
    /// </summary>
    private long[] selectedHueSaturations = Array.Empty<long>();
    /// <summary>
    /// Per-worker hue-saturation tables, summed into hueSaturations by MergeHueSaturations once
    /// accumulation ends.
    /// </summary>
    private long[][] workerHueSaturations = Array.Empty<long[]>();
    private long[][] workerSelectedHueSaturations = Array.Empty<long[]>();
    /// <summary>
    /// Non-null only while a highlight region applies to the current render. Its per-worker arrays
    /// are indexed plane * bins + bin, mirroring the histogram planes.
    /// </summary>
    private AnalysisTraceHighlight? histogramHighlight;

    /// <summary>
    /// The parameterless constructor delegates with a fixed edition, so which modes appear depends
    /// on what EditionPolicy allows for that edition.
    /// </summary>
    public HistogramView() : this(ProductEdition.Syrono)
    {
    }

    public HistogramView(ProductEdition edition)
    {
        // Starts from the standard waveform modes plus the HSV histogram, drops the colorized and
        // hue-width variants, then keeps only ids the edition permits.
        modes = WaveformModes.Create().Append(new HsvHistogramMode()).Where(candidate => candidate is not ColorizedLuminanceWaveformMode and not ColorizedLumaWaveformMode and not HueWidthWaveformMode and not ColorizedHueWaveformMode and not ColorizedSaturationWaveformMode && EditionPolicy.AllowsMode(edition, candidate.Id)).ToArray();
        // Failing here lets the rest of the class index modes[0] without checking for an empty
        // list.
        if (modes.Length == 0) throw new InvalidOperationException("Histogram requires a licensed edition.");
        mode = modes[0];
        // SelectedIndex 0 matches mode = modes[0] above, so field and selector agree before any
        // SelectionChanged has fired.
        modeSelector = new ComboBox { ItemsSource = modes, DisplayMemberPath = nameof(IWaveformMode.DisplayName), SelectedIndex = 0, Width = 190,
            ToolTip = "Y/R/G/B: linear light · Primed channels: encoded signal · Cb/Cr: centered −0.5 to +0.5 · RGB Lightness: encoded midpoint · RGB Max / Value: maximum component · RGB Chroma: max-min · Chroma Magnitude: sqrt(Cb²+Cr²) · HSV uses bounded RGB; neutral hue is 0°." };
        // Starts on the Tiled entry to match the layout field's default. It stays disabled until
        // the mode handler sees a mode with more than one lane.
        layoutSelector = new ComboBox
        {
            ItemsSource = new[]
            {
                new LayoutOption(ParadeLayout.Overlay, "Combined"),
                new LayoutOption(ParadeLayout.Tiled, "Horizontal"),
                new LayoutOption(ParadeLayout.Vertical, "Vertical")
            },
            DisplayMemberPath = nameof(LayoutOption.Name),
            SelectedIndex = 1,
            Width = 105,
            IsEnabled = false
        };
        // Selection changes only update fields; the next render reads them, so nothing is redrawn
        // here.
        modeSelector.SelectionChanged += (_, _) =>
        {
            mode = (IWaveformMode)modeSelector.SelectedItem;
            layoutSelector.IsEnabled = mode.LaneCount > 1;
        };
        // The layout field takes the enum value carried by the chosen LayoutOption, not the text
        // shown.
        layoutSelector.SelectionChanged += (_, _) => layout = ((LayoutOption)layoutSelector.SelectedItem).Value;
        orientationSelector = new ComboBox { ItemsSource = new[] { "Vertical", "Horizontal" }, SelectedIndex = 0,
            ToolTip = "Bar orientation · Horizontal places high signal levels at the top and low levels at the bottom; bars grow to the right" };
        // Index 1 is the "Horizontal" entry of the items array; any other index means vertical
        // bars.
        orientationSelector.SelectionChanged += (_, _) => horizontalBars = orientationSelector.SelectedIndex == 1;
        // The trailing true creates the toggle checked, matching logarithmicCounts' initial value.
        countScale = ScopeToolbarIcons.CreateLogToggle("Logarithmic count scale",
            "Count scale: on = logarithmic, off = linear. Log reveals small populations; signal levels stay linear.", true);
        countScale.Checked += (_, _) => logarithmicCounts = true;
        countScale.Unchecked += (_, _) => logarithmicCounts = false;
        gridToggle = new CheckBox { Content = "Grid", IsChecked = true };
        gridToggle.Checked += (_, _) => gridEnabled = true;
        gridToggle.Unchecked += (_, _) => gridEnabled = false;
        backgroundToggle = new CheckBox { Content = "Color background", IsChecked = false,
            ToolTip = "Dim reference colors along the signal-level axis; these colors are guides, not measured populations" };
        backgroundToggle.Checked += (_, _) => colorBackground = true;
        backgroundToggle.Unchecked += (_, _) => colorBackground = false;
        resolutionToggle = new CheckBox { Content = "Full input resolution", IsChecked = true };
        resolutionToggle.Checked += (_, _) => nativeResolution = true;
        resolutionToggle.Unchecked += (_, _) => nativeResolution = false;
        // The 0 to 300 range here is the same bound RestoreSettings clamps to.
        intensitySlider = new Slider { Minimum = 0, Maximum = 300, Value = 100, Width = 120, TickFrequency = 10,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new(5, 0, 3, 0) };
        intensityReadout = new TextBlock { Text = "100%", Width = 42, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(181, 181, 181)), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        intensitySlider.ValueChanged += (_, _) =>
        {
            // The slider gives a double, so the value is rounded to a whole percent before it is
            // stored and shown.
            traceIntensity = (int)Math.Round(intensitySlider.Value);
            intensityReadout.Text = $"{traceIntensity}%";
        };
        options.Children.Add(ScopeOptionsLayout.Section("Display",
            ScopeOptionsLayout.Row("Orientation", orientationSelector), ScopeOptionsLayout.Row("Layout", layoutSelector),
            ScopeOptionsLayout.ToggleRow("Count scale", countScale), gridToggle, backgroundToggle));
        options.Children.Add(ScopeOptionsLayout.Section("Trace", gridIntensity.Control,
            ScopeOptionsLayout.SliderRow("Intensity", intensitySlider, intensityReadout), traceContrast.Control));
        // Trace contrast feeds the alpha in DrawHistogram, so a change forces a new render instead
        // of waiting for the next frame.
        traceContrast.Changed += InvalidateRender;
        options.Children.Add(ScopeOptionsLayout.Section("Performance", resolutionToggle));
        ObserveRenderSettings(modeSelector, options);
        WheelShortcuts.Configure(intensitySlider, null, null, modeSelector, null);
        EnableGraphNavigation();
    }

    public override FrameworkElement PrimarySelector => modeSelector;
    public override FrameworkElement OptionsElement => options;

    protected override bool SupportsColorInspection => true;
    protected override bool SupportsRegionInspection => true;

    /// <summary>
    /// Channel inspection can override the user's mode and range; both are resolved again on every
    /// read, so a render and a later hover can disagree if inspection changes in between.
    /// </summary>
    private int InspectionRange => channelInspection.ToneRange(mode, modes);
    private IWaveformMode InspectionMode => channelInspection.Resolve(mode, modes);

    /// <summary>
    /// Luminance inspection is offered only if the filtered mode list still holds the "luminance"
    /// mode.
    /// </summary>
    public bool SupportsLuminanceInspection => modes.Any(option => option.Id == "luminance");

    public bool SupportsInspectionChannel(VideoChannelView channel) => ChannelInspection.Supports(modes, channel);

    public void SetChannelInspection(VideoChannelView? channel, bool monochrome, int range = 0,
        RgbChannels channels = RgbChannels.None, bool luminance = false)
    {
        // An unsupported channel is quietly turned into "no channel" instead of being rejected.
        if (channel.HasValue && !SupportsInspectionChannel(channel.Value)) channel = null;
        // The luminance request is masked by support, and a re-render is requested only when Set
        // reports that something changed.
        if (channelInspection.Set(channel, monochrome, range, channels, luminance && SupportsLuminanceInspection))
            InvalidateRender();
    }

    /// <summary>
    /// The inspection values are copied into locals now, so the deferred callback applies the state
    /// as it was at capture, even if inspection changes before the callback runs.
    /// </summary>
    public override ScopeOutputState CaptureOutputState()
    {
        VideoChannelView? channel = channelInspection.Channel;
        bool monochrome = channelInspection.Monochrome;
        bool luminance = channelInspection.Luminance;
        int range = channelInspection.Range;
        RgbChannels channels = channelInspection.Channels;
        return base.CaptureOutputState().Then(target =>
        {
            if (target is IChannelInspection inspection)
                inspection.SetChannelInspection(channel, monochrome, range, channels, luminance);
        }, Array.Empty<IDisposable>());
    }

    /// <summary>
    /// Unlike CaptureOutputState, this copies the live inspection state at once onto a target that
    /// supports it.
    /// </summary>
    public override void CopyOutputStateTo(IScopeView target)
    {
        base.CopyOutputStateTo(target);
        if (target is IChannelInspection inspection)
            inspection.SetChannelInspection(channelInspection.Channel, channelInspection.Monochrome,
                channelInspection.Range, channelInspection.Channels, channelInspection.Luminance);
    }

    /// <summary>
    /// Booleans are written with bool.ToString ("True"/"False"), which RestoreToggle reads back
    /// through bool.TryParse; orientation and count scale use words that RestoreSettings compares
    /// case-insensitively.
    /// </summary>
    public override IReadOnlyDictionary<string, string> CaptureSettings() => CaptureGraphNavigation(new Dictionary<string, string>()
    {
        ["mode"] = mode.Id,
        ["layout"] = layout.ToString(),
        ["orientation"] = horizontalBars ? "Horizontal" : "Vertical",
        ["grid"] = gridEnabled.ToString(),
        ["colorBackground"] = colorBackground.ToString(),
        ["countScale"] = logarithmicCounts ? "Logarithmic" : "Linear",
        ["fullInputResolution"] = nativeResolution.ToString(),
        ["traceWidth"] = traceWidth.Setting,
        ["gridIntensity"] = gridIntensity.Setting,
        ["traceContrast"] = traceContrast.Setting,
        ["traceIntensity"] = traceIntensity.ToString()
    });

    /// <summary>
    /// Restoring assigns the selectors and toggles instead of the fields, so their change handlers
    /// update the fields just as a user action would.
    /// </summary>
    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        gridIntensity.Restore(settings);
        traceContrast.Restore(settings);
        RestoreGraphNavigation(settings);
        traceWidth.Restore(settings);
        if (settings.TryGetValue("orientation", out var restoredOrientation))
            orientationSelector.SelectedIndex = restoredOrientation.Equals("Horizontal", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        if (settings.TryGetValue("mode", out var modeId))
        {
            // Colorized mode ids cannot be found in the list, because the constructor filters
            // those modes out, so each maps to its plain counterpart before the lookup.
            modeId = modeId switch
            {
                "luminance-color" => "luminance",
                "luma-color" => "luma",
                "rgb-color" => "rgb",
                "yrgb-color" => "yrgb",
                _ => modeId
            };
            // An id that matches no available mode, such as one the edition excludes, falls back
            // to the first mode.
            modeSelector.SelectedItem = modes.FirstOrDefault(x => x.Id == modeId) ?? modes[0];
        }
        // Text that does not parse leaves the layout unchanged; a parsed layout with no matching
        // option selects the first item, which is Combined.
        if (settings.TryGetValue("layout", out var layoutText) && ParadeLayouts.TryParse(layoutText, out var restoredLayout))
            layoutSelector.SelectedItem = layoutSelector.Items.Cast<LayoutOption>().FirstOrDefault(x => x.Value == restoredLayout) ?? layoutSelector.Items[0];
        // Any value other than "Logarithmic", compared case-insensitively, switches the count
        // scale to linear.
        if (settings.TryGetValue("countScale", out var restoredScale))
            countScale.IsChecked = restoredScale.Equals("Logarithmic", StringComparison.OrdinalIgnoreCase);
        RestoreToggle(settings, "grid", gridToggle);
        RestoreToggle(settings, "colorBackground", backgroundToggle);
        RestoreToggle(settings, "fullInputResolution", resolutionToggle);
        // Text that is not an integer is ignored; other values are clamped to the slider's 0 to
        // 300 range before being applied.
        if (settings.TryGetValue("traceIntensity", out var restoredIntensity) && int.TryParse(restoredIntensity, out var restoredIntensityPercent))
            intensitySlider.Value = Math.Clamp(restoredIntensityPercent, 0, 300);
    }

    protected override VideoPixelFormat? RequestedFormat => InspectionMode.RequiredFormat;

    /// <summary>
    /// Horizontal bars, non-vertical layouts and single-lane modes render straight into the target.
    /// Only vertical bars with a Vertical multi-lane layout go through the tiled render and the
    /// stack.
    /// </summary>
    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        int lanes = InspectionMode.LaneCount;
        if (horizontalBars) return RenderGraph(frame, targetWidth, targetHeight, layout);
        if (layout != ParadeLayout.Vertical || lanes <= 1) return RenderGraph(frame, targetWidth, targetHeight, layout);
        // A vertical-lane arrangement is composed from one horizontal-lane render that is then stacked.
        int outputWidth = Math.Max(1, targetWidth);
        int outputHeight = Math.Max(1, targetHeight);
        // Renders the lanes side by side, each the full output width, at one lane's share of the
        // height rounded up. For example, 600×400 with 3 lanes renders 1800×134 before stacking.
        // The checked multiply throws instead of wrapping on huge widths.
        using var stacked = RenderGraph(frame, checked(outputWidth * lanes), Math.Max(1, (outputHeight + lanes - 1) / lanes), ParadeLayout.Tiled);
        // The snapshot was made for the tiled render, so it is relabeled Vertical; otherwise the
        // hover and projection checks, which compare against the current layout, would reject it.
        if (preparedHoverHistogram is not null) preparedHoverHistogram = preparedHoverHistogram with { Layout = ParadeLayout.Vertical };
        // Stack rearranges the tiled lanes into rows of the requested output size; the using
        // disposes the intermediate frame once it has been copied.
        return ParadeLayouts.Stack(stacked, outputWidth, outputHeight, lanes);
    }

    private ScopeFrame RenderGraph(VideoFrame frame, int targetWidth, int targetHeight, ParadeLayout selectedLayout)
    {
        // Cleared first so each render path below installs its own snapshot, and no snapshot from
        // an earlier frame survives.
        preparedHoverHistogram = null;
        var selected = InspectionMode;
        renderRange = InspectionRange;
        // The count scale is read once, so the bars and the snapshot agree even if the toggle
        // flips during the render.
        bool logarithmic = logarithmicCounts;
        int width = Math.Max(1, targetWidth), height = Math.Max(1, targetHeight);
        // The rented frame owns the pixel buffer; RenderGraph hands it back to the caller, who
        // disposes it.
        var rented = ScopeFrame.Rent(width, height, 16.0 / 9.0, frame.Sequence, frame.Timestamp, frame.HasSignal,
            VideoColorSpace.Rec709, VideoTransferFunction.Srgb);
        pixels = rented.WritableBuffer;
        // Packs one opaque black pixel per uint across the visible area only; the checked multiply
        // guards the byte count against overflow before the span is taken.
        MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(0, checked(width * height * 4))).Fill(0xFF000000);
        // The reference colors go in before the grid and the bars, so both of those are drawn over
        // them.
        if (colorBackground) DrawColorBackground(selected, selectedLayout, width, height);
        // Single-channel component modes are drawn on the GPU when the density path is available.
        if (!horizontalBars && renderRange == 0 && GpuDensityAvailable
            && GpuTraceProcessor.SupportsDensity(frame) && GpuTraceProcessor.SupportsDensityTarget(width, height, true)
            && selected is ComponentWaveformMode component)
        {
            // The grid is drawn into the CPU buffer before the GPU trace is attached, so the trace
            // is composed with the grid already present.
            if (gridEnabled) DrawGrid(selected, selectedLayout, width, height);
            // GPU-drawn graphs keep no counts, so the snapshot records the sampling instead and
            // BuildGpuHoverPopulation recounts on first hover.
            PrepareGpuHoverHistogram(selected, selectedLayout, width, height);
            SetAnalysisTrace(rented, frame, new GpuTraceSettings(false, ChannelValueCalculator.NeedsLinear(component.Channel),
                false, logarithmic, false, nativeResolution, 1, traceIntensity, true, true, 0, 0, 0, traceWidth.Value, 0, 0,
                -1, 0, false, 0, false, 33, 67, (int)component.Channel, -1, false, false, false, false, null, 1.0, null,
                false, false, false, null, false, null, null, null, -1, 0));
            // The GPU path returns here, before any CPU bins are configured or accumulated.
            return rented;
        }
        // Luma and luminance use the same GPU density path.
        if (!horizontalBars && renderRange == 0
            && GpuDensityAvailable && GpuTraceProcessor.SupportsDensity(frame) && GpuTraceProcessor.SupportsDensityTarget(width, height, true)
            && (selected is LumaWaveformMode || selected is LuminanceWaveformMode))
        {
            if (gridEnabled) DrawGrid(selected, selectedLayout, width, height);
            PrepareGpuHoverHistogram(selected, selectedLayout, width, height);
            // Unlike the component path above, this passes the live logarithmicCounts field
            // instead of the value captured at the start of the render.
            SetAnalysisTrace(rented, frame, new GpuTraceSettings(false, selected is LuminanceWaveformMode, false, logarithmicCounts,
                false, nativeResolution, 1, traceIntensity, true, true, 0, 0, 0, traceWidth.Value, 0, 0, -1, 0, false, 0,
                false, 33, 67, -1, -1, false, false, false, false, null, 1.0, null, false, false, false, null,
                false, null, null, null, -1, 0));
            return rented;
        }
        // The bin count equals the length of the level axis for one lane. For example, a 960-wide
        // Overlay with 3 lanes gives 320 bins; horizontal bars in a Vertical layout 540 high with
        // 3 lanes give 180.
        int bins = horizontalBars
            ? (selectedLayout == ParadeLayout.Vertical ? Math.Max(1, height / selected.LaneCount) : height)
            : selectedLayout == ParadeLayout.Overlay ? Math.Max(1, width / selected.LaneCount)
            : width;
        // Tripling keeps one bin per pixel inside the zoomed third; for example, a 960-wide graph
        // uses 2880 bins and draws 960 of them.
        if (renderRange != 0) bins *= 3;
        // There are never more bins than distinct code values. An 8-bit frame 1920 wide gets 256
        // bins; depths above 16 bits are capped at 65536.
        bins = Math.Min(bins, 1 << Math.Min(frame.BitDepth, 16));
        binLookup.Configure(bins);
        // Native planar 16-bit RGB parades bin raw 16-bit samples, so the lookup is prepared for a
        // 65535 full scale.
        if (nativeResolution && frame.PixelFormat == VideoPixelFormat.Gbrp16 && selected is RgbParadeWaveformMode)
            binLookup.PrepareScale(65535);
        // Interleaved extended formats replace that scale with the one their pixel layout reports,
        // so the later call wins when both conditions hold.
        if (nativeResolution && (selected is RgbParadeWaveformMode or YCrCbParadeWaveformMode or SaturationWaveformMode)
            && ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat))
            binLookup.PrepareScale(VideoPixelLayoutInfo.Scale(frame.PixelFormat));
        // Each worker owns a disjoint row range and its own planes; they are merged in a fixed order.
        EnsureHistograms(selected.PlaneCount, bins);
        // The highlight is sized planes × bins per worker, matching the plane * bins + bin
        // indexing in AddHistogramSample and the generic loop.
        histogramHighlight = PrepareHighlight(frame, selected.PlaneCount * bins, workerHistograms.Length);
        // Must follow EnsureHistograms, because the per-worker hue tables are allocated from
        // workerHistograms.
        PrepareHueSaturations(selected, bins);
        Accumulate(frame, selected, bins, nativeResolution);
        // Highlight counts are merged after accumulation and before drawing, because DrawHistogram
        // mixes them into bar colors.
        histogramHighlight?.Merge();
        MergeWorkerHistograms(selected.PlaneCount, bins);
        MergeHueSaturations();
        // The snapshot holds clones, because the histogram arrays are reused and overwritten by
        // the next render while the displayed snapshot may still be read.
        preparedHoverHistogram = new HoverHistogram(selected.Id, renderRange, selectedLayout, horizontalBars,
            histogram.Select(plane => (long[])plane.Clone()).ToArray());
        if (gridEnabled) DrawGrid(selected, selectedLayout, width, height);
        DrawHistogram(selected, selectedLayout, width, height, bins, traceIntensity, logarithmic);
        // HSV labels depend on the layout: Overlay puts one label at each lane's left edge,
        // horizontal bars in a Vertical layout put one at each row's top, and every other case
        // uses one combined label.
        if (gridEnabled && selected.Id == "hsv")
        {
            if (selectedLayout == ParadeLayout.Overlay)
            {
                for (int lane = 0; lane < 3; lane++) Raster.Text(pixels, width, height,
                    lane * (width / 3) + 4, 4, HsvHistogramMode.LaneName(lane) + (lane == 0 ? " 0-360" : " 0-100%"), 1, false);
            }
            else if (horizontalBars && selectedLayout == ParadeLayout.Vertical) for (int lane = 0; lane < 3; lane++)
                Raster.Text(pixels, width, height, 4, lane * height / 3 + 4, HsvHistogramMode.LaneName(lane) + (lane == 0 ? " 0-360" : " 0-100%"), 1, false);
            else Raster.Text(pixels, width, height, 4, 4, "H 0-360 / S,V 0-100%", 1, false);
        }
        return rented;
    }

    /// <summary>
    /// Reallocates only when the plane count, bin count or worker count changes; otherwise it just
    /// zeroes the worker arrays. The merged histogram is not cleared, because the merge overwrites
    /// it starting from worker 0.
    /// </summary>
    private void EnsureHistograms(int planes, int bins)
    {
        // ScopeParallel.MaxDegree fixes the worker count, and every accumulator partitions its
        // rows by workerHistograms.Length, so the two always match.
        int workers = ScopeParallel.MaxDegree;
        if (histogram.Length != planes || histogram.Any(x => x.Length != bins))
            histogram = Enumerable.Range(0, planes).Select(_ => new long[bins]).ToArray();
        if (workerHistograms.Length != workers || workerHistograms.Any(worker => worker.Length != planes || worker.Any(x => x.Length != bins)))
            workerHistograms = Enumerable.Range(0, workers).Select(_ => Enumerable.Range(0, planes).Select(_ => new long[bins]).ToArray()).ToArray();
        else foreach (long[][] worker in workerHistograms) foreach (long[] plane in worker) Array.Clear(plane);
    }

    /// <summary>
    /// Adds weight to one bin and, for highlighted samples, mirrors it into that worker's highlight
    /// slot. The plane stride is taken from local[0].Length, which equals the bin count.
    /// </summary>
    private void AddHistogramSample(long[][] local, int worker, int plane, int bin, int weight, bool selected)
    {
        local[plane][bin] += weight;
        if (selected) histogramHighlight!.Workers[worker][plane * local[0].Length + bin] += weight;
    }

    /// <summary>
    /// Weighted-color modes sum the red, green and blue weights in planes 0 to 2 and a sample count
    /// in plane 3, so DrawHistogram can divide to get each bin's mean color. A highlighted sample
    /// is recolored so red and green take the maximum and blue drops to 0; for example, (200,50,10)
    /// becomes (200,200,0).
    /// </summary>
    private static void AddHistogramColor(long[][] local, int bin, int red, int green, int blue, bool selected)
    {
        if (selected)
        {
            red = green = Math.Max(red, Math.Max(green, blue));
            blue = 0;
        }
        local[0][bin] += red;
        local[1][bin] += green;
        local[2][bin] += blue;
        local[3][bin]++;
    }

    /// <summary>
    /// Highlighted samples go through AddHistogramSample so they also reach the highlight counts.
    /// Planes 0 and 1 get the maximum component, plane 2 gets nothing and plane 3 counts 1, which
    /// gives the same red-equals-green tint as AddHistogramColor.
    /// </summary>
    private void AddTrackedHsvHistogramColor(long[][] local, int worker, int bin, int red, int green, int blue, bool selected)
    {
        if (!selected)
        {
            AddHistogramColor(local, bin, red, green, blue, false);
            return;
        }
        int maximum = Math.Max(red, Math.Max(green, blue));
        AddHistogramSample(local, worker, 0, bin, maximum, true);
        AddHistogramSample(local, worker, 1, bin, maximum, true);
        AddHistogramSample(local, worker, 3, bin, 1, true);
    }

    /// <summary>
    /// Tries the specialised readers in a fixed order and uses the first whose format, mode, mask
    /// and highlight conditions hold; the generic per-sample loop at the end handles everything
    /// else. Moving a branch changes which reader wins when several could apply.
    /// </summary>
    private void Accumulate(VideoFrame frame, IWaveformMode selectedMode, int bins, bool native)
    {
        // Unmasked planar 16-bit RGB parades count straight from the three planes.
        if (UsePlanarRgbBins
            && native
            && frame.PixelFormat == VideoPixelFormat.Gbrp16
            && selectedMode is RgbParadeWaveformMode
            && !HasSampleMask
            && frame.SampleMask is null
            && SampleMask is null
            && histogramHighlight is null)
        { AccumulatePlanarRgb(frame); return; }
        // Component modes always return through AccumulateComponents, even when decimated or
        // masked.
        if (selectedMode is ComponentWaveformMode component)
        {
            AccumulateComponents(frame, component, bins, native);
            return;
        }
        // The native luminance reader handles highlights itself but has no mask test, so it
        // requires that no sample mask is in use.
        if (!HasSampleMask
            && native
            && (selectedMode is LuminanceWaveformMode or ColorizedLuminanceWaveformMode))
        {
            AccumulateLuminance(frame, selectedMode);
            return;
        }
        // The native V210 reader tracks neither masks nor highlights, so both must be absent; it
        // works with levels scaled to 1023.
        if (!HasSampleMask && histogramHighlight is null && native
            && selectedMode is LumaWaveformMode or YCrCbParadeWaveformMode or RgbParadeWaveformMode
                or ColorizedLumaWaveformMode or SaturationWaveformMode
            && frame.PixelFormat == VideoPixelFormat.V210)
        { AccumulateNativeV210(frame, selectedMode); return; }
        // The kind number selects how ScopeSampleVectors reads and groups samples; kinds below 3
        // count up to three level planes, while the others accumulate colors.
        int modeKind = ScopeSampleVectors.Kind(selectedMode);
        if (!HasSampleMask && native && ScopeSampleVectors.SupportsSimd(frame.PixelFormat, modeKind))
        { AccumulateNativeBatches(frame, selectedMode, modeKind); return; }
        // The masked fast path applies when the mask travels on the frame (HasSampleMask without a
        // SampleMask) and its 8-pixel block layout matches. Kinds 1 and 2 are parades; kinds 4 and
        // 5 take the HSV color path.
        if (HasSampleMask && SampleMask is null && native && modeKind is 1 or 2 or 4 or 5
            && ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat) && ScopeSampleVectors.SupportsSimd(frame.PixelFormat, modeKind)
            && SelectedRgbBlocks.Matches(frame, frame.SampleMask))
        { if (modeKind is 1 or 2) AccumulateSelectedParadeBatches(frame, frame.SampleMask!, modeKind == 1); else AccumulateSelectedHsvBatches(frame, selectedMode, modeKind, frame.SampleMask!); return; }
        // When not native, columns are decimated to about one sample per bin, starting in the
        // middle of each step. For example, a width of 3840 with 960 bins gives stepX 4 and firstX
        // 2.
        int stepX = native ? 1 : Math.Max(1, (frame.Width + bins - 1) / bins);
        // At most 540 rows are sampled when decimating. For example, a height of 2160 gives stepY
        // 4, firstY 2 and sampledRows (2160-1-2)/4+1 = 540.
        int maximumRows = Math.Max(1, Math.Min(frame.Height, 540));
        int stepY = native ? 1 : Math.Max(1, (frame.Height + maximumRows - 1) / maximumRows);
        int firstX = stepX / 2;
        int firstY = stepY / 2;
        // Counts the rows firstY, firstY+stepY, … that lie inside the frame, and is 0 when the
        // first row already falls past the bottom.
        int sampledRows = firstY >= frame.Height ? 0 : (frame.Height - 1 - firstY) / stepY + 1;
        // Luma with SIMD support and interleaved extended input goes through the extended
        // component reader; only a frame-carried mask whose blocks match is allowed.
        if (selectedMode is LumaWaveformMode && stepX == 1 && LuminanceTransform.IsSimdSupported
            && ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat) && SampleMask is null
            && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, frame.SampleMask)))
        {
            // The extended reader produces levels scaled to 32768, so the lookup scale must be set
            // before it runs.
            binLookup.PrepareScale(32768);
            AccumulateExtendedComponentRows(frame, selectedMode, null, stepY, sampledRows,
                HasSampleMask ? frame.SampleMask : null);
            return;
        }
        // HSV reads its own three levels through AccumulateHsvRows, which handles decimation, a
        // frame-carried mask and highlights.
        if (selectedMode is HsvHistogramMode && SampleMask is null
            && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, frame.SampleMask)))
        {
            AccumulateHsvRows(frame, bins, stepX, stepY, sampledRows, HasSampleMask ? frame.SampleMask : null);
            return;
        }
        // Generic fallback: each worker takes rows [w·N/W, (w+1)·N/W) of the N sampled rows. For
        // example, with 540 rows and 8 workers, worker 0 covers rows 0 to 66.
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            int firstRow = (worker * sampledRows) / workerHistograms.Length;
            int lastRow = ((worker + 1) * sampledRows) / workerHistograms.Length;
            for (int row = firstRow; row < lastRow; row++)
            {
                int y = firstY + row * stepY;
                for (int x = firstX; x < frame.Width; x += stepX)
                {
                    // The base-class sample filter is checked for each pixel here, which is slower
                    // than the block-wise mask walks above but works for any mask.
                    if (!IncludesSample(x, y)) continue;
                    int count = selectedMode.ReadSamples(frame, x, y, samples);
                    // Weighted-color modes weight a highlighted bin by the largest of the first
                    // three sample weights; other modes use a fixed 255.
                    int weight = selectedMode.UsesWeightedColor ? Math.Max(samples[0].Weight, Math.Max(samples[1].Weight, samples[2].Weight)) : 255;
                    bool selected = histogramHighlight?.Includes(x, y) == true;
                    if (hueSaturations.Length != 0)
                    {
                        // For HSV the saturation step is the second sample's level rescaled to 0
                        // to 255; for example, level 16384 of 32768 gives 127. Other hue modes use
                        // the maximum weight instead.
                        int saturationWeight = selectedMode is HsvHistogramMode ? (int)(samples[1].Level * 255L / samples[1].Scale) : weight;
                        AddHueSaturation(worker, binLookup.GetBin(samples[0].Level, samples[0].Scale), saturationWeight, selected);
                    }
                    for (int index = 0; index < count; index++)
                    {
                        var sample = samples[index];
                        int bin = binLookup.GetBin(sample.Level, sample.Scale);
                        int binWeight = sample.Weight;
                        // Highlighted weighted-color samples are recolored like AddHistogramColor:
                        // lanes 0 and 1 get the maximum weight and lane 2 gets 0.
                        if (selected && selectedMode.UsesWeightedColor && sample.Lane < 3) binWeight = sample.Lane == 2 ? 0 : weight;
                        local[sample.Lane][bin] += binWeight;
                        if (selected) histogramHighlight!.Workers[worker][sample.Lane * bins + bin] += binWeight;
                    }
                }
            }
        });
    }

    /// <summary>
    /// Bins one component level per pixel, taken from RGB or, for native YUV channels, from the
    /// frame directly. Levels are on a 32768 scale, and a SIMD row reader is used when available.
    /// </summary>
    private void AccumulateComponents(VideoFrame frame, ComponentWaveformMode mode, int bins, bool native)
    {
        var calculator = ComponentWaveformMode.Prepare(frame);
        var transform = calculator.Transform;
        // Extrema channels read RGB unclamped, so values outside the nominal range keep their
        // excursions instead of being clipped.
        bool excursions = ChannelValueCalculator.IsExtrema(mode.Channel);
        // For native-YUV channels on UYVY or V210, RGB reading is skipped and Add passes zeros,
        // leaving mode.Level to get the level from the frame and position.
        bool directYuv = ChannelValueCalculator.IsNativeYuv(mode.Channel)
            && frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        binLookup.PrepareScale(32768);
        int stepX = native ? 1 : Math.Max(1, (frame.Width + bins - 1) / bins);
        int maximumRows = Math.Max(1, Math.Min(frame.Height, 540));
        int stepY = native ? 1 : Math.Max(1, (frame.Height + maximumRows - 1) / maximumRows);
        int firstX = stepX / 2;
        int firstY = stepY / 2;
        int sampledRows = firstY >= frame.Height ? 0 : (frame.Height - 1 - firstY) / stepY + 1;
        var mask = HasSampleMask ? frame.SampleMask : null;
        // Full-resolution input in an interleaved extended format, with a supported channel and a
        // matching frame-carried mask or none, is handed to the extended-row reader instead.
        if (stepX == 1 && LuminanceTransform.IsSimdSupported && ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat)
            && ComponentExtendedLevels.Supports(mode.Channel) && SampleMask is null
            && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, mask)))
        {
            AccumulateExtendedComponentRows(frame, mode, calculator, stepY, sampledRows, mask);
            return;
        }
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            // Applies the sample filter, bins the level on the 32768 scale and counts it once in
            // plane 0, together with the highlight when the pixel is selected.
            void Add(int x, int y, int red, int green, int blue)
            {
                if (!IncludesSample(x, y)) return;
                int bin = binLookup.GetBin(mode.Level(calculator, frame, x, y, red, green, blue), 32768);
                AddHistogramSample(local, worker, 0, bin, 1, histogramHighlight?.Includes(x, y) ?? false);
            }
            int firstRow = (worker * sampledRows) / workerHistograms.Length;
            int lastRow = ((worker + 1) * sampledRows) / workerHistograms.Length;
            for (int row = firstRow; row < lastRow; row++)
            {
                int y = firstY + row * stepY;
                ReadOnlySpan<byte> source = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                int x = firstX;
                // SIMD batches run only at full resolution; V210 decodes one six-pixel group at a
                // time, and other formats decode eight pixels.
                if (native && !directYuv && LuminanceTransform.SupportsSimd(frame.PixelFormat))
                {
                    int batch = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
                    // The batch loop stops before a partial batch, so the scalar loop below
                    // finishes the last pixels of the row.
                    for (; x <= frame.Width - batch; x += batch)
                    {
                        Vector256<int> red, green, blue;
                        // V210 batches are addressed by group index, so pixel x maps to group x /
                        // 6.
                        if (batch == 6) transform.ReadV210Rgb(source, x / 6, out red, out green, out blue, excursions);
                        else transform.ReadEightRgb(source, x, frame.PixelFormat, out red, out green, out blue, excursions);
                        for (int lane = 0; lane < batch; lane++)
                            Add(x + lane, y, red.GetElement(lane), green.GetElement(lane), blue.GetElement(lane));
                    }
                }
                // Handles the tail after the SIMD batches, or every sampled column when the batch
                // path does not apply.
                for (; x < frame.Width; x += stepX)
                {
                    int red = 0, green = 0, blue = 0;
                    if (!directYuv)
                    {
                        if (excursions) transform.ReadRgbUnclamped(frame, source, x, frame.PixelFormat, out red, out green, out blue);
                        else transform.ReadRgb(frame, source, x, frame.PixelFormat, out red, out green, out blue);
                    }
                    Add(x, y, red, green, blue);
                }
            }
        });
    }

    /// <summary>
    /// Reads component or luma levels eight pixels at a time on a 32768 scale, falling back to a
    /// scalar read for row tails and sparse mask blocks.
    /// </summary>
    private void AccumulateExtendedComponentRows(VideoFrame frame, IWaveformMode mode, ChannelValueCalculator? calculator,
        int stepY, int sampledRows, VideoSampleMask? mask)
    {
        // A mask that selects no pixels leaves all worker histograms at zero.
        if (mask?.IncludedPixels == 0L) return;
        // Non-component callers (the luma path in Accumulate) are treated as the Luma channel.
        PlotChannel channel = mode is ComponentWaveformMode component ? component.Channel : PlotChannel.Luma;
        // Channels plotted in linear light get a code-to-linear table for the frame's transfer
        // function; the others pass null.
        int[]? linear = ChannelValueCalculator.NeedsLinear(channel) ? ScopeCalculations.LinearCodeTable(frame.TransferFunction, 32768) : null;
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            void Add(int x, int y, int level) =>
                AddHistogramSample(local, worker, 0, binLookup.GetBin(level, 32768), 1, histogramHighlight?.Includes(x, y) ?? false);
            // Walks the set bits of the lane mask from lowest to highest, clearing one at a time.
            // For example, 0b1010_0001 visits lanes 0, 5 and 7.
            void AddBatch(ReadOnlySpan<byte> row, int x, int y, uint lanes)
            {
                var levels = ComponentExtendedLevels.Read(row, x, frame.PixelFormat, channel, linear, calculator);
                for (; lanes != 0; lanes &= lanes - 1)
                {
                    int lane = BitOperations.TrailingZeroCount(lanes);
                    Add(x + lane, y, levels.GetElement(lane));
                }
            }
            void AddScalar(ReadOnlySpan<byte> row, int x, int y) =>
                Add(x, y, ComponentExtendedLevels.ReadScalar(frame, row, x, y, mode, calculator));
            int firstRow = (worker * sampledRows) / workerHistograms.Length;
            int lastRow = ((worker + 1) * sampledRows) / workerHistograms.Length;
            for (int row = firstRow; row < lastRow; row++)
            {
                // Uses the same centered row position as firstY + row * stepY in the other
                // readers.
                int y = stepY / 2 + row * stepY;
                ReadOnlySpan<byte> source = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                // Without a mask every row is read in full blocks of eight with all lanes set, and
                // the last width % 8 pixels are read one by one.
                if (mask is null)
                {
                    int x = 0;
                    for (; x <= frame.Width - 8; x += 8) AddBatch(source, x, y, 0xFFu);
                    for (; x < frame.Width; x++) AddScalar(source, x, y);
                    continue;
                }
                var blocks = new SelectedRgbBlocks(mask, y);
                while (blocks.MoveNext(out int start, out uint lanes))
                {
                    // A batch read is used only when all eight pixels fit in the row and more than
                    // one lane is set; single-pixel blocks and blocks at the row end take the
                    // scalar read.
                    if (start <= frame.Width - 8 && !BitOperations.IsPow2(lanes))
                    {
                        AddBatch(source, start, y, lanes);
                        continue;
                    }
                    for (; lanes != 0; lanes &= lanes - 1)
                        AddScalar(source, start + BitOperations.TrailingZeroCount(lanes), y);
                }
            }
        });
    }

    /// <summary>
    /// Bins hue, saturation and value, each 0 to 65535, into planes 0, 1 and 2, and records each
    /// hue bin's saturation step for the banded hue bar.
    /// </summary>
    private void AccumulateHsvRows(VideoFrame frame, int bins, int stepX, int stepY, int sampledRows, VideoSampleMask? mask)
    {
        if (mask?.IncludedPixels == 0L) return;
        // Maps 0 to 65535 onto bins 0 to bins-1. The product can exceed int range, but it never
        // exceeds 65535², which fits in 32 unsigned bits, so the uint reinterpretation gives the
        // exact value. For example, with 256 bins, hue 32768 gives 32768*255/65535 = 127.
        uint intervals = (uint)(bins - 1);
        // Eight-wide HSV reads need full resolution, AVX2 and an interleaved extended format;
        // every other case reads pixels one at a time.
        bool batches = stepX == 1 && Avx2.IsSupported && ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat);
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            void Add(int x, int y, int hue, int saturation, int value)
            {
                bool selected = histogramHighlight?.Includes(x, y) ?? false;
                int hueBin = (int)((uint)(hue * (int)intervals) / 65535u);
                // Dividing by 257 maps saturation 0 to 65535 exactly onto the 256 saturation steps
                // (65535 / 257 = 255).
                AddHueSaturation(worker, hueBin, saturation / 257, selected);
                AddHistogramSample(local, worker, 0, hueBin, 1, selected);
                AddHistogramSample(local, worker, 1, (int)((uint)(saturation * (int)intervals) / 65535u), 1, selected);
                AddHistogramSample(local, worker, 2, (int)((uint)(value * (int)intervals) / 65535u), 1, selected);
            }
            void AddScalar(ReadOnlySpan<byte> row, int x, int y)
            {
                var (hue, saturation, value) = HsvHistogramMode.ReadLevels(frame, row, x);
                Add(x, y, hue, saturation, value);
            }
            void AddBatch(ReadOnlySpan<byte> row, int x, int y, uint lanes)
            {
                HsvHistogramSimd.ReadExtended(row, x, frame.PixelFormat, out var hue, out var saturation, out var value);
                for (; lanes != 0; lanes &= lanes - 1)
                {
                    int lane = BitOperations.TrailingZeroCount(lanes);
                    Add(x + lane, y, hue.GetElement(lane), saturation.GetElement(lane), value.GetElement(lane));
                }
            }
            int firstRow = (worker * sampledRows) / workerHistograms.Length;
            int lastRow = ((worker + 1) * sampledRows) / workerHistograms.Length;
            for (int row = firstRow; row < lastRow; row++)
            {
                int y = stepY / 2 + row * stepY;
                ReadOnlySpan<byte> source = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                if (batches)
                {
                    if (mask is null)
                    {
                        int x = 0;
                        for (; x <= frame.Width - 8; x += 8) AddBatch(source, x, y, 0xFFu);
                        for (; x < frame.Width; x++) AddScalar(source, x, y);
                        continue;
                    }
                    var blocks = new SelectedRgbBlocks(mask, y);
                    while (blocks.MoveNext(out int start, out uint lanes))
                    {
                        if (start <= frame.Width - 8 && !BitOperations.IsPow2(lanes))
                        {
                            AddBatch(source, start, y, lanes);
                            continue;
                        }
                        for (; lanes != 0; lanes &= lanes - 1)
                            AddScalar(source, start + BitOperations.TrailingZeroCount(lanes), y);
                    }
                }
                else if (mask is not null && stepX == 1)
                {
                    var words = mask.Words.Slice(y * mask.WordsPerRow, mask.WordsPerRow);
                    for (int word = 0; word < words.Length; word++)
                    {
                        // Each word covers 32 pixels, so word n starts at pixel n * 32.
                        int start = word << 5;
                        uint bits = words[word];
                        // A fully set word skips the bit walk and reads all 32 pixels in order.
                        if (bits == uint.MaxValue)
                        {
                            for (int x = start; x < start + 32; x++) AddScalar(source, x, y);
                            continue;
                        }
                        for (; bits != 0; bits &= bits - 1)
                            AddScalar(source, start + BitOperations.TrailingZeroCount(bits), y);
                    }
                }
                else
                {
                    // Decimated sampling tests each centered column against the mask, or reads
                    // every one when there is no mask.
                    for (int x = stepX / 2; x < frame.Width; x += stepX)
                        if (mask?.Includes(x, y) ?? true) AddScalar(source, x, y);
                }
            }
        });
    }

    /// <summary>
    /// Bins plotted luminance on a 32768 scale at full resolution. Non-colorized modes can reuse a
    /// shared cached float luminance plane; colorized modes read RGB to also accumulate bin colors.
    /// </summary>
    private void AccumulateLuminance(VideoFrame frame, IWaveformMode mode)
    {
        var transform = LuminanceTransform.For(frame, false);
        binLookup.PrepareScale(32768);
        bool color = mode is ColorizedLuminanceWaveformMode;
        bool brightness = mode is ColorizedLuminanceWaveformMode { ApplyLumaBrightness: true };
        // The cache is tried only for the non-colorized mode, which needs levels alone; the using
        // releases the lease after Parallel.For has finished.
        using var lease = color ? null : SharedFloatLuminance.TryAcquire(frame);
        var cached = lease?.Value;
        // When the cache supplies levels, the pixel memory is not needed, so it stays default and
        // is never sliced.
        ReadOnlyMemory<byte> memory = cached is not null ? default : frame.PixelMemory;
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            // There is no decimation here, so rows are split across workers over the full frame
            // height.
            int firstRow = worker * frame.Height / workerHistograms.Length;
            int lastRow = (worker + 1) * frame.Height / workerHistograms.Length;
            for (int y = firstRow; y < lastRow; y++)
            {
                if (cached is not null)
                {
                    var cachedLevels = cached.Row(y);
                    for (int x = 0; x < frame.Width; x++)
                        AddHistogramSample(local, worker, 0, binLookup.GetBin(cachedLevels[x], 32768), 1, histogramHighlight?.Includes(x, y) ?? false);
                    continue;
                }
                ReadOnlySpan<byte> row = memory.Span.Slice(y * frame.RowBytes, frame.RowBytes);
                int position = 0;
                if (LuminanceTransform.SupportsSimd(frame.PixelFormat))
                {
                    int batch = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
                    // V210 groups may run past the width, and the lane bound below clips the last
                    // group. Eight-wide reads stop at width - 7 so the whole batch fits. For
                    // example, a width of 1280 in V210 ends with a group at 1278 that contributes
                    // two pixels.
                    int limit = batch == 6 ? frame.Width : frame.Width - 7;
                    while (position < limit)
                    {
                        Vector256<int> red, green, blue;
                        var levels = batch == 6
                            ? transform.ReadV210PlotBatch(row, position / 6, out red, out green, out blue)
                            : transform.ReadEightPlotBatch(row, position, frame.PixelFormat, out red, out green, out blue);
                        for (int lane = 0; lane < Math.Min(batch, frame.Width - position); lane++)
                            AddLuminance(local, samples, 32768, color, brightness, levels.GetElement(lane), red.GetElement(lane),
                                green.GetElement(lane), blue.GetElement(lane), worker, histogramHighlight?.Includes(position + lane, y) ?? false);
                        position += batch;
                    }
                }
                for (; position < frame.Width; position++)
                {
                    transform.ReadRgb(frame, row, position, frame.PixelFormat, out int red, out int green, out int blue);
                    AddLuminance(local, samples, 32768, color, brightness, transform.PlotLuminance(red, green, blue),
                        red, green, blue, worker, histogramHighlight?.Includes(position, y) ?? false);
                }
            }
        });
    }

    /// <summary>
    /// Non-colorized input adds one count for the level's bin. Colorized input gets per-channel
    /// weights from WriteSamples and adds them as a weighted color with a sample count.
    /// </summary>
    private void AddLuminance(long[][] local, Span<WaveformSample> samples, int scale, bool color, bool brightness,
        int level, int r, int g, int b, int worker, bool selected)
    {
        int bin = binLookup.GetBin(level, scale);
        if (!color)
        {
            AddHistogramSample(local, worker, 0, bin, 1, selected);
            return;
        }
        ColorizedLumaWaveformMode.WriteSamples(r, g, b, level, scale, brightness, samples);
        AddHistogramColor(local, bin, samples[0].Weight, samples[1].Weight, samples[2].Weight, selected);
    }

    /// <summary>
    /// Reads eight pixels (six for V210) per batch through ScopeSampleVectors and bins them by
    /// kind, falling back to mode.ReadSamples for the pixels left at each row's end.
    /// </summary>
    private void AccumulateNativeBatches(VideoFrame frame, IWaveformMode mode, int kind)
    {
        var transform = LuminanceTransform.For(frame, false);
        int batch = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
        bool brightness = mode is ColorizedLumaWaveformMode { ApplyLumaBrightness: true };
        // Highlight-aware HSV color tracking is needed only for kinds 4 and 5, on a format the
        // extended reader supports, while a highlight is active.
        bool trackHsvHighlight = kind is 4 or 5 && ExtendedRgbReader.Supports(frame.PixelFormat) && histogramHighlight is not null;
        var memory = frame.PixelMemory;
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            int firstRow = worker * frame.Height / workerHistograms.Length;
            int lastRow = (worker + 1) * frame.Height / workerHistograms.Length;
            for (int y = firstRow; y < lastRow; y++)
            {
                ReadOnlySpan<byte> row = memory.Span.Slice(y * frame.RowBytes, frame.RowBytes);
                int x = 0;
                for (; x <= frame.Width - batch; x += batch)
                {
                    var vectors = ScopeSampleVectors.Read(row, x, frame.PixelFormat, transform, kind, brightness);
                    for (int lane = 0; lane < batch; lane++)
                    {
                        // The first vector is binned against its own scale; the second and third
                        // share the other scale.
                        int bin = binLookup.GetBin(vectors.A.GetElement(lane), vectors.FirstScale);
                        bool selected = histogramHighlight?.Includes(x + lane, y) ?? false;
                        // Kind 4 also records a saturation proxy, the maximum of the three color
                        // components, for the banded hue drawing.
                        if (kind == 4)
                            AddHueSaturation(worker, bin, Math.Max(vectors.R.GetElement(lane),
                                Math.Max(vectors.G.GetElement(lane), vectors.Blue.GetElement(lane))), selected);
                        // Kinds 0 to 2 count levels: kind 0 fills one plane, kinds 1 and 2 fill
                        // three. Larger kinds add color weights into one bin.
                        if (kind < 3)
                        {
                            AddHistogramSample(local, worker, 0, bin, 1, selected);
                            if (kind > 0)
                            {
                                AddHistogramSample(local, worker, 1, binLookup.GetBin(vectors.B.GetElement(lane), vectors.Scale), 1, selected);
                                AddHistogramSample(local, worker, 2, binLookup.GetBin(vectors.C.GetElement(lane), vectors.Scale), 1, selected);
                            }
                        }
                        else if (trackHsvHighlight)
                            AddTrackedHsvHistogramColor(local, worker, bin, vectors.R.GetElement(lane), vectors.G.GetElement(lane),
                                vectors.Blue.GetElement(lane), selected);
                        else
                            AddHistogramColor(local, bin, vectors.R.GetElement(lane), vectors.G.GetElement(lane),
                                vectors.Blue.GetElement(lane), selected);
                    }
                }
                // The row tail goes through the mode's own sample reader, so its results follow
                // the same plane and weight rules as the batch path.
                for (; x < frame.Width; x++)
                {
                    int count = mode.ReadSamples(frame, x, y, samples);
                    bool selected = histogramHighlight?.Includes(x, y) ?? false;
                    if (kind == 4)
                        AddHueSaturation(worker, binLookup.GetBin(samples[0].Level, samples[0].Scale),
                            Math.Max(samples[0].Weight, Math.Max(samples[1].Weight, samples[2].Weight)), selected);
                    if (trackHsvHighlight)
                        AddTrackedHsvHistogramColor(local, worker, binLookup.GetBin(samples[0].Level, samples[0].Scale),
                            samples[0].Weight, samples[1].Weight, samples[2].Weight, selected);
                    else if (mode.UsesWeightedColor)
                        AddHistogramColor(local, binLookup.GetBin(samples[0].Level, samples[0].Scale),
                            samples[0].Weight, samples[1].Weight, samples[2].Weight, selected);
                    else
                        for (int index = 0; index < count; index++)
                            AddHistogramSample(local, worker, samples[index].Lane,
                                binLookup.GetBin(samples[index].Level, samples[index].Scale), samples[index].Weight, selected);
                }
            }
        });
    }

    /// <summary>
    /// Gbrp16 keeps three full planes in the order green, blue, red, each RowBytes × Height bytes
    /// long. Every raw 16-bit sample indexes the precomputed Unsigned16Bins table straight to its
    /// bin.
    /// </summary>
    private void AccumulatePlanarRgb(VideoFrame frame)
    {
        // The checked multiply makes an oversized frame throw instead of producing a wrapped plane
        // offset.
        int plane = checked(frame.RowBytes * frame.Height);
        int[] bins = binLookup.Unsigned16Bins;
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            int firstRow = worker * frame.Height / workerHistograms.Length;
            int lastRow = (worker + 1) * frame.Height / workerHistograms.Length;
            for (int y = firstRow; y < lastRow; y++)
            {
                int offset = y * frame.RowBytes;
                ReadOnlySpan<byte> greenPlane = frame.Pixels.Slice(offset, frame.Width * 2);
                ReadOnlySpan<byte> bluePlane = frame.Pixels.Slice(plane + offset, frame.Width * 2);
                ReadOnlySpan<byte> redPlane = frame.Pixels.Slice(2 * plane + offset, frame.Width * 2);
                int x = 0;
                // One 64-bit little-endian read yields four samples, lowest 16 bits first;
                // shifting by 16 after each lane exposes the next one.
                for (; x <= frame.Width - 4; x += 4)
                {
                    ulong red = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(redPlane.Slice(x * 2));
                    ulong green = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(greenPlane.Slice(x * 2));
                    ulong blue = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bluePlane.Slice(x * 2));
                    for (int lane = 0; lane < 4; lane++)
                    {
                        local[0][bins[(int)(red & 0xFFFF)]]++;
                        local[1][bins[(int)(green & 0xFFFF)]]++;
                        local[2][bins[(int)(blue & 0xFFFF)]]++;
                        red >>= 16;
                        green >>= 16;
                        blue >>= 16;
                    }
                }
                // Pixels left after the four-sample blocks are read one 16-bit sample at a time.
                for (; x < frame.Width; x++)
                {
                    local[0][bins[System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(redPlane.Slice(x * 2))]]++;
                    local[1][bins[System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(greenPlane.Slice(x * 2))]]++;
                    local[2][bins[System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bluePlane.Slice(x * 2))]]++;
                }
            }
        });
    }

    /// <summary>
    /// Masked HSV-color accumulation over 8-pixel mask blocks: dense blocks use one vector read,
    /// and sparse or edge blocks read each set pixel through the mode.
    /// </summary>
    private void AccumulateSelectedHsvBatches(VideoFrame frame, IWaveformMode mode, int kind, VideoSampleMask mask)
    {
        // An empty mask contributes nothing, so the parallel pass is skipped.
        if (mask.IncludedPixels == 0L) return;
        var transform = LuminanceTransform.For(frame, false);
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            void Add(int x, int y, int level, int scale, int red, int green, int blue)
            {
                int bin = binLookup.GetBin(level, scale);
                bool selected = histogramHighlight?.Includes(x, y) ?? false;
                // As in the batch path, kind 4 records the maximum component as the saturation
                // step of the hue bin.
                if (kind == 4) AddHueSaturation(worker, bin, Math.Max(red, Math.Max(green, blue)), selected);
                AddTrackedHsvHistogramColor(local, worker, bin, red, green, blue, selected);
            }
            int firstRow = worker * frame.Height / workerHistograms.Length;
            int lastRow = (worker + 1) * frame.Height / workerHistograms.Length;
            for (int y = firstRow; y < lastRow; y++)
            {
                ReadOnlySpan<byte> row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                var blocks = new SelectedRgbBlocks(mask, y);
                while (blocks.MoveNext(out int start, out uint lanes))
                {
                    if (start <= frame.Width - 8 && !BitOperations.IsPow2(lanes))
                    {
                        var vectors = ScopeSampleVectors.Read(row, start, frame.PixelFormat, transform, kind, false);
                        for (; lanes != 0; lanes &= lanes - 1)
                        {
                            int lane = BitOperations.TrailingZeroCount(lanes);
                            Add(start + lane, y, vectors.A.GetElement(lane), vectors.FirstScale, vectors.R.GetElement(lane),
                                vectors.G.GetElement(lane), vectors.Blue.GetElement(lane));
                        }
                        continue;
                    }
                    for (; lanes != 0; lanes &= lanes - 1)
                    {
                        int x = start + BitOperations.TrailingZeroCount(lanes);
                        mode.ReadSamples(frame, x, y, samples);
                        Add(x, y, samples[0].Level, samples[0].Scale, samples[0].Weight, samples[1].Weight, samples[2].Weight);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Masked parade accumulation: three levels per pixel on a 32768 scale, from YCrCb or RGB
    /// depending on yCrCb, counted into planes 0 to 2.
    /// </summary>
    private void AccumulateSelectedParadeBatches(VideoFrame frame, VideoSampleMask mask, bool yCrCb)
    {
        if (mask.IncludedPixels == 0L) return;
        // Float BGRA and 16-bit BGRA need different nominal RGB readers in the batch path.
        bool isFloat = frame.PixelFormat == VideoPixelFormat.BgraFloat;
        var memory = frame.PixelMemory;
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            void Add(int x, int y, int level0, int level1, int level2)
            {
                bool selected = histogramHighlight?.Includes(x, y) ?? false;
                AddHistogramSample(local, worker, 0, binLookup.GetBin(level0, 32768), 1, selected);
                AddHistogramSample(local, worker, 1, binLookup.GetBin(level1, 32768), 1, selected);
                AddHistogramSample(local, worker, 2, binLookup.GetBin(level2, 32768), 1, selected);
            }
            // The vectors are declared once per worker and overwritten by each batch read.
            Vector256<int> firstLevels = default, secondLevels = default, thirdLevels = default;
            int firstRow = worker * frame.Height / workerHistograms.Length;
            int lastRow = (worker + 1) * frame.Height / workerHistograms.Length;
            for (int y = firstRow; y < lastRow; y++)
            {
                ReadOnlySpan<byte> row = memory.Span.Slice(y * frame.RowBytes, frame.RowBytes);
                var blocks = new SelectedRgbBlocks(mask, y);
                while (blocks.MoveNext(out int start, out uint lanes))
                {
                    if (start <= frame.Width - 8 && !BitOperations.IsPow2(lanes))
                    {
                        if (yCrCb) ScopeSampleVectors.ReadExtendedYCrCb(row, start, frame.PixelFormat, out firstLevels, out secondLevels, out thirdLevels);
                        else if (isFloat) PackedRgbSimd.ReadFloatNominal(row, start, out firstLevels, out secondLevels, out thirdLevels);
                        else PackedRgbSimd.ReadBgra16Nominal(row, start, out firstLevels, out secondLevels, out thirdLevels);
                        for (; lanes != 0; lanes &= lanes - 1)
                        {
                            int lane = BitOperations.TrailingZeroCount(lanes);
                            Add(start + lane, y, firstLevels.GetElement(lane), secondLevels.GetElement(lane), thirdLevels.GetElement(lane));
                        }
                        continue;
                    }
                    for (; lanes != 0; lanes &= lanes - 1)
                    {
                        int x = start + BitOperations.TrailingZeroCount(lanes);
                        int first, second, third;
                        // Per-pixel reads for sparse or edge blocks take the scalar counterparts
                        // of the three batch readers.
                        if (yCrCb) ComponentReader.YCrCbTraceNative(frame, x, y, out first, out second, out third, out _);
                        else ExtendedRgbReader.ReadLevels(frame, row, x, frame.PixelFormat, out first, out second, out third);
                        Add(x, y, first, second, third);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Decodes V210 directly. Kinds 0 and 1 bin Y or Y/Cr/Cb straight from the 10-bit codes; the
    /// other kinds convert to 10-bit RGB with fixed-point coefficients first. The kind numbers here
    /// are this method's own mapping.
    /// </summary>
    private void AccumulateNativeV210(VideoFrame frame, IWaveformMode selectedMode)
    {
        int modeKind = selectedMode is LumaWaveformMode ? 0 : selectedMode is YCrCbParadeWaveformMode ? 1
            : selectedMode is RgbParadeWaveformMode ? 2 : selectedMode is ColorizedLumaWaveformMode ? 3
            : selectedMode is HueWaveformMode ? 4 : 5;
        // Coefficients are held as Q16 fixed point, so products are later rounded by adding 32768
        // and shifting right 16.
        const int coefficientScale = 1 << 16;
        // Stretches the 10-bit video luma span of 876 codes (64 to 940) to 0 to 1023: round(1023 ×
        // 65536 / 876) = 76533.
        int yMultiplier = (int)Math.Round(1023.0 * coefficientScale / 876.0);
        (double rCrVideo, double gCbVideo, double gCrVideo, double bCbVideo) = frame.ColorSpace switch
        { VideoColorSpace.Rec601 => (1.402, -0.344136, -0.714136, 1.772),
          VideoColorSpace.Rec2020 => (1.4746, -0.164553, -0.571353, 1.8814),
          _ => (1.5748, -0.1873, -0.4681, 1.8556) };
        // The tuple holds the YCbCr-to-RGB coefficients for BT.601, BT.2020, and BT.709 as
        // default. Each is rescaled from the 896-code chroma span to 1023 and to Q16; for example,
        // BT.709's 1.5748 becomes 117835.
        int rCrMultiplier = (int)Math.Round(rCrVideo * 1023.0 / 896.0 * coefficientScale);
        int gCbMultiplier = (int)Math.Round(gCbVideo * 1023.0 / 896.0 * coefficientScale);
        int gCrMultiplier = (int)Math.Round(gCrVideo * 1023.0 / 896.0 * coefficientScale);
        int bCbMultiplier = (int)Math.Round(bCbVideo * 1023.0 / 896.0 * coefficientScale);
        bool applyBrightness = selectedMode is ColorizedLumaWaveformMode { ApplyLumaBrightness: true };
        // Six pixels per group, rounded up; for example, width 1280 gives 214 groups, and the last
        // group holds only pixels 1278 and 1279.
        int groups = (frame.Width + 5) / 6;
        Parallel.For(0, workerHistograms.Length, ScopeParallel.Options, worker =>
        {
            var local = workerHistograms[worker];
            int firstRow = worker * frame.Height / workerHistograms.Length;
            int lastRow = (worker + 1) * frame.Height / workerHistograms.Length;
            var data = frame.Pixels;
            for (int row = firstRow; row < lastRow; row++)
            {
                for (int group = 0; group < groups; group++)
                {
                    // Each V210 group occupies 16 bytes, or four 32-bit words.
                    int offset = row * frame.RowBytes + group * 16;
                    uint word0 = ReadWord(data, offset), word1 = ReadWord(data, offset + 4), word2 = ReadWord(data, offset + 8),
                        word3 = ReadWord(data, offset + 12);
                    int x0 = group * 6;
                    // The SIMD conversion is used only for kinds that need RGB; kinds 0 and 1 take
                    // the scalar switch, which does not convert.
                    if (ScopeColorSimd.IsSupported && modeKind >= 2)
                    {
                        ScopeColorSimd.V210(word0, word1, word2, word3, yMultiplier, rCrMultiplier,
                            gCbMultiplier, gCrMultiplier, bCbMultiplier,
                            out var levels, out var red, out var green, out var blue);
                        // The last group of a row can hold fewer than six pixels, so lanes past
                        // the width are skipped.
                        for (int lane = 0; lane < Math.Min(6, frame.Width - x0); lane++) AccumulateRgbSample(local, modeKind,
                            levels.GetElement(lane), red.GetElement(lane), green.GetElement(lane), blue.GetElement(lane),
                            applyBrightness);
                        continue;
                    }
                    // A 16-byte V210 group holds six pixels; chroma is shared by each pixel pair.
                    for (int lane = 0; lane < 6 && x0 + lane < frame.Width; lane++)
                    {
                        int yy, cb, cr;
                        // Each word packs 10-bit fields at bits 0, 10 and 20. Pixels 0 and 1 share
                        // chroma from word0, pixels 2 and 3 from word1 and word2, and pixels 4 and
                        // 5 from word2 and word3.
                        switch (lane)
                        {
                            case 0: yy = Ten(word0 >> 10); cb = Ten(word0); cr = Ten(word0 >> 20); break;
                            case 1: yy = Ten(word1); cb = Ten(word0); cr = Ten(word0 >> 20); break;
                            case 2: yy = Ten(word1 >> 20); cb = Ten(word1 >> 10); cr = Ten(word2); break;
                            case 3: yy = Ten(word2 >> 10); cb = Ten(word1 >> 10); cr = Ten(word2); break;
                            case 4: yy = Ten(word3); cb = Ten(word2 >> 20); cr = Ten(word3 >> 10); break;
                            default: yy = Ten(word3 >> 20); cb = Ten(word2 >> 20); cr = Ten(word3 >> 10); break;
                        }
                        AccumulateV210Sample(local, modeKind, yy, cb, cr,
                            yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier, applyBrightness);
                    }
                }
            }
        });
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void AccumulateV210Sample(long[][] local, int modeKind, int yy, int cb, int cr, int yMultiplier,
        int rCrMultiplier, int gCbMultiplier, int gCrMultiplier, int bCbMultiplier, bool applyBrightness)
    {
        // Every kind bins luma on the 1023 code scale.
        int yBin = binLookup.GetBin(yy, 1023);
        if (modeKind == 0) { local[0][yBin]++; return; }
        // YCrCb parades order their planes Y, Cr, Cb.
        if (modeKind == 1) { local[0][yBin]++; local[1][binLookup.GetBin(cr, 1023)]++; local[2][binLookup.GetBin(cb, 1023)]++; return; }
        // Luma is offset by the 64 black code and scaled, and chroma is centered on 512. Since +
        // binds tighter than >>, the rounding bias and the shift apply to the whole sum. For
        // example, Y 940 with neutral chroma gives (876·76533 + 32768) >> 16 = 1023.
        int yt = (yy - 64) * yMultiplier;
        int Cb = cb - 512, Cr = cr - 512;
        int red = Math.Clamp(yt + Cr * rCrMultiplier + 32768 >> 16, 0, 1023);
        int green = Math.Clamp(yt + Cb * gCbMultiplier + Cr * gCrMultiplier + 32768 >> 16, 0, 1023);
        int blue = Math.Clamp(yt + Cb * bCbMultiplier + 32768 >> 16, 0, 1023);
        AccumulateRgbSample(local, modeKind, yy, red, green, blue, applyBrightness);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void AccumulateRgbSample(long[][] local, int modeKind, int yy, int red, int green, int blue,
        bool applyBrightness)
    {
        // RGB parades count each of the three components in its own plane on the 1023 scale.
        if (modeKind == 2)
        {
            local[0][binLookup.GetBin(red, 1023)]++;
            local[1][binLookup.GetBin(green, 1023)]++;
            local[2][binLookup.GetBin(blue, 1023)]++;
            return;
        }
        // Colorized luma normalises the color so its largest component becomes 255. For example,
        // (512,256,0) becomes (255,128,0), and black becomes white. The sums then go into planes 0
        // to 2, with a count in plane 3.
        if (modeKind == 3)
        {
            int maxChannel = Math.Max(red, Math.Max(green, blue));
            int srcRed = maxChannel == 0 ? 255 : (red * 255 + maxChannel / 2) / maxChannel;
            int srcGreen = maxChannel == 0 ? 255 : (green * 255 + maxChannel / 2) / maxChannel;
            int srcBlue = maxChannel == 0 ? 255 : (blue * 255 + maxChannel / 2) / maxChannel;
            if (applyBrightness)
                ColorizedLumaWaveformMode.ApplyBrightness(ref srcRed, ref srcGreen, ref srcBlue, yy, 1023);
            int bin = binLookup.GetBin(yy, 1023);
            local[0][bin] += srcRed;
            local[1][bin] += srcGreen;
            local[2][bin] += srcBlue;
            local[3][bin]++;
            return;
        }
        // Hue kinds color the bin with the hue's pure color. Kind 5 treats zero excitation as
        // white; kind 4 scales the color by excitation / 1023.
        ComponentReader.HueSaturation(red, green, blue, 1023, out int hue, out int excitation);
        int u, v, w;
        if (modeKind == 5 && excitation == 0) u = v = w = 255;
        else ComponentReader.HueColor(hue, out u, out v, out w);
        if (modeKind == 4)
        {
            u = u * excitation / 1023;
            v = v * excitation / 1023;
            w = w * excitation / 1023;
        }
        // The binned level is the HSV hue for kind 4 and the saturation value for the other hue
        // kind, on a 32768 scale.
        ScopeCalculations.Hsv(red, green, blue, out int hsvHue, out int saturationValue);
        int level = modeKind == 4 ? hsvHue : saturationValue;
        int maximum = 32768;
        int colorBin = binLookup.GetBin(level, maximum);
        local[0][colorBin] += u;
        local[1][colorBin] += v;
        local[2][colorBin] += w;
        local[3][colorBin]++;
    }

    /// <summary>
    /// V210 words are little-endian 32-bit values.
    /// </summary>
    private static uint ReadWord(ReadOnlySpan<byte> source, int offset)
        => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]);

    /// <summary>
    /// Keeps the low 10 bits, one V210 field; callers shift the word first to reach the fields at
    /// bits 10 and 20.
    /// </summary>
    private static int Ten(uint value) => (int)value & 0x3FF;

    /// <summary>
    /// Merges planes in parallel. Each plane is first overwritten with worker 0's counts, then the
    /// other workers are added, so the merged arrays never need clearing.
    /// </summary>
    private void MergeWorkerHistograms(int planes, int bins)
    {
        Parallel.For(0, planes, ScopeParallel.Options, plane =>
        {
            var target = histogram[plane];
            workerHistograms[0][plane].AsSpan(0, bins).CopyTo(target);
            for (int worker = 1; worker < workerHistograms.Length; worker++)
            {
                var source = workerHistograms[worker][plane];
                for (int bin = 0; bin < bins; bin++) target[bin] += source[bin];
            }
        });
    }

    /// <summary>
    /// Paints dim reference colors along the level axis. Overlay splits the width into lane
    /// columns, and horizontal bars in a Vertical layout split the height into lane rows.
    /// </summary>
    private void DrawColorBackground(IWaveformMode selectedMode, ParadeLayout selectedLayout, int width, int height)
    {
        int columns = selectedLayout == ParadeLayout.Overlay ? selectedMode.LaneCount : 1;
        int rows = horizontalBars && selectedLayout == ParadeLayout.Vertical ? selectedMode.LaneCount : 1;
        int laneWidth = Math.Max(1, width / columns);
        int laneHeight = Math.Max(1, height / rows);
        int steps = horizontalBars ? laneHeight : laneWidth;
        for (int lane = 0; lane < selectedMode.LaneCount; lane++)
        {
            int left = selectedLayout == ParadeLayout.Overlay ? lane * laneWidth : 0;
            int top = horizontalBars && selectedLayout == ParadeLayout.Vertical ? lane * laneHeight : 0;
            for (int step = 0; step < steps; step++)
            {
                // Level runs 0 to 1 across a lane. A zoomed range maps it into its third: range 1
                // gives (level+2)/3, range 2 gives (level+1)/3, and any other value gives level/3.
                double level = (double)step / Math.Max(1, steps - 1);
                if (renderRange != 0) level = (level + (renderRange == 1 ? 2 : renderRange == 2 ? 1 : 0)) / 3.0;
                var (blue, green, red) = ReferenceColor(selectedMode, lane, level);
                if (horizontalBars)
                    HistogramRasterizer.AddRectangle(pixels, width, height, left, left + laneWidth,
                        top + laneHeight - 1 - step, top + laneHeight - step, blue, green, red, 255);
                else
                    HistogramRasterizer.AddRectangle(pixels, width, height, left + step, left + step + 1, 0, 1, blue, green, red, 255);
            }
        }
        // For vertical bars only the top row was painted, one pixel per level; copying it down
        // every row fills the columns with far fewer rectangle calls.
        if (!horizontalBars)
            for (int y = 1; y < height; y++) pixels.AsSpan(0, width * 4).CopyTo(pixels.AsSpan(y * width * 4, width * 4));
    }

    /// <summary>
    /// Returns colors in blue, green, red order with channels limited to 30, so the guide stays dim
    /// behind the trace.
    /// </summary>
    private static (byte Blue, byte Green, byte Red) ReferenceColor(IWaveformMode mode, int lane, double level)
    {
        // Hue axes show the hue wheel color for level × 360 degrees, scaled down to the dim range.
        if (mode is HueWaveformMode || (mode is HsvHistogramMode && lane == 0))
        {
            HsvHue.UnitRgb(level * 360.0, out double hueRed, out double hueGreen, out double hueBlue);
            return ((byte)Math.Round(hueBlue * 30.0), (byte)Math.Round(hueGreen * 30.0), (byte)Math.Round(hueRed * 30.0));
        }
        PlotChannel? channel = (mode as ComponentWaveformMode)?.Channel;
        // In a YCrCb parade, lane 1 is Cr and lane 2 is Cb; lane 0 keeps the default gray.
        if (mode is YCrCbParadeWaveformMode && lane > 0) channel = lane == 1 ? PlotChannel.Cr : PlotChannel.Cb;
        if (channel is PlotChannel.Cr or PlotChannel.Cb)
        {
            // Cr fades from cyan toward red and Cb from yellow toward blue as the level rises. For
            // example, Cb at level 0 is (0,30,30) and at level 1 is (30,0,0).
            byte rising = (byte)Math.Round(30.0 * level);
            byte falling = (byte)Math.Round(30.0 * (1.0 - level));
            return channel != PlotChannel.Cr ? (rising, falling, falling) : (falling, falling, rising);
        }
        byte shade = (byte)Math.Round(level * 30.0);
        if (channel is PlotChannel.R or PlotChannel.LinearR) return (0, 0, shade);
        if (channel is PlotChannel.G or PlotChannel.LinearG) return (0, shade, 0);
        if (channel is PlotChannel.B or PlotChannel.LinearB) return (shade, 0, 0);
        if (mode is RgbParadeWaveformMode or YrgbParadeWaveformMode)
        {
            // In YRGB the luma lane becomes component -1, which falls to the gray default; the
            // other lanes shift down to red, green and blue.
            int component = mode is YrgbParadeWaveformMode ? lane - 1 : lane;
            return component switch
            {
                0 => (0, 0, shade),
                1 => (0, shade, 0),
                2 => (shade, 0, 0),
                _ => (shade, shade, shade)
            };
        }
        return (shade, shade, shade);
    }

    /// <summary>
    /// Scales every bin against the tallest one, linearly or by log1p, and draws it as a bar or as
    /// hue-saturation bands. Colors come from the mode's trace colors, per-bin weighted means, or
    /// the highlight mix.
    /// </summary>
    private void DrawHistogram(IWaveformMode selectedMode, ParadeLayout selectedLayout, int width, int height, int bins, int intensity, bool logarithmic)
    {
        bool monochrome = selectedMode is SaturationWaveformMode;
        // Weighted-color modes keep their sample counts in the last plane, so bar length is read
        // from that plane and the other planes hold color sums.
        int weightPlane = selectedMode.UsesWeightedColor ? selectedMode.PlaneCount - 1 : -1;
        long maximum = 1;
        // The peak starts at 1, so an empty histogram never divides by zero in the scaling below.
        if (weightPlane >= 0) maximum = Math.Max(1, histogram[weightPlane].Max());
        else for (int plane = 0; plane < selectedMode.LaneCount; plane++) maximum = Math.Max(maximum, histogram[plane].Max());
        // Start is the first bin drawn and end the number drawn. For example, with 2880 bins,
        // range 1 draws bins 1920 to 2879, range 2 draws 960 to 1919, and any other nonzero range
        // draws 0 to 959.
        int start = renderRange switch { 1 => bins * 2 / 3, 2 => bins / 3, _ => 0 };
        int end = renderRange switch { 0 => bins, 1 => bins - start, 2 => bins * 2 / 3 - start, _ => bins / 3 };
        int laneWidth = selectedLayout == ParadeLayout.Overlay ? Math.Max(1, width / selectedMode.LaneCount) : width;
        // Weighted-color modes draw a single lane whose color carries the channel information.
        int drawn = selectedMode.UsesWeightedColor ? 1 : selectedMode.LaneCount;
        int laneHeight = horizontalBars && selectedLayout == ParadeLayout.Vertical
            ? Math.Max(1, height / selectedMode.LaneCount) : height;
        // Log scaling divides log(1+count) by log(1+peak), so the tallest bin reaches the full
        // length.
        double denominator = logarithmic ? Math.Log(1.0 + maximum) : 0;
        // Without a contrast curve, alpha is 220 × intensity / 100, capped at 255. For example,
        // 100% gives 220 and 150% gives 255.
        byte alpha = (byte)(TraceContrastPercent == 0 ? Math.Min(255, 220 * intensity / 100)
            : TraceToneCurve.Byte(220.0 * intensity / 100.0, TraceContrastPercent));
        for (int lane = 0; lane < drawn; lane++)
        {
            int laneLeft = selectedLayout == ParadeLayout.Overlay ? lane * laneWidth : 0;
            byte blue, green, red;
            if (!monochrome)
            {
                if (!selectedMode.UsesWeightedColor)
                {
                    (blue, green, red) = Trace(selectedMode.TraceColors[lane]);
                }
                else (blue, green, red) = (0, 0, 0);
            }
            else (blue, green, red) = (255, 255, 255);
            for (int bin = 0; bin < end; bin++)
            {
                int source = start + bin;
                long value = histogram[weightPlane >= 0 ? weightPlane : lane][source];
                if (value <= 0) continue;
                // Bin i covers [i·laneWidth/end, (i+1)·laneWidth/end), so the bars tile the lane
                // without gaps. For example, 256 bins over 960 pixels put bin 0 at 0 to 3 and bin
                // 1 at 3 to 7.
                int left = laneLeft + (int)((long)bin * laneWidth / end);
                int right = laneLeft + (int)((long)(bin + 1) * laneWidth / end);
                int transverseLength = horizontalBars ? laneWidth : height;
                // The length leaves two pixels of margin. For example, with a peak of 1000, a
                // count of 10 and a length of 402, log scaling gives ln 11 / ln 1001 × 400 ≈ 138
                // and linear scaling gives 4.
                int barHeight = logarithmic
                    ? (int)(Math.Log(1.0 + value) / denominator * Math.Max(0, transverseLength - 2))
                    : (int)(value * Math.Max(0, transverseLength - 2) / maximum);
                // Vertical bars grow up from the bottom row; horizontal bars use barHeight as
                // their width instead.
                int top = height - 1 - barHeight;
                // When the hue-saturation table is active, the hue lane is drawn as stacked
                // saturation bands instead of one solid bar.
                if (hueSaturations.Length != 0 && lane == 0)
                {
                    // For horizontal bars, higher bins sit higher in the lane, so each bin's band
                    // spans between the lane's bottom minus its scaled start and end.
                    int hueLaneTop = horizontalBars && selectedLayout == ParadeLayout.Vertical ? lane * laneHeight : 0;
                    int hueTop = hueLaneTop + laneHeight - (int)((long)(bin + 1) * laneHeight / end);
                    int hueBottom = hueLaneTop + laneHeight - (int)((long)bin * laneHeight / end);
                    DrawHueSaturations(source, bins, value, barHeight + 1, width, height,
                        left, right, laneLeft, hueTop, hueBottom, alpha);
                }
                else
                {
                    byte blueWeight = blue, greenWeight = green, redWeight = red;
                    // Weighted-color modes take each bin's color from the mean of its contributing weights.
                    if (!monochrome && selectedMode.UsesWeightedColor && value > 0)
                    {
                        blueWeight = (byte)Math.Min(255, histogram[2][source] / value);
                        greenWeight = (byte)Math.Min(255, histogram[1][source] / value);
                        redWeight = (byte)Math.Min(255, histogram[0][source] / value);
                    }
                    if (selectedMode.Id == "hsv" && lane == 0 && !channelInspection.Monochrome && !WhiteTrace)
                    {
                        HsvHue.UnitRgb((double)source / Math.Max(1, bins - 1) * 360.0,
                            out double hueRed, out double hueGreen, out double hueBlue);
                        blueWeight = (byte)Math.Round(hueBlue * 255.0);
                        greenWeight = (byte)Math.Round(hueGreen * 255.0);
                        redWeight = (byte)Math.Round(hueRed * 255.0);
                    }
                    // Only count-based modes mix in the highlight, looked up by the same lane *
                    // bins + bin index the accumulators wrote.
                    if (!selectedMode.UsesWeightedColor)
                        histogramHighlight?.Mix(lane * bins + source, value, ref blueWeight, ref greenWeight, ref redWeight);
                    if (horizontalBars)
                    {
                        // Horizontal bars run from the lane's left edge for barHeight + 1 pixels,
                        // between the bin's level boundaries.
                        int laneTop = selectedLayout == ParadeLayout.Vertical ? lane * laneHeight : 0;
                        int laneBottom = laneTop + laneHeight - (int)((long)(bin + 1) * laneHeight / end);
                        int laneByteBottom = laneTop + laneHeight - (int)((long)bin * laneHeight / end);
                        HistogramRasterizer.AddRectangle(pixels, width, height, laneLeft, laneLeft + barHeight + 1,
                            laneBottom, laneByteBottom, blueWeight, greenWeight, redWeight, alpha);
                    }
                    else HistogramRasterizer.AddBar(pixels, width, height, left, right, top, blueWeight, greenWeight, redWeight, alpha);
                }
            }
        }
    }

    /// <summary>
    /// Draws quarter divisions of both axes and the lane separators. The horizontal-bar grid is
    /// drawn per lane cell, and vertical bars use full-height level lines per lane.
    /// </summary>
    private void DrawGrid(IWaveformMode selectedMode, ParadeLayout selectedLayout, int width, int height)
    {
        if (horizontalBars)
        {
            int horizontalLanes = selectedLayout == ParadeLayout.Overlay ? selectedMode.LaneCount : 1;
            int verticalLanes = selectedLayout == ParadeLayout.Vertical ? selectedMode.LaneCount : 1;
            for (int verticalLane = 0; verticalLane < verticalLanes; verticalLane++)
            for (int horizontalLane = 0; horizontalLane < horizontalLanes; horizontalLane++)
            {
                int left = horizontalLane * width / horizontalLanes;
                int right = (horizontalLane + 1) * width / horizontalLanes - 1;
                int top = verticalLane * height / verticalLanes;
                int bottom = (verticalLane + 1) * height / verticalLanes - 1;
                for (int line = 1; line <= 4; line++)
                {
                    int x = left + line * Math.Max(0, right - left) / 4;
                    int y = bottom - line * Math.Max(0, bottom - top) / 4;
                    gridIntensity.GridLine(pixels, width, height, x, top, x, bottom, false);
                    gridIntensity.GridLine(pixels, width, height, left, y, right, y, false);
                }
                if (horizontalLane > 0) gridIntensity.GridLine(pixels, width, height, left, top, left, bottom, false);
                if (verticalLane > 0) gridIntensity.GridLine(pixels, width, height, left, top, right, top, false);
            }
        }
        // Centered chroma channels label their normalized range; other zoomed ranges label their percentage band.
        if (selectedMode is ComponentWaveformMode { Channel: PlotChannel.Cb or PlotChannel.Cr })
        {
            // Cb and Cr are labeled in normalized units. The full range is -0.5 to 0.5; range 1
            // shows 1/6 to 0.5, range -1 shows -0.5 to -1/6, and other ranges show -1/6 to 1/6.
            double low = renderRange == 0 ? -0.5 : renderRange == 1 ? 1.0 / 6.0 : renderRange == -1 ? -0.5 : -1.0 / 6.0;
            double high = renderRange == 0 ? 0.5 : low + 1.0 / 3.0;
            gridIntensity.Text(pixels, width, height, 4, 4, string.Create(CultureInfo.InvariantCulture,
                $"{selectedMode.DisplayName} {low:0.000} to {high:0.000}"), 1, false);
        }
        else if (renderRange != 0)
        {
            string label = renderRange switch { -1 => "0-33%", 1 => "67-100%", _ => "33-67%" };
            gridIntensity.Text(pixels, width, height, 4, 4, label, 1, false);
        }
        // Vertical bars get four population lines at quarter heights and three level lines per
        // lane; horizontal bars already drew their grid above.
        if (horizontalBars) return;
        for (int line = 1; line <= 4; line++)
        {
            // For example, a height of 401 gives lines at y = 300, 200, 100 and 0, the top one
            // marking the full population.
            int y = height - 1 - line * (height - 1) / 4;
            gridIntensity.GridLine(pixels, width, height, 0, y, width - 1, y, false);
        }
        int lanes = selectedLayout == ParadeLayout.Overlay ? selectedMode.LaneCount : 1;
        for (int lane = 0; lane < lanes; lane++)
        {
            int left = lane * width / lanes;
            int right = (lane + 1) * width / lanes - 1;
            for (int section = 1; section < 4; section++)
            {
                int x = left + section * Math.Max(1, right - left) / 4;
                gridIntensity.GridLine(pixels, width, height, x, 0, x, height - 1, false);
            }
        }
        // Overlay lanes also get a separator line at every lane boundary after the first.
        if (selectedLayout == ParadeLayout.Overlay) for (int lane = 1; lane < selectedMode.LaneCount; lane++)
        {
            int x = lane * width / selectedMode.LaneCount;
            gridIntensity.GridLine(pixels, width, height, x, 0, x, height - 1, false);
        }
    }

    /// <summary>
    /// Gives a normalized graph point, 0 to 1 with y downward, for the current orientation and
    /// layout.
    /// </summary>
    private System.Windows.Point HistogramPoint(double level, double population, int lane, int lanes) =>
        HistogramPoint(level, population, lane, lanes, horizontalBars, layout);

    private static System.Windows.Point HistogramPoint(double level, double population, int lane, int lanes,
        bool horizontalBars, ParadeLayout layout)
    {
        // Horizontal bars swap the axes: population runs along x and level along y, with high
        // levels at the top.
        double horizontal = horizontalBars ? population : level;
        double vertical = horizontalBars ? 1 - level : 1 - population;
        // Overlay lanes divide x into equal parts and Vertical lanes divide y; for example, lane 1
        // of 3 at 0.5 maps to (1 + 0.5) / 3 = 0.5.
        if (layout == ParadeLayout.Overlay) horizontal = (lane + horizontal) / lanes;
        if (layout == ParadeLayout.Vertical) vertical = (lane + vertical) / lanes;
        return new(horizontal, vertical);
    }

    /// <summary>
    /// The inverse of HistogramPoint: finds the lane from a normalized position and returns level
    /// and population in lane-local 0 to 1 units.
    /// </summary>
    private (int Lane, double Level, double Population) HistogramCoordinates(System.Windows.Point position, int lanes)
    {
        int lane = 0;
        double horizontal = position.X;
        double vertical = position.Y;
        if (layout == ParadeLayout.Overlay) (lane, horizontal) = ScopeHoverCoordinates.Lane(horizontal, lanes, true);
        if (layout == ParadeLayout.Vertical) (lane, vertical) = ScopeHoverCoordinates.Lane(vertical, lanes, true);
        return (lane, horizontalBars ? 1 - vertical : horizontal, horizontalBars ? horizontal : 1 - vertical);
    }

    private static void RestoreToggle(IReadOnlyDictionary<string, string> settings, string key, CheckBox toggle)
    {
        // A missing key or text that is not a boolean leaves the toggle as it is.
        if (settings.TryGetValue(key, out var value) && bool.TryParse(value, out bool enabled)) toggle.IsChecked = enabled;
    }

    /// <summary>
    /// Trace colors are returned in blue, green, red order to match the pixel buffer; unknown
    /// colors get a light neutral tint.
    /// </summary>
    private static (byte Blue, byte Green, byte Red) Trace(ScopeTraceColor color) => color switch
    {
        ScopeTraceColor.PureWhite => (255, 255, 255), ScopeTraceColor.PureRed => (0, 0, 255),
        ScopeTraceColor.PureGreen => (0, 255, 0), ScopeTraceColor.PureBlue => (255, 0, 0),
        ScopeTraceColor.Red => (45, 65, 255), ScopeTraceColor.Green => (65, 255, 90),
        ScopeTraceColor.Blue => (255, 110, 70), _ => (225, 245, 225) };

    /// <summary>
    /// Exposes the same selectors and toggles for automation under stable ids, alongside the
    /// navigation controls.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls() =>
    [
        .. PictureNavigationControls(),
        ScopeControl.Choice<IWaveformMode>("mode", "Mode", modeSelector, option => option.Id, option => option.DisplayName, null, null),
        ScopeControl.Choice<LayoutOption>("layout", "Layout", layoutSelector, option => option.Value.ToString(), option => option.Name, null, null),
        ScopeControl.IndexedChoice("orientation", "Orientation", orientationSelector, new[] { "vertical", "horizontal" }),
        ScopeControl.ToggleChoice("count-scale", "Count scale", countScale,
            new ScopeControlChoice("linear", "Linear"), new ScopeControlChoice("logarithmic", "Logarithmic"), false),
        ScopeControl.Toggle("grid", "Grid", gridToggle, null),
        ScopeControl.Toggle("color-background", "Color background", backgroundToggle, null),
        ScopeControl.Toggle("full-resolution", "Full input resolution", resolutionToggle, null),
        ScopeControl.Number("intensity", "Trace intensity", intensitySlider, "%", null),
        traceContrast.AutomationControl(),
        gridIntensity.AutomationControl()
    ];

    private sealed record LayoutOption(ParadeLayout Value, string Name)
    {
        /// <summary>
        /// Returns the display name, so the combo box and anything that formats the option show the
        /// label instead of the record text.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record HistogramHoverPopulation(long[][] Counts, long Peak)
    {
        /// <summary>
        /// The peak is at least 1. With a count plane it is that plane's maximum, because the other
        /// planes hold color sums; otherwise it is the maximum over all planes.
        /// </summary>
        internal static HistogramHoverPopulation From(long[][] counts, int countPlane)
            => new(counts, Math.Max(1L, countPlane >= 0
                ? counts[countPlane].Max()
                : counts.Max(plane => plane.Max())));
    }

    // Snapshot of the bins behind the drawn graph, used by hover readouts and sample projection.
    // GPU-drawn graphs carry their sampling instead of counts; the counts are rebuilt on demand.
    private sealed record HoverHistogram(string Mode, int Range, ParadeLayout Layout, bool Horizontal, long[][]? Counts,
        GpuHistogramSampling? Sampling = null);

    /// <summary>
    /// Builds the hover text from the cursor's lane, level and population. Bin counts are added
    /// only when the displayed snapshot matches the current mode, range, layout and orientation.
    /// </summary>
    protected override string FormatGraphHover(System.Windows.Point position, VideoFrame frame)
    {
        var selected = InspectionMode;
        var (lane, level, population) = HistogramCoordinates(position, selected.LaneCount);
        // A zoomed range maps the lane-local level back into its third of the full scale before it
        // is formatted.
        if (InspectionRange != 0) level = (level + (InspectionRange == 1 ? 2 : InspectionRange == 2 ? 1 : 0)) / 3;
        if (selected.Id == "hsv")
        {
            string kind = layout == ParadeLayout.Overlay
                ? string.Create(CultureInfo.InvariantCulture, $"Hue:{level * 360:0.0}° · Saturation/Value:{level * 100:0.0}%")
                : HsvHistogramMode.LaneName(lane) + ":" + (lane == 0
                    ? (level * 360).ToString("0.0", CultureInfo.InvariantCulture) + "°"
                    : (level * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%");
            string hsvSamples = "";
            var hsvSnapshot = displayedHoverHistogram;
            // Picks the bin nearest the level, rounded and clamped; this local function is called
            // only after the snapshot checks below have passed.
            long Count(int component)
            {
                var counts = hsvSnapshot!.Counts![component];
                return counts[Math.Clamp((int)Math.Round(level * (counts.Length - 1)), 0, counts.Length - 1)];
            }
            // GPU-drawn snapshots have no counts, so for them the hover omits bin samples instead
            // of recounting.
            if (hsvSnapshot?.Counts is not null
                && hsvSnapshot.Mode == selected.Id && hsvSnapshot.Range == InspectionRange
                && hsvSnapshot.Layout == layout && hsvSnapshot.Horizontal == horizontalBars)
            {
                hsvSamples = layout == ParadeLayout.Overlay
                    ? $" · Bin samples H:{Count(0)} S:{Count(1)} V:{Count(2)}"
                    : $" · Bin samples:{Count(lane)}";
            }
            return string.Create(CultureInfo.InvariantCulture,
                $"Cursor · HSV · {kind} · Population {(horizontalBars ? "width" : "height")}:{population * 100:0.0}% ({(logarithmicCounts ? "log" : "linear")}){hsvSamples}");
        }
        var snapshot = displayedHoverHistogram;
        string samples = "";
        if (snapshot?.Counts is not null && snapshot.Mode == selected.Id && snapshot.Range == InspectionRange && snapshot.Layout == layout && snapshot.Horizontal == horizontalBars)
        {
            var counts = snapshot.Counts[lane];
            int bin = Math.Clamp((int)Math.Round(level * (counts.Length - 1)), 0, counts.Length - 1);
            samples = string.Create(CultureInfo.InvariantCulture, $" · Bin samples:{counts[bin]}");
        }
        return string.Create(CultureInfo.InvariantCulture,
            $"Cursor · {selected.DisplayName} · Lane:{lane + 1} Level:{ScopeHoverCoordinates.Level(selected, level)} · Population {(horizontalBars ? "width" : "height")}:{population * 100:0.0}% ({(logarithmicCounts ? "log" : "linear")}){samples}");
    }

    /// <summary>
    /// Publishes one reference plane per lane with conversions in both directions between axis
    /// values and normalized graph points. HSV and Vertical layouts list every lane; Tiled non-HSV
    /// layouts list one.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes
    {
        get
        {
            IWaveformMode selected = InspectionMode;
            bool hsv = selected.Id == "hsv";
            int lanes = layout == ParadeLayout.Overlay ? selected.LaneCount : 1;
            var planes = new List<ReferencePlane>();
            planes.AddRange(Enumerable.Range(0, hsv || layout == ParadeLayout.Vertical ? selected.LaneCount : lanes).Select(lane =>
        {
            // Hue lanes use 0 to 360 degrees, Cb/Cr use -0.5 to 0.5 normalized, and everything
            // else 0 to 100 percent.
            bool phase = selected is HueWaveformMode || (hsv && lane == 0);
            bool centered = selected is ComponentWaveformMode { Channel: PlotChannel.Cb or PlotChannel.Cr };
            double minimum = centered ? -0.5 : 0, maximum = centered ? 0.5 : phase ? 360 : 100;
            int plotLane = layout == ParadeLayout.Overlay ? lane : 0;
            string name = hsv ? "HSV · " + HsvHistogramMode.LaneName(lane) : selected.DisplayName + (selected.LaneCount > 1 ? $" · lane {lane + 1}" : "");
            if (horizontalBars)
            {
                // Horizontal planes put the peak-count percentage on X and the level on Y, with
                // lanes stacked as rows in a Vertical layout.
                int rows = layout == ParadeLayout.Vertical ? selected.LaneCount : 1;
                int plotRow = layout == ParadeLayout.Vertical ? lane : 0;
                return new ReferencePlane($"histogram:{selected.Id}:{lane}:horizontal", name,
                    "% of peak count", centered ? "normalized" : phase ? "degrees" : "%",
                    0, 100, minimum, maximum,
                    point => HistogramPoint((point.Y - minimum) / (maximum - minimum) * (InspectionRange == 0 ? 1 : 3)
                        - (InspectionRange == 1 ? 2 : InspectionRange == 2 ? 1 : 0), point.X / 100, lane, selected.LaneCount),
                    point => new(((point.X * lanes) - plotLane) * 100,
                        minimum + (1 - ((point.Y * rows) - plotRow) + (InspectionRange == 1 ? 2 : InspectionRange == 2 ? 1 : 0))
                            / (InspectionRange == 0 ? 1 : 3) * (maximum - minimum)),
                    true, false, false, false, null, 0, null, false, false, false, null);
            }
            // Vertical-bar planes put the level on X and the percentage of peak count on Y, with
            // Vertical layouts splitting Y among the lanes.
            return new ReferencePlane($"histogram:{selected.Id}:{lane}", name,
                centered ? "normalized" : phase ? "degrees" : "%", "% of peak count",
                minimum, maximum, 0, 100,
                point => new System.Windows.Point(
                    (plotLane + ((point.X - minimum) / (maximum - minimum) * (InspectionRange == 0 ? 1 : 3)
                        - (InspectionRange == 1 ? 2 : InspectionRange == 2 ? 1 : 0))) / lanes,
                    layout == ParadeLayout.Vertical ? (lane + 1 - point.Y / 100) / selected.LaneCount : 1 - point.Y / 100),
                point => new(minimum + (((point.X * lanes) - plotLane + (InspectionRange == 1 ? 2 : InspectionRange == 2 ? 1 : 0))
                        / (InspectionRange == 0 ? 1 : 3)) * (maximum - minimum),
                    (1 - (layout == ParadeLayout.Vertical ? (point.Y * selected.LaneCount) - lane : point.Y)) * 100),
                false, true, false, false, null, 0, null, false, false, false, null);
        }));
            return planes;
        }
    }

    // The prepared snapshot belongs to the frame being rendered; it becomes the displayed one once that frame is presented.
    private HoverHistogram? preparedHoverHistogram;
    /// <summary>
    /// Set from the prepared snapshot when a frame with signal is presented; hover and projection
    /// read this one first.
    /// </summary>
    private HoverHistogram? displayedHoverHistogram;

    // Maps a source pixel onto the rendered graph using the current snapshot.
    protected override IEnumerable<System.Windows.Point> InspectorPoints(VideoFrame frame, int x, int y)
        => (displayedHoverHistogram ?? preparedHoverHistogram)?.Counts is not null
            ? CaptureSampleProjection(frame)?.Invoke(x, y) ?? Array.Empty<System.Windows.Point>() : Array.Empty<System.Windows.Point>();

    /// <summary>
    /// Projects each source pixel onto bar segments, from the base to the bin's height, and matches
    /// it when any segment's bounding rectangle meets the region.
    /// </summary>
    protected override Func<int, int, bool>? CaptureHighlightMatcher(VideoFrame frame, System.Windows.Rect region)
    {
        var segments = CaptureHistogramProjection(frame, segments: true);
        return segments is null ? null : (x, y) =>
        {
            using var points = segments(x, y).GetEnumerator();
            // Each sample yields a bar segment; the pixel matches when any segment crosses the region.
            while (points.MoveNext())
            {
                var first = points.Current;
                // Points come in base/top pairs; a trailing unpaired point is ignored.
                if (points.MoveNext() && region.IntersectsWith(new System.Windows.Rect(first, points.Current))) return true;
            }
            return false;
        };
    }

    protected override Func<int, int, IEnumerable<System.Windows.Point>>? CaptureSampleProjection(VideoFrame frame)
        => CaptureHistogramProjection(frame, segments: false);

    /// <summary>
    /// Captures the settings and snapshot now, and returns null unless the snapshot was made for
    /// the same mode, range, layout and orientation with usable data.
    /// </summary>
    private Func<int, int, IEnumerable<System.Windows.Point>>? CaptureHistogramProjection(VideoFrame frame, bool segments)
    {
        var selected = InspectionMode;
        int range = InspectionRange;
        var selectedLayout = layout;
        bool horizontal = horizontalBars;
        bool logarithmic = logarithmicCounts;
        var snapshot = displayedHoverHistogram ?? preparedHoverHistogram;
        if (snapshot is null || snapshot.Mode != selected.Id || snapshot.Range != range
            || snapshot.Layout != selectedLayout || snapshot.Horizontal != horizontal)
            return null;
        if (snapshot.Counts is null && snapshot.Sampling is null) return null;
        // Counts must cover every plane the mode reads and contain no empty plane, or bin indexing
        // below would fail.
        if (snapshot.Counts is not null
            && (snapshot.Counts.Length < selected.PlaneCount || snapshot.Counts.Any(plane => plane.Length == 0)))
            return null;
        // Weighted-color modes project all samples onto the count plane; other modes use each
        // sample's own lane.
        int countPlane = selected.UsesWeightedColor ? selected.PlaneCount - 1 : -1;
        // The peak (and, for GPU-drawn graphs, the counts themselves) is computed once, on first use.
        var population = new Lazy<HistogramHoverPopulation>(() => snapshot.Counts is null
            ? BuildGpuHoverPopulation(frame, selected, snapshot.Sampling!)
            : HistogramHoverPopulation.From(snapshot.Counts, countPlane));
        return (x, y) =>
        {
            var snapshotPopulation = population.Value;
            var counts = snapshotPopulation.Counts; var peak = snapshotPopulation.Peak;
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            int count = selected.ReadSamples(frame, x, y, samples);
            var points = new List<System.Windows.Point>();
            for (int index = 0; index < count; index++)
            {
                var sample = samples[index];
                int lane = countPlane >= 0 ? 0 : sample.Lane;
                var laneCounts = counts[countPlane >= 0 ? countPlane : lane];
                // Scales the sample's level onto the bin index and clamps it; for example, level
                // 16384 of 32768 with 960 bins gives 16384 × 959 / 32768 = 479.
                int bin = (int)Math.Clamp((long)sample.Level * (laneCounts.Length - 1) / Math.Max(1, sample.Scale),
                    0L, laneCounts.Length - 1);
                double level = (double)bin / Math.Max(1, laneCounts.Length - 1);
                if (range != 0)
                {
                    // Zoomed views stretch the level three times and drop samples whose level
                    // falls outside the visible third.
                    level = level * 3 - (range == 1 ? 2 : range == 2 ? 1 : 0);
                    if (level < 0 || level > 1) continue;
                }
                double amount = logarithmic
                    ? Math.Log(1 + laneCounts[bin]) / Math.Log(1 + peak)
                    : (double)laneCounts[bin] / peak;
                // Segment mode emits the bar's base first so the highlight matcher can pair it
                // with the top.
                if (segments) points.Add(HistogramPoint(level, 0, lane, selected.LaneCount, horizontal, selectedLayout));
                points.Add(HistogramPoint(level, amount, lane, selected.LaneCount, horizontal, selectedLayout));
            }
            return points;
        };
    }

    /// <summary>
    /// Promotes the prepared snapshot once its frame is on screen; without signal, hover data is
    /// cleared instead.
    /// </summary>
    protected override void OnFramePresented(VideoAncillaryData ancillaryData, bool hasSignal)
        => displayedHoverHistogram = hasSignal ? preparedHoverHistogram : null;

    /// <summary>
    /// The GPU paths run only for vertical bars, so the snapshot is marked not horizontal and
    /// records the target size and resolution flag.
    /// </summary>
    private void PrepareGpuHoverHistogram(IWaveformMode selected, ParadeLayout selectedLayout, int width, int height) =>
        preparedHoverHistogram = new(selected.Id, renderRange, selectedLayout, false, null,
            new GpuHistogramSampling(width, height, nativeResolution));

    private sealed record GpuHistogramSampling(int Width, int Height, bool FullResolution);

    /// <summary>
    /// Recounts a GPU-drawn histogram on the CPU for hover use, as one plane sized like the GPU
    /// bins and spread over at most four workers.
    /// </summary>
    private static HistogramHoverPopulation BuildGpuHoverPopulation(
        VideoFrame frame, IWaveformMode mode, GpuHistogramSampling sampling)
    {
        int bins = Math.Min(sampling.Width, 1 << Math.Min(frame.BitDepth, 16));
        // Decimation uses about one sample per target pixel on each axis unless full resolution
        // was chosen.
        int stepX = sampling.FullResolution ? 1 : Math.Max(1, (frame.Width + sampling.Width - 1) / sampling.Width);
        int stepY = sampling.FullResolution ? 1 : Math.Max(1, (frame.Height + sampling.Height - 1) / sampling.Height);
        // The sampled row count is the height divided by stepY, rounded up; row positions below
        // are clamped into the frame.
        int sampledRows = (frame.Height + stepY - 1) / stepY;
        // Never more workers than sampled rows, so no worker gets an empty range.
        int workers = Math.Max(1, Math.Min(Math.Min(ScopeParallel.MaxDegree, 4), sampledRows));
        long[][] histograms = Enumerable.Range(0, workers).Select(_ => new long[bins]).ToArray();
        Parallel.For(0, workers, ScopeParallel.Options, worker =>
        {
            var local = histograms[worker];
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            int firstRow = (worker * sampledRows) / workers, lastRow = ((worker + 1) * sampledRows) / workers;
            for (int row = firstRow; row < lastRow; row++)
            {
                // Samples the middle of each row step, clamped so the last step never reads past
                // the bottom row.
                int y = Math.Min(frame.Height - 1, row * stepY + stepY / 2);
                for (int x = 0; x < frame.Width; x += stepX)
                {
                    // Only the mask carried on the frame is applied here; pixels it excludes are
                    // skipped.
                    if (frame.SampleMask?.Includes(x, y) == false) continue;
                    int count = mode.ReadSamples(frame, x, y, samples);
                    for (int index = 0; index < count; index++)
                    {
                        var sample = samples[index];
                        int bin = (int)Math.Clamp((long)sample.Level * (bins - 1) / Math.Max(1, sample.Scale), 0L, bins - 1);
                        local[bin] += sample.Weight;
                    }
                }
            }
        });
        // Worker 0's array doubles as the merge target, so no extra array is allocated.
        var merged = histograms[0];
        for (int worker = 1; worker < workers; worker++)
            for (int bin = 0; bin < bins; bin++) merged[bin] += histograms[worker][bin];
        return HistogramHoverPopulation.From([merged], 0);
    }

    /// <summary>
    /// Saturation is kept at 256 steps per hue bin, indexed bin * 256 + saturation.
    /// </summary>
    private const int SaturationBins = 256;
    private void AddHueSaturation(int worker, int bin, int saturation, bool selected)
    {
        int index = bin * SaturationBins + saturation;
        // Each worker updates only its own tables, so these increments need no synchronisation.
        workerHueSaturations[worker][index]++; if (selected) workerSelectedHueSaturations[worker][index]++;
    }

    private void PrepareHueSaturations(IWaveformMode selectedMode, int bins)
    {
        // Only hue and HSV modes get a table; length 0 turns the hue-band path off in every reader
        // and in DrawHistogram.
        int length = selectedMode is HueWaveformMode or HsvHistogramMode ? bins * SaturationBins : 0;
        // The tables are reallocated when their length changes; otherwise the existing per-worker
        // tables are zeroed for this frame.
        if (hueSaturations.Length != length)
        {
            hueSaturations = new long[length];
            workerHueSaturations = workerHistograms.Select(_ => new long[length]).ToArray();
        }
        else foreach (long[] worker in workerHueSaturations) Array.Clear(worker);
        // Selected-pixel tables exist only while a highlight is active; otherwise they shrink to
        // length 0 and are skipped.
        int selectedLength = histogramHighlight is null ? 0 : length;
        if (selectedHueSaturations.Length != selectedLength)
        {
            selectedHueSaturations = new long[selectedLength];
            workerSelectedHueSaturations = workerHistograms.Select(_ => new long[selectedLength]).ToArray();
        }
        else foreach (long[] worker in workerSelectedHueSaturations) Array.Clear(worker);
    }

    /// <summary>
    /// Merges worker tables only when they are in use.
    /// </summary>
    private void MergeHueSaturations()
    {
        if (hueSaturations.Length != 0) DensityPlaneMerge.Merge(workerHueSaturations, hueSaturations);
        if (selectedHueSaturations.Length != 0) DensityPlaneMerge.Merge(workerSelectedHueSaturations, selectedHueSaturations);
    }

    /// <summary>
    /// Draws one hue bar as stacked saturation bands, most saturated at the base. Each band's end
    /// is the running share of the bin's count scaled to the bar length; for example, 30 of 100
    /// samples over 200 pixels ends the first band at 60.
    /// </summary>
    private void DrawHueSaturations(
        int bin, int bins, long count, int length, int width, int height, int left, int right, int offsetX, int top, int bottom, byte alpha)
    {
        // The band color is the bin's hue on the hue wheel, taken from its position between bins 0
        // and bins - 1.
        HsvHue.UnitRgb((double)bin / Math.Max(1, bins - 1) * 360.0, out double bandRed, out double bandGreen, out double bandBlue);
        long seen = 0; int filled = 0;
        for (int saturation = 255; saturation >= 0; saturation--)
        {
            int index = bin * SaturationBins + saturation; long value = hueSaturations[index];
            if (value == 0) continue;
            // The running total is rounded to the nearest pixel, so small bands can round to
            // nothing.
            seen += value; int end = (int)((seen * length + count / 2) / count);
            // A band that adds no pixels is skipped, but its count stays in seen, so later bands
            // keep their correct positions.
            if (end <= filled) continue;
            // Blends from white toward the hue color as saturation rises: each channel is 255 - (1
            // - hue channel) × saturation, so saturation 255 gives the pure hue and 0 gives white.
            byte red = (byte)Math.Round(255 - (1 - bandRed) * saturation), green = (byte)Math.Round(255 - (1 - bandGreen) * saturation),
                blue = (byte)Math.Round(255 - (1 - bandBlue) * saturation);
            // Monochrome inspection and the white-trace option replace the tint with white.
            if (channelInspection.Monochrome || WhiteTrace) red = green = blue = 255;
            if (selectedHueSaturations.Length != 0)
                AnalysisTraceHighlight.Mix(selectedHueSaturations[index], value, ref blue, ref green, ref red);
            if (horizontalBars) HistogramRasterizer.AddRectangle(pixels, width, height, offsetX + filled, offsetX + end, top, bottom, blue, green, red, alpha);
            else HistogramRasterizer.AddRectangle(pixels, width, height, left, right, height - end, height - filled, blue, green, red, alpha);
            // The next band starts where this one ends, so the bands stack without overlap.
            filled = end;
        }
    }
}
