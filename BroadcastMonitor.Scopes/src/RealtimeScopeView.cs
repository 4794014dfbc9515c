/*
 * Hosts one scope representation as a WPF grid that pulls the newest frame from a shared source on
 * each scheduler tick, renders it and hands the result to a GPU-backed presenter. Tick is the core
 * loop. It takes the rendering flag, re-checks source generation and settings revision after every
 * await, may reserve GPU admission and an analysis slot, and records the presented frame only
 * after a successful present. Any setting change goes through InvalidateRender, which bumps the
 * revision; that makes in-flight work stale and forces a new render. Around this loop the class
 * adds picture navigation, a point inspector, cross-view hover and highlight state kept per source
 * in weak tables, reference-line sampling, and colour, white-trace and compliance passes over the
 * rendered raster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using Vector = System.Windows.Vector;

namespace BroadcastMonitor.Scopes;

/// <summary>Keeps each tuner's latest frame and renders it without freezing the playback loop.</summary>
internal abstract class RealtimeScopeView : Grid, IScopeColorInspection, IScopeComplianceHighlight, IScopeView,
    IScopeFrameSource, IScopeRegionInspection, IScopeReferences
{
    /// <summary>
    /// Format the source frame is converted to before Render; null keeps the frame's own format.
    /// Tick also passes null whenever out-of-compliance flagging is on, so ApplyComplianceHighlight
    /// still sees the V210 or UYVY source format it checks.
    /// </summary>
    protected abstract VideoPixelFormat? RequestedFormat { get; }
    /// <summary>
    /// Produces the raster for one frame at the presenter's display pixel size. Tick calls it on a
    /// thread-pool worker through RenderWithInspection, so implementations must not touch WPF
    /// visuals or other dispatcher-bound state.
    /// </summary>
    protected abstract ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight);

    /// <summary>
    /// When set, this region is used instead of the source's live analysis region in
    /// HighlightBounds and HighlightAnalysisRegion.
    /// </summary>
    internal AnalysisRegion? RenderAnalysisRegion { get; set; }
    /// <summary>Shares one input-region policy between CPU and GPU rasterizers.</summary>
    protected CropRectangle? HighlightBounds(VideoFrame frame)
    {
        // The render-specific region wins over the source region; with neither, there is no
        // highlight.
        AnalysisRegion? region = RenderAnalysisRegion ?? source?.AnalysisRegion;
        // Bounds are returned only for a Highlight-mode region whose recorded source size equals
        // this frame's size. For example, a region recorded on 1920×1080 yields null for a
        // 1280×720 frame, so its geometry is never applied to a raster it was not drawn for.
        return region is not { DisplayMode: AnalysisRegionDisplayMode.Highlight }
            || region.SourceWidth != frame.Width || region.SourceHeight != frame.Height
            ? null : region.Bounds;
    }
    /// <summary>Carries membership, highlight and trace contrast into the trace settings.</summary>
    protected void SetAnalysisTrace(ScopeFrame raster, VideoFrame frame, GpuTraceSettings settings)
    {
        ScopeFrame target = raster;
        VideoFrame source = frame;
        GpuTraceSettings trace = settings;
        // Highlight bounds, the frame's sample mask and the current contrast are written onto the
        // settings just before they are attached to the raster. This keeps GPU traces on the same
        // region policy as the CPU path.
        trace.Highlight = HighlightBounds(frame);
        trace.Mask = frame.SampleMask;
        // TraceContrastPercent reports 0 whenever WHITE trace is active.
        trace.TraceContrast = TraceContrastPercent;
        target.SetTrace(source, trace);
    }
    /// <summary>Tests a raster position against the shared cropped-picture HIGHLIGHT window.</summary>
    protected static bool InHighlight(CropRectangle bounds, int x, int y) =>
        bounds is not null && bounds.ContainsSample(x, y);
    /// <summary>Reuses one highlight buffer across frames for the selected-input crop.</summary>
    protected AnalysisTraceHighlight? PrepareHighlight(VideoFrame frame, int length, int workers)
    {
        // No matching Highlight region means null, and callers then skip all highlight work for
        // this frame.
        CropRectangle? bounds = HighlightBounds(frame);
        if (bounds is null)
        {
            return null;
        }
        // One instance is created lazily and then reset for every frame instead of being
        // reallocated. Each call returns that same object, so a caller must be done with it before
        // the next frame prepares it again.
        analysisHighlight ??= new AnalysisTraceHighlight();
        analysisHighlight.Reset(bounds, length, workers);
        return analysisHighlight;
    }
    /// <summary>
    /// The single reusable highlight buffer owned by this view; it stays null until
    /// PrepareHighlight first needs it.
    /// </summary>
    private AnalysisTraceHighlight? analysisHighlight;

    /// <summary>True when the scope has a numeric white representation driven by RGB inspection.</summary>
    protected virtual bool SupportsColorInspection => false;
    /// <summary>
    /// Exposes the protected virtual flag through the interface without making it public on the
    /// class.
    /// </summary>
    bool IScopeColorInspection.SupportsColorInspection => SupportsColorInspection;

    /// <summary>Sample graticule representations, distinct from participants in whole-array analyses.</summary>
    public virtual bool SupportsWhiteTrace => this is WaveformView or VectorscopeView or ChannelPlotView
        or ChannelVsChannelView or QuadBalanceView or ChromaticityScopeView or ThreeDimensionalScopeView or ComparisonScopeView;
    /// <summary>True when the shared WHITE command applies to this scope.</summary>
    protected bool WhiteTrace =>
        SupportsWhiteTrace && Volatile.Read(ref colorInspection).Colors.WhiteTrace;
    /// <summary>Applies the shared WHITE command to an opaque RGBA trace buffer while respecting color modes.
    /// Always-visible graticules are outside <paramref name="pixels"/> and therefore never affected here.</summary>
    protected void ApplyWhiteTrace(byte[] pixels, int width, int height)
    {
        // No change while WHITE is off or while a Highlight-mode analysis region is shown; the
        // trace keeps its rendered colours in those cases.
        if (!WhiteTrace || HighlightAnalysisRegion)
        {
            return;
        }
        // Walks the buffer four bytes at a time. Any pixel whose first three channels are not all
        // zero becomes full white, and the fourth byte is left alone. For example (12,40,0,255)
        // becomes (255,255,255,255), while (0,0,0,255) stays black.
        for (int i = 0; i < width * height * 4; i += 4)
        {
            if ((pixels[i] | pixels[i + 1] | pixels[i + 2]) != 0)
            {
                pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
            }
        }
    }
    /// <summary>
    /// The colour state is wrapped in a record so that the whole value is swapped as one reference
    /// with Volatile.Write and read in one step by render workers.
    /// </summary>
    private ColorState colorInspection = new(default(ScopeColorInspection));
    /// <summary>
    /// Scopes without colour inspection always report default colours here, even after a command
    /// has been stored.
    /// </summary>
    internal ScopeColorInspection InspectionColors =>
        SupportsColorInspection ? Volatile.Read(ref colorInspection).Colors : default;
    private sealed record ColorState(ScopeColorInspection Colors);
    /// <summary>Receives the shared session-wide command; an unchanged value skips the redraw.</summary>
    public void SetScopeColors(bool monochrome, bool invert, bool whiteTrace = false)
    {
        // Comparing with the current state makes a repeated identical command cost nothing. A real
        // change publishes a new record and bumps the settings revision so the next tick renders
        // again.
        ScopeColorInspection next = new(monochrome, invert, whiteTrace);
        if (colorInspection.Colors == next)
        {
            return;
        }
        Volatile.Write(ref colorInspection, new ColorState(next));
        InvalidateRender();
    }
    /// <summary>
    /// True whenever the effective region is in Highlight mode, whatever the frame size;
    /// ApplyWhiteTrace uses it to leave highlighted traces alone.
    /// </summary>
    private bool HighlightAnalysisRegion =>
        (RenderAnalysisRegion ?? source?.AnalysisRegion) is { DisplayMode: AnalysisRegionDisplayMode.Highlight };
    /// <summary>Applies shared inspection only when the representation asks for it and the source is complete.</summary>
    internal ScopeFrame RenderWithInspection(
        VideoFrame frame, int width, int height)
    {
        // frameSampleMask is saved and restored around the render, so IncludesSample calls inside
        // Render and the compliance pass see this frame's mask, and a nested call leaves the outer
        // value as it was.
        VideoSampleMask? previous = frameSampleMask;
        frameSampleMask = frame.SampleMask;
        try
        {
            ScopeColorInspection inspection = InspectionColors;
            // A comparison scope that colourizes both selected and unselected samples renders this
            // frame without WHITE.
            if (this is ComparisonScopeView && frame.SampleColors is { Colorize: true, ColorizeUnselected: true })
            {
                inspection.WhiteTrace = false;
            }
            // WHITE is marked on the frame itself; SupportsWhiteTrace limits it to the
            // sample-graticule representations.
            ScopeFrame frameResult = Render(frame, width, height);
            if (inspection.WhiteTrace && SupportsWhiteTrace)
            {
                frameResult.SetWhiteTrace();
            }
            // With neither inspection nor WHITE active, only the compliance overlay is added
            // before returning.
            if (!inspection.Active && !inspection.WhiteTrace)
            {
                ApplyComplianceHighlight(frame, frameResult);
                return frameResult;
            }
            // Frames with GPU content carry the inspection settings for the presenter to apply.
            // CPU rasters are recoloured in place over exactly the length of their pixel data.
            if (frameResult.HasGpuContent)
            {
                frameResult.InspectionColors = inspection;
            }
            else
            {
                inspection.Apply(frameResult.WritableBuffer.AsSpan(0, frameResult.Pixels.Length));
            }
            // On the CPU path the compliance marks are written after recolouring, so monochrome or
            // invert does not alter them.
            ApplyComplianceHighlight(frame, frameResult);
            return frameResult;
        }
        finally
        {
            frameSampleMask = previous;
        }
    }
    /// <summary>Marks source code values outside their declared representation range.</summary>
    protected bool FlagValuesOutOfCompliance => Volatile.Read(ref flagValuesOutOfCompliance);
    /// <summary>
    /// Setter that acts only on change. The write is volatile because render workers read the flag
    /// through FlagValuesOutOfCompliance, and a change bumps the revision to re-render.
    /// </summary>
    public void SetFlagValuesOutOfCompliance(bool enabled)
    {
        if (FlagValuesOutOfCompliance == enabled)
        {
            return;
        }
        Volatile.Write(ref flagValuesOutOfCompliance, enabled);
        InvalidateRender();
    }
    private bool flagValuesOutOfCompliance;
    /// <summary>
    /// Marks every source sample whose YUV values fall outside the allowed range, drawing the mark
    /// where the sample lands on this scope's raster.
    /// </summary>
    private void ApplyComplianceHighlight(VideoFrame frame, ScopeFrame result)
    {
        // Only runs with a signal and only for V210 or 8-bit UYVY frames; every other format
        // yields no marks.
        if (!FlagValuesOutOfCompliance || !frame.HasSignal
            || (frame.PixelFormat is not (VideoPixelFormat.V210 or VideoPixelFormat.Uyvy8)))
        {
            return;
        }
        byte[] pixels = result.WritableBuffer;
        // Maps normalised scope coordinates in [0,1] to one raster pixel and paints it. Non-finite
        // or out-of-range points are dropped, and the Min clamp puts 1.0 on the last pixel; for
        // example horizontal 1.0 on a 640-wide raster gives x = 639.
        void Mark(double horizontal, double vertical)
        {
            if (!double.IsFinite(horizontal) || !double.IsFinite(vertical)
                || horizontal < 0d || horizontal > 1d || vertical < 0d || vertical > 1d)
            {
                return;
            }
            int x = Math.Min(result.Width - 1, (int)(horizontal * result.Width));
            int y = Math.Min(result.Height - 1, (int)(vertical * result.Height));
            int offset = (y * result.Width + x) * 4;
            // Overwrites all four bytes of that pixel with a fixed opaque mark value, whatever the
            // trace drew there.
            pixels[offset] = 0; pixels[offset + 1] = 0; pixels[offset + 2] = 255; pixels[offset + 3] = 255;
        }
        // A slot or frame mask forces the per-sample path, because the picture and batch shortcuts
        // below are not given the membership test.
        bool selected = HasSampleMask;
        // A preview rendered at exactly the source size maps samples one to one onto raster
        // pixels, so the whole picture is marked in one call.
        if (this is VideoPreviewView && !selected
            && result.Width == frame.Width && result.Height == frame.Height)
        {
            YuvComplianceBatch.ApplyPicture(frame, pixels);
            return;
        }
        // Vector batches are used only for unmasked frames on CPUs with AVX2; otherwise reference
        // stays default and is never read.
        bool batch = !selected && Avx2.IsSupported;
        YuvComplianceBatch reference = batch ? new YuvComplianceBatch(frame) : default;
        // Previews mark the centre of the sample's own position in the picture. Other scopes mark
        // every point InspectorPoints projects the sample to, so a scope without projections draws
        // no marks.
        void MarkSample(int x, int y)
        {
            if (this is VideoPreviewView)
            {
                Mark((x + 0.5) / frame.Width, (y + 0.5) / frame.Height);
            }
            else
            {
                foreach (Point point in InspectorPoints(frame, x, y))
                {
                    Mark(point.X, point.Y);
                }
            }
        }
        // Each row is sliced by RowBytes, so row padding past the active samples is never read as
        // a sample.
        for (int y = 0; y < frame.Height; y++)
        {
            ReadOnlySpan<byte> row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            int x = 0;
            if (batch)
            {
                // Whole batches of reference.Width samples are tested at once; the tail of the row
                // that does not fill a batch is left for the scalar loop below.
                for (; x <= frame.Width - reference.Width; x += reference.Width)
                {
                    // Each set bit in the result is one violating sample. Clearing the lowest set
                    // bit on every pass visits them left to right; for example a mask of 0b1010
                    // marks offsets 1 and 3 of the batch.
                    for (uint violations = (uint)reference.Violations(row, x, frame.PixelFormat);
                         violations != 0; violations &= violations - 1)
                    {
                        MarkSample(x + BitOperations.TrailingZeroCount(violations), y);
                    }
                }
            }
            // Scalar path for masked frames, machines without AVX2 and batch remainders; each
            // included sample is read and tested on its own.
            for (; x < frame.Width; x++)
            {
                if (IncludesSample(x, y)
                    && YuvComplianceBatch.Violates(
                        VideoInspectionAnalysis.Read(frame, row, x)))
                {
                    MarkSample(x, y);
                }
            }
        }
    }

    /// <summary>True when the scope can inspect a grid section at high magnification.</summary>
    protected virtual bool SupportsRegionInspection => false;
    /// <summary>
    /// Selected grid section, 1 to 9, or 0 when no section is selected.
    /// </summary>
    private int scopeRegion;
    /// <summary>
    /// Bit mask of the sections averaged into the region viewport, as produced by
    /// PictureViewport.SectionMask.
    /// </summary>
    private int scopeRegions;
    /// <summary>
    /// Viewport for the current section selection. Null when no section is selected, which lets
    /// manual navigation take effect in PresentationViewport.
    /// </summary>
    private PictureViewport? scopeRegionViewport;
    /// <summary>The presently assigned grid section.</summary>
    protected int ScopeRegion => scopeRegion;
    /// <summary>Effective viewport, including temporary nested-grid focus.</summary>
    internal PictureViewport PresentationViewport =>
        scopeRegionViewport ?? (pictureNavigationEnabled ? PictureNavigation : PictureViewport.Fit);
    /// <summary>Restricts selectability to scopes whose renderer implements a distinct coordinate transform.</summary>
    public virtual bool SupportsScopeRegion(int section) => SupportsRegionInspection && section is >= 1 and <= 9;
    /// <summary>Default region-of-interest for scopes whose natural coordinate is not frame position.</summary>
    protected virtual PictureViewport ScopeRegionViewport(int section) => PictureViewport.GridSection(section);
    /// <summary>Assigns the section that comparison scopes inspect at high magnification.</summary>
    public void SetScopeRegion(int section, int sections = 0)
    {
        // A section this scope cannot render is treated as 0, clearing the region instead of
        // failing.
        if (section != 0 && !SupportsScopeRegion(section))
        {
            section = 0;
        }
        sections = PictureViewport.SectionMask(section, sections);
        // An unchanged selection returns early, so no viewport update or render invalidation
        // happens.
        if (scopeRegion == section && scopeRegions == sections)
        {
            return;
        }
        scopeRegion = section;
        scopeRegions = sections;
        // While a section is selected, its averaged viewport overrides manual navigation in
        // PresentationViewport until the section is cleared.
        scopeRegionViewport = section == 0 ? null
            : PictureViewport.AverageSections(sections, ScopeRegionViewport);
        ApplyPictureViewport();
    }
    /// <summary>
    /// Offscreen output renderers use their own slot pool, so they do not queue behind on-screen
    /// analysis views.
    /// </summary>
    private FairRenderGate RenderSlots => OffscreenScopeRenderer.IsOffscreen(this)
        ? OutputAnalysisRenderSlots : AnalysisRenderSlots;
    /// <summary>
    /// Each pool admits ProcessorCount / 4 concurrent renders, clamped to 1..2. For example 4 cores
    /// give 1 slot, and 12 cores give 3, clamped to 2.
    /// </summary>
    internal static readonly FairRenderGate AnalysisRenderSlots = new(
        Math.Clamp(Environment.ProcessorCount / 4, 1, 2));
    /// <summary>
    /// Separate pool for views that prepare GPU work before admission, the overlapPreparation path
    /// in Tick.
    /// </summary>
    private static readonly FairRenderGate PreparedGpuRenderSlots = new(
        Math.Clamp(Environment.ProcessorCount / 4, 1, 2));
    private static readonly FairRenderGate OutputAnalysisRenderSlots = new(
        Math.Clamp(Environment.ProcessorCount / 4, 1, 2));
    /// <summary>
    /// GPU-backed surface that receives every rendered frame; it also supplies the display pixel
    /// size, mouse input, trace status and timing.
    /// </summary>
    protected readonly GpuBitmapPresenter presenter;
    /// <summary>
    /// Contrast is reported as 0 whenever WHITE trace is active.
    /// </summary>
    protected int TraceContrastPercent => WhiteTrace ? 0 : traceContrast.Percent;
    internal PhysicalDrawingSurface OutputSurface => presenter;
    private bool pictureNavigationEnabled;
    private bool panningPicture;
    private Point lastPicturePointer;
    /// <summary>
    /// Manual navigation state; it is edited by the navigation controls, persisted by
    /// CaptureGraphNavigation and reset to Fit on a source change.
    /// </summary>
    private PictureViewport pictureViewport = PictureViewport.Fit;
    /// <summary>
    /// Overrides manual navigation while set; manual edits, zoom and panning are refused until it
    /// is cleared.
    /// </summary>
    private PictureViewport? temporaryPictureViewport;
    /// <summary>
    /// Metadata of the last frame actually handed to the presenter; null after a source change
    /// until a new frame is presented.
    /// </summary>
    internal VideoMetadataSample? PresentedMetadata { get; private set; }
    internal event Action<VideoMetadataSample>? FramePresented;
    internal PictureViewport PictureNavigation => temporaryPictureViewport ?? pictureViewport;
    /// <summary>Manual picture navigation, excluding edition-driven nested-grid focus.</summary>
    protected PictureViewport ManualPictureNavigation => pictureViewport;
    /// <summary>
    /// Changing the temporary viewport ends any drag, so a pan does not continue against a
    /// different crop.
    /// </summary>
    protected void SetTemporaryPictureViewport(PictureViewport? viewport)
    {
        if (temporaryPictureViewport == viewport)
        {
            return;
        }
        temporaryPictureViewport = viewport;
        EndPicturePan();
        ApplyPictureViewport();
    }
    /// <summary>
    /// Turns navigation on and routes the wheel zoom shortcut to ZoomPicture.
    /// </summary>
    protected void EnableGraphNavigation()
    {
        EnablePictureNavigation(true);
        WheelShortcuts.Zoom = ZoomPicture;
    }
    /// <summary>
    /// Adds the manual viewport to a copy of the given settings in invariant culture, so restore
    /// reads the same decimal separator on any locale. The temporary viewport is not saved.
    /// </summary>
    protected IReadOnlyDictionary<string, string> CaptureGraphNavigation(IReadOnlyDictionary<string, string> settings) =>
        new Dictionary<string, string>(settings)
        {
            ["graphZoom"] = pictureViewport.Zoom.ToString(CultureInfo.InvariantCulture),
            ["graphCenterX"] = pictureViewport.CenterX.ToString(CultureInfo.InvariantCulture),
            ["graphCenterY"] = pictureViewport.CenterY.ToString(CultureInfo.InvariantCulture)
        };
    protected void RestoreGraphNavigation(IReadOnlyDictionary<string, string> settings)
    {
        // Missing, unparsable or non-finite values fall back to the matching field of the current
        // viewport.
        double Read(string key, double fallback) =>
            settings.TryGetValue(key, out string? text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value) ? value : fallback;
        // Zoom is clamped to 1..16, and the restored viewport is passed through a zero-length Pan,
        // the same step every navigation setter uses, before it is applied.
        pictureViewport = new PictureViewport(Math.Clamp(Read("graphZoom", pictureViewport.Zoom), 1d, 16d),
            Read("graphCenterX", pictureViewport.CenterX), Read("graphCenterY", pictureViewport.CenterY)).Pan(new Vector());
        ApplyPictureViewport();
    }
    protected virtual bool PicturePanToolActive => true;
    protected virtual Cursor? PictureToolCursor => null;
    /// <summary>
    /// Controls bind to manual navigation: zoom from 1 to 16 in 0.25 steps and centres from 0 to 1
    /// in 0.025 steps, all enabled only through CanEditNavigation.
    /// </summary>
    protected IEnumerable<ScopeControl> PictureNavigationControls()
    {
        yield return ScopeControl.BoundedNumber("zoom", "Viewport zoom", NavigationZoom, SetNavigationZoom,
            1d, 16d, 0.25, "×", false, CanEditNavigation);
        yield return ScopeControl.BoundedNumber("center-x", "Viewport center X", NavigationCenterX, SetNavigationCenterX,
            0d, 1d, 0.025, null, false, CanEditNavigation);
        yield return ScopeControl.BoundedNumber("center-y", "Viewport center Y", NavigationCenterY, SetNavigationCenterY,
            0d, 1d, 0.025, null, false, CanEditNavigation);
        yield return ScopeControl.Action("fit-viewport", "Fit viewport", FitPresentation, CanEditNavigation);
    }
    /// <summary>
    /// Editing is allowed only with navigation on, no grid section selected and no temporary
    /// viewport.
    /// </summary>
    private bool CanEditNavigation() =>
        pictureNavigationEnabled && scopeRegion == 0 && !temporaryPictureViewport.HasValue;
    /// <summary>
    /// Every setter goes through a zero-length Pan before the viewport is applied, matching
    /// RestoreGraphNavigation.
    /// </summary>
    private void SetNavigationViewport(PictureViewport viewport)
    {
        pictureViewport = viewport.Pan(new Vector());
        ApplyPictureViewport();
    }
    private double NavigationZoom() => pictureViewport.Zoom;
    /// <summary>
    /// PictureViewport is a value type, so the field is copied, one member changed, and the whole
    /// value applied again.
    /// </summary>
    private void SetNavigationZoom(double value)
    {
        PictureViewport viewport = pictureViewport;
        viewport.Zoom = value;
        SetNavigationViewport(viewport);
    }
    private double NavigationCenterX() => pictureViewport.CenterX;
    private void SetNavigationCenterX(double value)
    {
        PictureViewport viewport = pictureViewport;
        viewport.CenterX = value;
        SetNavigationViewport(viewport);
    }
    private double NavigationCenterY() => pictureViewport.CenterY;
    private void SetNavigationCenterY(double value)
    {
        PictureViewport viewport = pictureViewport;
        viewport.CenterY = value;
        SetNavigationViewport(viewport);
    }
    /// <summary>
    /// Panning needs navigation, the pan tool, no section and no temporary viewport, and a zoom
    /// above 1; at fit there is nothing to move.
    /// </summary>
    internal bool CanPanPresentation => pictureNavigationEnabled && PicturePanToolActive && scopeRegion == 0
        && !temporaryPictureViewport.HasValue && pictureViewport.Zoom > 1d;
    /// <summary>
    /// Number of side-by-side picture columns drawn in one raster; pan, zoom anchors and hover
    /// markers divide the image width by it.
    /// </summary>
    protected virtual int PictureColumns => 1;
    internal void PanPresentation(Vector movement)
    {
        // Non-finite movement is ignored; the drag handler divides by the picture size, which can
        // yield infinity or NaN when a bound is zero.
        if (!CanPanPresentation || !double.IsFinite(movement.X) || !double.IsFinite(movement.Y))
        {
            return;
        }
        // Movement arrives as a fraction of the whole image; multiplying X by the column count
        // makes it a fraction of one column. For example dragging a quarter of a two-column image
        // moves half a column.
        movement.X *= PictureColumns;
        pictureViewport = pictureViewport.Pan(movement);
        ApplyPictureViewport();
    }
    /// <summary>
    /// Refused while a section or a temporary viewport controls the picture.
    /// </summary>
    internal void FitPresentation()
    {
        if (scopeRegion != 0 || temporaryPictureViewport.HasValue)
        {
            return;
        }
        pictureViewport = PictureViewport.Fit;
        ApplyPictureViewport();
        EndPicturePan();
    }
    /// <summary>
    /// Disabling ends any drag; the tooltip describes the gestures only while navigation is
    /// enabled.
    /// </summary>
    protected void EnablePictureNavigation(bool enabled)
    {
        pictureNavigationEnabled = enabled;
        if (!enabled)
        {
            EndPicturePan();
        }
        presenter.ToolTip = enabled ? "Wheel to zoom • drag to pan • double-click to fit" : null;
        ApplyPictureViewport();
    }
    /// <summary>
    /// Wheel zoom anchors at the pointer when it is over the picture and at the centre otherwise;
    /// it is refused under a section or temporary viewport.
    /// </summary>
    protected void ZoomPicture(int steps)
    {
        if (temporaryPictureViewport.HasValue || scopeRegion != 0)
        {
            return;
        }
        Rect bounds = PictureImageBounds();
        Point pointer = Mouse.GetPosition(presenter);
        Point anchor = bounds.Contains(pointer) ? PictureZoomAnchor(pointer, bounds) : new Point(0.5, 0.5);
        pictureViewport = pictureViewport.ZoomAt(steps, anchor);
        ApplyPictureViewport();
    }
    /// <summary>
    /// Turns a pointer into a 0..1 anchor inside one picture column. With two columns, x at 75% of
    /// the image gives column 1.5, minus floor 1, so 0.5. The Min keeps the right edge in the last
    /// column: column 2 minus 1 gives 1.0. Y is not clamped.
    /// </summary>
    private Point PictureZoomAnchor(Point pointer, Rect bounds)
    {
        double column = Math.Clamp((pointer.X - bounds.X) / Math.Max(1d, bounds.Width), 0d, 1d) * PictureColumns;
        return new Point(column - Math.Min(PictureColumns - 1, Math.Floor(column)),
            (pointer.Y - bounds.Y) / Math.Max(1d, bounds.Height));
    }
    /// <summary>
    /// Rectangle, in presenter layout units, where the picture is drawn inside the presenter,
    /// letterboxed to the display aspect ratio when that is preserved.
    /// </summary>
    protected Rect PictureImageBounds()
    {
        (int width, int height) = presenter.DisplayPixelSize;
        Int32Rect viewport = GpuBitmapPresenter.Viewport(width, height, PreserveAspectRatio ? DisplayAspectRatio : 0d);
        // The device-pixel viewport is scaled into layout units by the ratio of the presenter's
        // actual size to its pixel size.
        double scaleX = Math.Max(1d, presenter.ActualWidth) / width;
        double scaleY = Math.Max(1d, presenter.ActualHeight) / height;
        return new Rect(viewport.X * scaleX, viewport.Y * scaleY, viewport.Width * scaleX, viewport.Height * scaleY);
    }
    /// <summary>
    /// Single path for every viewport change: it pushes the viewport to the presenter, redraws the
    /// inspector overlay, notifies subclasses and bumps the revision so the next tick renders.
    /// </summary>
    private void ApplyPictureViewport()
    {
        presenter.SetPictureViewport(PresentationViewport);
        inspector?.InvalidateVisual();
        OnPresentationViewportChanged();
        InvalidateRender();
    }
    protected virtual void OnPresentationViewportChanged() { }
    /// <summary>
    /// Releases mouse capture if held and restores the tool cursor; with no pan active it only
    /// resets the cursor.
    /// </summary>
    protected void EndPicturePan()
    {
        panningPicture = false;
        if (presenter.IsMouseCaptured)
        {
            presenter.ReleaseMouseCapture();
        }
        presenter.Cursor = PictureToolCursor;
    }
    /// <summary>
    /// Output state decides whether references are published as active, so the reference registry
    /// is refreshed.
    /// </summary>
    public void SetOutputEnabled(bool enabled)
    {
        outputEnabled = enabled;
        PublishReferenceState();
    }
    public void SetOutputResolution(int width, int height) => presenter.SetOutputResolution(width, height);
    /// <summary>
    /// Snapshots references, inspector position and pin, region, navigation and colours now, and
    /// returns an action that replays them onto another view later. The action ignores targets that
    /// are not RealtimeScopeView and carries no disposables.
    /// </summary>
    public virtual ScopeOutputState CaptureOutputState()
    {
        // References are copied into a new array, so later edits on this view do not change the
        // snapshot.
        ScopeReference[] capturedReferences = [.. references];
        Point? position = lastInspectorPosition;
        bool pinned = inspectorPinned;
        int region = scopeRegion;
        int regions = scopeRegions;
        PictureViewport navigation = PictureNavigation;
        ScopeColorInspection colors = colorInspection.Colors;
        return new ScopeOutputState(target =>
        {
            if (target is not RealtimeScopeView view)
            {
                return;
            }
            view.SetScopeColors(colors.Monochrome, colors.Invert, colors.WhiteTrace);
            // References are replaced only when they differ, so equal lists cause no republishing.
            if (!capturedReferences.SequenceEqual(view.references))
            {
                view.SetReferences(capturedReferences);
            }
            // The target's readout is refreshed, or reset when there is no position, only when
            // position or pin actually changed.
            if (view.lastInspectorPosition != position || view.inspectorPinned != pinned)
            {
                view.lastInspectorPosition = position;
                view.inspectorPinned = pinned;
                if (position is null)
                {
                    view.OnPointInspectorReset();
                }
                else
                {
                    view.RefreshPointInspectorReadout();
                }
            }
            // The section is applied before navigation; SetScopeRegion returns early when nothing
            // changed.
            view.SetScopeRegion(region, regions);
            // Equal navigation stops here. Otherwise the target's temporary viewport is dropped
            // and the captured effective viewport becomes its manual viewport.
            if (view.PictureNavigation == navigation)
            {
                return;
            }
            view.temporaryPictureViewport = null;
            view.pictureViewport = navigation;
            view.ApplyPictureViewport();
        }, Array.Empty<IDisposable>());
    }
    /// <summary>
    /// Immediate counterpart of CaptureOutputState: it copies this view's current state straight
    /// onto the target instead of taking a snapshot.
    /// </summary>
    public virtual void CopyOutputStateTo(IScopeView target)
    {
        if (target is not RealtimeScopeView view)
        {
            return;
        }
        ScopeColorInspection colors = colorInspection.Colors;
        view.SetScopeColors(colors.Monochrome, colors.Invert, colors.WhiteTrace);
        if (!references.SequenceEqual(view.references))
        {
            view.SetReferences(references);
        }
        if (view.lastInspectorPosition != lastInspectorPosition || view.inspectorPinned != inspectorPinned)
        {
            view.lastInspectorPosition = lastInspectorPosition;
            view.inspectorPinned = inspectorPinned;
            if (lastInspectorPosition is null)
            {
                view.OnPointInspectorReset();
            }
            else
            {
                view.RefreshPointInspectorReadout();
            }
        }
        view.SetScopeRegion(scopeRegion, scopeRegions);
        if (view.PictureNavigation == PictureNavigation)
        {
            return;
        }
        view.temporaryPictureViewport = null;
        view.pictureViewport = PictureNavigation;
        view.ApplyPictureViewport();
    }
    /// <summary>
    /// Overlay text that stays visible until a frame with signal is presented.
    /// </summary>
    private readonly TextBlock waiting;
    /// <summary>
    /// Registration with ScopeScheduler; UpdateSchedule disposes and recreates it.
    /// </summary>
    private IDisposable? scheduleRegistration;
    private bool displaySuspended;
    private bool outputEnabled;
    /// <summary>
    /// Token from the source's DeferPlaybackStartup. It is held until this view has presented a
    /// frame with no trace in flight and no unpublished output, and released on unload, suspension
    /// or source change.
    /// </summary>
    private IDisposable? playbackPreparation;

    protected SharedFrameSource? source;
    /// <summary>
    /// 1 while a Tick is in progress; set with Interlocked.Exchange, so an overlapping tick returns
    /// at once.
    /// </summary>
    private int rendering;
    /// <summary>
    /// Identity of the last presented frame; -1 forces the next frame to render whatever its
    /// identity.
    /// </summary>
    private long lastFrameIdentity = -1L;
    private long lastSourceSequence;
    /// <summary>Skips a frame that directly follows the last rendered one while rendering at half rate.</summary>
    internal static bool ShouldSkipHalfRateFrame(
        bool halfRate, long previousIdentity, long previousSequence, long nextIdentity, long nextSequence, bool refresh) =>
        halfRate && !refresh && previousIdentity >= 0 && nextIdentity != previousIdentity
        && nextSequence > previousSequence && nextSequence - previousSequence < 2;
    /// <summary>
    /// Display size used for the last presented frame; a size change forces a render even of the
    /// same frame.
    /// </summary>
    private (int Width, int Height) lastRenderSize;
    /// <summary>
    /// Bumped on source change, unload and suspension; work captured under an older value is
    /// dropped after each await.
    /// </summary>
    private int sourceGeneration;
    /// <summary>
    /// Bumped by InvalidateRender on any setting change; compared with lastSettingsRevision to
    /// force a render and to reject results rendered under older settings.
    /// </summary>
    private int settingsRevision;
    private int lastSettingsRevision = -1;
    private TraceWidth? traceSizing;
    protected readonly TraceContrast traceContrast = new();
    /// <summary>
    /// Epoch captured when a render starts, so PersistenceEpoch stays stable while that render
    /// runs.
    /// </summary>
    private long renderPersistenceEpoch;
    /// <summary>
    /// Set by ConfigureComparisonRender; when present it overrides the computed epoch.
    /// </summary>
    private long? comparisonEpoch;
    protected double TraceDpiScale { get; private set; } = 1;
    protected bool HalfFrameRate { get; private set; }
    /// <summary>
    /// Toggling half rate discards presenter timing, bumps the revision and reschedules at 30 ticks
    /// instead of 60.
    /// </summary>
    protected void SetHalfFrameRate(bool enabled)
    {
        if (HalfFrameRate == enabled)
        {
            return;
        }
        HalfFrameRate = enabled;
        RetryGpuTrace();
        UpdateSchedule();
    }
    protected bool GpuDensityAvailable { get; private set; }
    /// <summary>
    /// Drops presenter timing and bumps the revision, so the next tick renders again through
    /// whichever path is available.
    /// </summary>
    protected void RetryGpuTrace()
    {
        presenter.DiscardTiming();
        InvalidateRender();
    }
    /// <summary>
    /// Monotonic clock for the FPS figure and for render enqueue times.
    /// </summary>
    private readonly Stopwatch performanceClock = Stopwatch.StartNew();
    private string performanceText = "GPU • -- FPS";
    private long presentedFrames;
    private long measuredFrames;
    private TimeSpan measuredAt;
    /// <summary>
    /// Settings revision for which performanceMode was built; -1 forces the first build.
    /// </summary>
    private int performanceSettingsRevision = -1;
    private string performanceMode = "";

    /// <summary>Reschedules after source-independent facts such as container output resolution.</summary>
    private void UpdateSchedule()
    {
        // The existing registration is always disposed first, so a view never holds two
        // registrations.
        presenter.PicturePriority = HasPicturePriority;
        scheduleRegistration?.Dispose();
        scheduleRegistration = null;
        // Only a loaded, unsuspended view with a source is scheduled; otherwise it stays
        // unregistered until Loaded, SetSource, resume or a half-rate change calls this again.
        if (IsLoaded && !displaySuspended && source is not null)
        {
            scheduleRegistration = ScopeScheduler.Register(Dispatcher,
                () =>
                {
                    // Ticks only while visible, feeding an output or observed by FrameReady;
                    // otherwise presenter timing is discarded instead of rendering.
                    if (IsVisible || outputEnabled || FrameReady is not null)
                    {
                        Tick(this, EventArgs.Empty);
                    }
                    else
                    {
                        presenter.DiscardTiming();
                    }
                },
                !RequiresAnalysisSlot || HasPicturePriority,
                HalfFrameRate ? 30 : 60, CanStartRender, () => ScopeScheduling.GetIsPreferred(this),
                HasPicturePriority);
        }
    }
    /// <summary>
    /// Admission test the scheduler runs before a tick. It also publishes finished presenter output
    /// and releases the playback startup deferral once this view has presented.
    /// </summary>
    private bool CanStartRender()
    {
        if (displaySuspended)
        {
            return false;
        }
        try
        {
            presenter.PublishReady();
            // After a first presentation with no trace in flight and nothing unpublished, the
            // playback startup deferral is released.
            if (lastFrameIdentity >= 0 && !presenter.IsTraceBusy && !presenter.HasUnpublishedOutput)
            {
                playbackPreparation?.Dispose();
                playbackPreparation = null;
            }
            // Analysis views stand back while the source needs decode headroom.
            if (RequiresAnalysisSlot && source?.NeedsDecodeHeadroom == true)
            {
                return false;
            }
            // Hidden, output-free and unobserved views are admitted so the scheduler callback runs
            // its discard-timing branch.
            if (!IsVisible && !outputEnabled && FrameReady is null)
            {
                return true;
            }
            if (Volatile.Read(ref rendering) != 0)
            {
                return false;
            }
            // Finish publishing an already prepared trace before admitting its successor; otherwise a
            // 60 Hz source leaves submitted work visually unpublished across repeated slot refusals.
            if (presenter.IsTraceBusy || RequiresAnalysisSlot
                && IsVisible && !outputEnabled && FrameReady is null && presenter.HasUnpublishedOutput)
            {
                return false;
            }
            // Views that need CPU source preparation are admitted without acquiring a frame here;
            // Tick acquires it on a worker instead.
            if (RequiresSourcePreparation)
            {
                return true;
            }
            using VideoFrame? frame = AcquireSourceFrame(source);
            if (frame is null)
            {
                return false;
            }
            (int width, int height) = presenter.DisplayPixelSize;
            // A change of size, settings revision or additional identity forces a render even for
            // the frame already shown.
            bool refresh = width != lastRenderSize.Width || height != lastRenderSize.Height
                        || settingsRevision != lastSettingsRevision
                        || AdditionalFrameIdentity != lastAdditionalIdentity;
            // Admits when something changed and the half-rate rule does not skip this frame.
            return (refresh || frame.Identity != lastFrameIdentity)
                && !ShouldSkipHalfRateFrame(HalfFrameRate, lastFrameIdentity,
                    lastSourceSequence, frame.Identity, frame.Sequence, refresh);
        }
        catch (Exception exception)
        {
            // Any failure refuses this tick and is logged with throttling; the scheduler asks
            // again later.
            DiagnosticLog.WriteThrottled("Readiness:" + PerformanceKind, "Scope readiness failed; retrying", exception);
            return false;
        }
    }
    private long lastAdditionalIdentity = -1L;
    internal bool HasRenderWork => Volatile.Read(ref rendering) != 0;
    /// <summary>
    /// Subclasses return an extra identity for inputs outside the frame; a change triggers a render
    /// just like a new frame does.
    /// </summary>
    protected virtual long AdditionalFrameIdentity => -1L;
    /// <summary>CPU-only/unpublished facts that require source work before the GPU-trace queue.</summary>
    protected virtual bool RequiresSourcePreparation =>
        source?.AnalysisRegion is not null || source?.HasPresentationLut == true && !source.DefersLutPixels;
    /// <summary>Acquires the frame selected by RENDER mode; disposal is the caller's responsibility.</summary>
    protected virtual VideoFrame? AcquireSourceFrame(SharedFrameSource? current) => current?.AcquireForAnalysis(true);
    protected virtual string PerformanceKind => GetType().Name;
    /// <summary>
    /// Observers receive every computed frame. Any subscriber turns off the direct GPU path and GPU
    /// trace and density, so a CPU raster exists to publish.
    /// </summary>
    public event Action<ScopeFrame>? FrameReady;
    internal ScopeWheelShortcuts WheelShortcuts { get; } = new ScopeWheelShortcuts();
    /// <summary>
    /// Scope-space points last projected for the shared picture hover marker.
    /// </summary>
    private Point[] pictureHoverPoints = [];
    private int pictureHoverVersion = -1;
    private int pictureHoverRevision = -1;
    private long pictureHoverFrame = -1L;
    private bool pictureHoverBusy;
    /// <summary>
    /// Tick count when the last projection started, used to limit projections to one per 100 ms.
    /// </summary>
    private long pictureHoverStarted;

    protected RealtimeScopeView()
    {
        Background = new SolidColorBrush(Color.FromRgb(16, 16, 16));
        ClipToBounds = true;
        presenter = new GpuBitmapPresenter { TraceName = GetType().Name };
        // Wheel input must pass the subclass filter and, while picture navigation is on, arrive
        // over the presenter.
        WheelShortcuts.Attach(this,
            args => AcceptWheelInput(args) && (!pictureNavigationEnabled || presenter.IsMouseOver), presenter);
        // New presenter content resets the identity and revision trackers so the next tick renders
        // again.
        presenter.LoadContent += (_, _) =>
        {
            lastFrameIdentity = -1L;
            lastSettingsRevision = -1;
        };
        waiting = new TextBlock
        {
            Text = "WAITING FOR SIGNAL",
            Foreground = new SolidColorBrush(Color.FromRgb(120, 120, 120)),
            FontSize = 15.3,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Children order sets drawing order: presenter, waiting text, then the inspector and
        // reference layers added by the initialisers.
        Children.Add(presenter);
        Children.Add(waiting);
        InitializePointInspector();
        InitializeReferences();
        // Pinch zooms the picture about the pinch origin while navigating, otherwise scales the
        // scope through the shortcut handler; it is ignored under a section or temporary viewport.
        WheelShortcuts.Pinch = (factor, origin) =>
        {
            if (scopeRegion != 0 || temporaryPictureViewport.HasValue)
            {
                return;
            }
            if (!pictureNavigationEnabled)
            {
                WheelShortcuts.ZoomScale(factor);
                return;
            }
            Rect bounds = PictureImageBounds();
            pictureViewport = pictureViewport.ZoomBy(factor, PictureZoomAnchor(origin, bounds));
            ApplyPictureViewport();
        };
        WheelShortcuts.TouchPan = PanPresentation;
        // A left click starts a pan, or refits on double-click; any modifier key, section,
        // temporary viewport or inactive pan tool leaves the click to other handlers.
        presenter.MouseLeftButtonDown += (_, args) =>
        {
            if (!pictureNavigationEnabled || !PicturePanToolActive || temporaryPictureViewport.HasValue
                || scopeRegion != 0 || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }
            if (args.ClickCount == 2)
            {
                pictureViewport = PictureViewport.Fit;
                ApplyPictureViewport();
                EndPicturePan();
                args.Handled = true;
                return;
            }
            // A drag starts only at zoom above 1 and on the picture itself.
            if (pictureViewport.Zoom <= 1d || !PictureImageBounds().Contains(args.GetPosition(presenter)))
            {
                return;
            }
            lastPicturePointer = args.GetPosition(presenter);
            // Panning begins only if mouse capture succeeds.
            if (presenter.CaptureMouse())
            {
                panningPicture = true;
                presenter.Cursor = Cursors.Hand;
                args.Handled = true;
            }
        };
        presenter.MouseMove += (_, args) =>
        {
            if (!panningPicture)
            {
                return;
            }
            // A button released elsewhere ends the pan on the next move.
            if (args.LeftButton != MouseButtonState.Pressed)
            {
                EndPicturePan();
                return;
            }
            Point pointer = args.GetPosition(presenter);
            Rect bounds = PictureImageBounds();
            Vector movement = pointer - lastPicturePointer;
            lastPicturePointer = pointer;
            // Pixel deltas become fractions of the picture size before PanPresentation scales X by
            // the column count.
            PanPresentation(new Vector(movement.X / bounds.Width, movement.Y / bounds.Height));
            args.Handled = true;
        };
        presenter.MouseLeftButtonUp += (_, args) =>
        {
            if (!panningPicture)
            {
                return;
            }
            EndPicturePan();
            args.Handled = true;
        };
        // When capture is lost to another element, panning stops without trying to release capture
        // again.
        presenter.LostMouseCapture += (_, _) =>
        {
            panningPicture = false;
            presenter.Cursor = PictureToolCursor;
        };
        // Loading resets the last identity so the first tick renders, then registers with the
        // scheduler.
        Loaded += (_, _) =>
        {
            lastFrameIdentity = -1L;
            UpdateSchedule();
        };
        // Unloading drops the schedule and deferral and bumps the generation, so an in-flight tick
        // discards its result.
        Unloaded += (_, _) =>
        {
            EndPicturePan();
            playbackPreparation?.Dispose();
            playbackPreparation = null;
            scheduleRegistration?.Dispose();
            scheduleRegistration = null;
            Interlocked.Increment(ref sourceGeneration);
        };
    }
    public FrameworkElement Element => this;
    public virtual FrameworkElement? PrimarySelector => null;
    public virtual FrameworkElement? OptionsElement => null;
    public virtual double DisplayAspectRatio => 16d / 9d;
    public string PerformanceText => performanceText;
    public virtual IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string>();
    public virtual void RestoreSettings(IReadOnlyDictionary<string, string> settings) { }
    public bool PreserveAspectRatio
    {
        get => presenter.PreserveSourceAspectRatio;
        protected set => presenter.PreserveSourceAspectRatio = value;
    }
    /// <summary>
    /// Swaps sources: moves event subscriptions, resets navigation, region, inspector and
    /// presenter, then bumps the generation so work started for the old source is dropped.
    /// </summary>
    public virtual void SetSource(SharedFrameSource? value)
    {
        playbackPreparation?.Dispose();
        playbackPreparation = null;
        // Only a view that will show or export frames asks the new source to defer playback
        // startup.
        if (IsLoaded && (IsVisible || outputEnabled || FrameReady is not null))
        {
            playbackPreparation = value?.DeferPlaybackStartup?.Invoke();
        }
        ResetPointInspector();
        ClearInspectorFrames();
        // Handlers are detached from the old source first, so it no longer triggers renders on
        // this view.
        if (source is not null)
        {
            source.LutChanged -= InvalidateRender;
            source.AnalysisRegionChanged -= InvalidateRender;
            source.AnalysisSelectionChanged -= InvalidateRender;
            source.SignalOverridesChanged -= InvalidateRender;
        }
        source = value;
        // Reference registration reads the current source, so it must follow the assignment above.
        RegisterReferenceSource();
        if (source is not null)
        {
            source.LutChanged += InvalidateRender;
            source.AnalysisRegionChanged += InvalidateRender;
            source.AnalysisSelectionChanged += InvalidateRender;
            source.SignalOverridesChanged += InvalidateRender;
        }
        temporaryPictureViewport = null;
        scopeRegion = 0;
        scopeRegions = 0;
        scopeRegionViewport = null;
        pictureViewport = PictureViewport.Fit;
        ApplyPictureViewport();
        EndPicturePan();
        UpdateSchedule();
        Interlocked.Increment(ref sourceGeneration);
        // Identity reset forces the next frame to render.
        Interlocked.Exchange(ref lastFrameIdentity, -1L);
        presenter.Clear();
        waiting.Visibility = Visibility.Visible;
        PresentedMetadata = null;
        // Subclasses are told no frame is presented yet.
        OnFramePresented(null, false);
    }
    /// <summary>
    /// Suspending releases the playback deferral. Either direction bumps the generation and
    /// discards timing, and resuming also forces a fresh render.
    /// </summary>
    public virtual void SetDisplaySuspended(bool suspended)
    {
        if (displaySuspended == suspended)
        {
            return;
        }
        displaySuspended = suspended;
        if (suspended)
        {
            playbackPreparation?.Dispose();
            playbackPreparation = null;
        }
        Interlocked.Increment(ref sourceGeneration);
        presenter.DiscardTiming();
        if (!suspended)
        {
            Interlocked.Exchange(ref lastFrameIdentity, -1L);
        }
        UpdateSchedule();
    }
    /// <summary>
    /// Any selection, toggle or range change inside the given elements bumps the settings revision;
    /// handled events are included, so a control that handles its own event still triggers a
    /// render.
    /// </summary>
    protected void ObserveRenderSettings(params FrameworkElement[] elements)
    {
        foreach (FrameworkElement element in elements)
        {
            element.AddHandler(Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler((_, _) => InvalidateRender()), true);
            element.AddHandler(ToggleButton.CheckedEvent,
                new RoutedEventHandler((_, _) => InvalidateRender()), true);
            element.AddHandler(ToggleButton.UncheckedEvent,
                new RoutedEventHandler((_, _) => InvalidateRender()), true);
            element.AddHandler(RangeBase.ValueChangedEvent,
                new RoutedPropertyChangedEventHandler<double>((_, _) => InvalidateRender()), true);
        }
    }
    internal virtual IReadOnlyDictionary<string, double> OutputTraceBaselines => traceSizing is not null
        ? new Dictionary<string, double> { ["outputAutoTraceScale"] = traceSizing.OutputBaseline }
        : new Dictionary<string, double>();
    internal string TraceOutputBaseline => traceSizing?.OutputOverrideSetting ?? "";
    internal double TraceBaseline => traceSizing?.OutputBaseline ?? 1d;
    /// <summary>
    /// Trace width changes also invalidate the render.
    /// </summary>
    protected void ConfigureTraceSizing(TraceWidth width)
    {
        traceSizing = width;
        width.Changed += InvalidateRender;
    }
    /// <summary>
    /// Only increments the revision; rendering happens on the next admitted tick.
    /// </summary>
    protected void InvalidateRender() => Interlocked.Increment(ref settingsRevision);
    /// <summary>
    /// Lets comparison rendering fix DPI scale, GPU availability and the persistence epoch from
    /// outside the tick.
    /// </summary>
    internal void ConfigureComparisonRender(bool trace, bool density, long epoch, double dpiScale = 1d)
    {
        TraceDpiScale = dpiScale;
        if (traceSizing is not null)
        {
            traceSizing.DpiScale = dpiScale;
        }
        GpuTraceAvailable = trace;
        GpuDensityAvailable = density;
        comparisonEpoch = epoch;
    }
    /// <summary>
    /// Packs the generation into the high 32 bits and the revision into the low 32; generation 3
    /// and revision 7 give 0x0000000300000007. While a render runs, the epoch captured at its start
    /// is returned instead.
    /// </summary>
    protected long PersistenceEpoch => comparisonEpoch ?? (Volatile.Read(ref rendering) == 0
        ? (long)Volatile.Read(ref sourceGeneration) << 32 | (uint)Volatile.Read(ref settingsRevision)
        : renderPersistenceEpoch);
    protected bool GpuTraceAvailable { get; private set; }

    /// <summary>True when rendering must acquire one of the shared analysis render slots.</summary>
    protected virtual bool RequiresAnalysisSlot => true;
    protected virtual bool HasPicturePriority => false;
    /// <summary>Allows compute preprocessing only when this view can hand GPU work to its trace surface.</summary>
    protected virtual bool CanPrepareBeforeGpuAdmission => false;
    /// <summary>Optional GPU-trace path. The base implementation always uses the CPU presenter.</summary>
    protected virtual bool TryPresentGpu(VideoFrame frame, GpuBitmapPresenter target) => false;
    protected virtual bool AcceptWheelInput(MouseWheelEventArgs args) => true;
    /// <summary>
    /// The default async path wraps the synchronous TryPresentGpu and ignores the isCurrent
    /// callback.
    /// </summary>
    protected virtual ValueTask<bool> TryPresentGpuAsync(
        VideoFrame frame, GpuBitmapPresenter target, Func<bool> isCurrent) =>
        ValueTask.FromResult(TryPresentGpu(frame, target));
    protected virtual void OnFramePresented(VideoAncillaryData? ancillaryData, bool hasSignal) { }

    /// <summary>
    /// Main render step, run on the dispatcher. It validates, may reserve GPU admission, tries a
    /// direct GPU present, otherwise renders on a worker under an analysis slot and submits the
    /// raster. Every await is followed by generation and revision checks, so work outdated by a
    /// source or setting change is dropped rather than shown.
    /// </summary>
    private async void Tick(object? sender, EventArgs e)
    {
        SharedFrameSource? current = source;
        // Returns without touching any state when there is no source, display is suspended or an
        // analysis view must leave decode headroom.
        if (current is null || displaySuspended || RequiresAnalysisSlot && current.NeedsDecodeHeadroom)
        {
            return;
        }
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // A DPI change counts as a settings change, so the trace is rendered again at the new
        // scale.
        if (TraceDpiScale != dpi.DpiScaleY)
        {
            InvalidateRender();
        }
        TraceDpiScale = dpi.DpiScaleY;
        if (traceSizing is not null)
        {
            traceSizing.DpiScale = TraceDpiScale;
        }
        // Collects finished presenter timing before deciding whether to render.
        RetireRenderTiming();
        // Only one tick renders at a time; the flag is cleared in the outer finally.
        if (Interlocked.Exchange(ref rendering, 1) != 0)
        {
            return;
        }
        bool analysisAdmission = false;
        // Overlap mode renders on a worker before taking GPU admission; it is off for offscreen
        // views and for views needing source preparation.
        bool overlapPreparation = ScopeScheduling.OverlapGpuPreparation && CanPrepareBeforeGpuAdmission
            && !RequiresSourcePreparation && !OffscreenScopeRenderer.IsOffscreen(this);
        // Generation and revision captured here define what counts as current for this whole tick.
        int generation = Volatile.Read(ref sourceGeneration);
        int revision = Volatile.Read(ref settingsRevision);
        try
        {
            // The performance label is rebuilt only when settings changed, from the fixed key list
            // in that order; for example keys mode and layout give "mode=<value>;layout=<value>".
            if (performanceSettingsRevision != revision)
            {
                IReadOnlyDictionary<string, string> selectedSettings = CaptureSettings();
                string[] knownKeys =
                [
                    "mode", "channel", "display", "layout", "renderMode", "viewMode", "colorMode",
                    "gpuRendering", "fullInputResolution", "representation", "gpuTrace"
                ];
                performanceMode = string.Join(';', knownKeys
                    .Where(selectedSettings.ContainsKey)
                    .Select(key => key + "=" + selectedSettings[key]));
                performanceSettingsRevision = revision;
            }
            string operationMode = performanceMode;
            // Analysis views outside overlap mode reserve presenter admission before any work when
            // a GPU trace or density path exists; views with FrameReady observers skip this.
            if (!overlapPreparation && RequiresAnalysisSlot && FrameReady is null
                && (presenter.SupportsGpuTrace || presenter.SupportsGpuDensity))
            {
                if (!await presenter.BeginAnalysisAsync())
                {
                    return;
                }
                // If anything changed while waiting, the admission is handed back at once.
                if (generation != Volatile.Read(ref sourceGeneration)
                    || revision != Volatile.Read(ref settingsRevision)
                    || displaySuspended || current.NeedsDecodeHeadroom)
                {
                    presenter.EndAnalysisPreparation();
                    return;
                }
                analysisAdmission = true;
                // Continues at the admission dispatcher priority.
                await Dispatcher.Yield(ScopeScheduling.AdmissionPriority);
            }
            if (!IsVisible && !outputEnabled && FrameReady is null)
            {
                return;
            }
            // Source-preparing views compute the extra identity and acquire the frame on the
            // thread pool instead of the dispatcher.
            long additionalIdentity = RequiresSourcePreparation
                ? await Task.Run(() => AdditionalFrameIdentity)
                : AdditionalFrameIdentity;
            // While a trace is still in flight this tick presents nothing.
            if (presenter.IsTraceBusy)
            {
                return;
            }
            (int width, int height) renderSize = presenter.DisplayPixelSize;
            using (VideoFrame? latest = RequiresSourcePreparation
                ? await Task.Run(() => AcquireSourceFrame(current)) : AcquireSourceFrame(current))
            {
                if (generation != Volatile.Read(ref sourceGeneration)
                    || revision != Volatile.Read(ref settingsRevision)
                    || (!IsVisible && !outputEnabled && FrameReady is null))
                {
                    return;
                }
                // Nothing new: no frame, or the same frame, size, settings and extra identity as
                // last presented.
                if (latest is null || latest.Identity == lastFrameIdentity
                    && renderSize == lastRenderSize && revision == lastSettingsRevision
                    && additionalIdentity == lastAdditionalIdentity)
                {
                    return;
                }
                if (ShouldSkipHalfRateFrame(HalfFrameRate, lastFrameIdentity,
                    lastSourceSequence, latest.Identity, latest.Sequence, renderSize != lastRenderSize
                    || revision != lastSettingsRevision || additionalIdentity != lastAdditionalIdentity))
                {
                    return;
                }
                // The direct GPU path is tried only without compliance flagging and without
                // observers, since both need a CPU raster.
                bool directGpu = !FlagValuesOutOfCompliance && FrameReady is null;
                // isCurrent lets the GPU path abandon work if the view changed in the meantime;
                // conditions are checked again after it returns.
                if (directGpu && await TryPresentGpuAsync(latest, presenter, () =>
                        generation == Volatile.Read(ref sourceGeneration)
                        && revision == Volatile.Read(ref settingsRevision)
                        && FrameReady is null && !displaySuspended
                        && (IsVisible || outputEnabled)
                        && renderSize == presenter.DisplayPixelSize))
                {
                    if (generation != Volatile.Read(ref sourceGeneration)
                        || revision != Volatile.Read(ref settingsRevision)
                        || FrameReady is not null || displaySuspended || renderSize != presenter.DisplayPixelSize)
                    {
                        return;
                    }
                    // Bookkeeping is updated only after a successful GPU present; when it returns
                    // false, the same tick continues into the CPU path.
                    lastFrameIdentity = latest.Identity;
                    lastSourceSequence = latest.Sequence;
                    lastRenderSize = renderSize;
                    lastSettingsRevision = revision;
                    lastAdditionalIdentity = additionalIdentity;
                    waiting.Visibility = latest.HasSignal ? Visibility.Collapsed : Visibility.Visible;
                    RetainInspectorFrame(latest);
                    PresentedMetadata = new VideoMetadataSample(
                        latest.Sequence, latest.Timestamp, latest.HasSignal, latest.AncillaryData);
                    OnFramePresented(latest.AncillaryData, latest.HasSignal);
                    FramePresented?.Invoke(PresentedMetadata);
                    UpdatePerformance();
                    return;
                }
            }
            using IDisposable? preparedSlot = overlapPreparation
                ? await PreparedGpuRenderSlots.EnterAsync(false) : null;
            // True representation work may use only this bounded pool; ordinary trace-free views
            // and GPU trace preparation above remain independent of that expensive analysis.
            using IDisposable? renderSlot = RequiresAnalysisSlot
                ? await RenderSlots.EnterAsync(HasPicturePriority) : null;
            // Checked again after the possible waits for slots.
            if (generation != Volatile.Read(ref sourceGeneration)
                || revision != Volatile.Read(ref settingsRevision)
                || RequiresAnalysisSlot && current.NeedsDecodeHeadroom)
            {
                return;
            }
            // GPU trace and density are offered to Render only when neither compliance flagging
            // nor observers need CPU pixels.
            GpuTraceAvailable = !FlagValuesOutOfCompliance && FrameReady is null && presenter.SupportsGpuTrace;
            GpuDensityAvailable = !FlagValuesOutOfCompliance && FrameReady is null && presenter.SupportsGpuDensity;
            // Size is read again because the slot wait may have changed it.
            renderSize = presenter.DisplayPixelSize;
            int width = renderSize.width, height = renderSize.height;
            VideoPixelFormat? requestedFormat = FlagValuesOutOfCompliance ? null : RequestedFormat;
            // previousIdentity is -1 when anything besides the frame changed, forcing the worker
            // to render even the same frame.
            long previousIdentity = renderSize == lastRenderSize && revision == lastSettingsRevision
                && additionalIdentity == lastAdditionalIdentity ? lastFrameIdentity : -1L;
            // The worker acquires the latest frame again, which may be newer than the one tested
            // above.
            RenderResult? result = await Task.Run(() =>
            {
                if (generation != Volatile.Read(ref sourceGeneration)
                    || RequiresAnalysisSlot && current.NeedsDecodeHeadroom)
                {
                    return null;
                }
                using VideoFrame? candidate = AcquireSourceFrame(current);
                if (candidate is null || candidate.Identity == previousIdentity)
                {
                    return null;
                }
                // The refresh argument is true exactly when previousIdentity was reset to -1.
                if (ShouldSkipHalfRateFrame(HalfFrameRate, lastFrameIdentity,
                    lastSourceSequence, candidate.Identity, candidate.Sequence, previousIdentity == -1L))
                {
                    return null;
                }
                double enqueuedAt = performanceClock.Elapsed.TotalSeconds;
                long started = Stopwatch.GetTimestamp();
                // A performance sample is begun only when the shared collector is enabled.
                OperationPerformanceCollector.Sample operation =
                    OperationPerformanceCollector.Shared.IsEnabled
                        ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(PerformanceKind,
                            "CPU preparation", candidate.Width, candidate.Height,
                            candidate.PixelFormat.ToString(), operationMode, width, height, 0))
                        : default;
                // The converted copy feeds Render and is disposed in the finally; the candidate is
                // acquired separately for the inspector frame.
                VideoFrame displayed = requestedFormat is { } format
                    ? candidate.Acquire(format) : candidate.Acquire();
                try
                {
                    // Set before rendering, so PersistenceEpoch reports this render's generation
                    // and revision while rendering is 1.
                    renderPersistenceEpoch = (long)generation << 32 | (uint)revision;
                    ScopeFrame frameResult = RenderWithInspection(displayed, width, height);
                    operation.Complete();
                    // The result owns the raster and a separate inspector frame reference; both
                    // are released by the finally after submission.
                    return new RenderResult(frameResult, candidate.Acquire(), candidate.Identity, candidate.HasSignal,
                        candidate.AncillaryData, new ScopeRenderTiming(enqueuedAt,
                            System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds,
                            ScopePerformancePolicy.FrameInterval(candidate.FramesPerSecond, HalfFrameRate),
                            generation, revision, 0d));
                }
                finally
                {
                    displayed.Dispose();
                }
            });
            // The analysis slot is released as soon as the worker finishes, before any presenter
            // work.
            renderSlot?.Dispose();
            if (result is null)
            {
                return;
            }
            try
            {
            if (RequiresAnalysisSlot)
            {
                // Keep worker completion at the normal dispatcher lane so the admission lane below
                // means "this continuation owns one of only two GPU/presenter reservations".
                await Dispatcher.Yield(ScopeScheduling.AdmissionPriority);
            }
            // In overlap mode GPU admission is taken only now, after rendering, and only for GPU
            // content without observers.
            if (overlapPreparation && result.Frame.HasGpuContent && FrameReady is null)
            {
                if (!await presenter.BeginAnalysisAsync())
                {
                    return;
                }
                analysisAdmission = true;
            }
            if (generation != Volatile.Read(ref sourceGeneration)
                || revision != Volatile.Read(ref settingsRevision)
                || displaySuspended || RequiresAnalysisSlot && current.NeedsDecodeHeadroom)
            {
                return;
            }
            // The worker frame span covers this bounded admission wait. If either the element size or the
            // selected render mode changed while it waited, the allocated raster is stale and must not be
            // stretched or sampled as though it matches the new presentation geometry.
            if (renderSize != presenter.DisplayPixelSize || (!IsVisible && !outputEnabled && FrameReady is null))
            {
                return;
            }
            // Observers appeared while a GPU-only result was rendered; there are no CPU pixels to
            // publish.
            if (result.Frame.HasGpuContent && FrameReady is not null)
            {
                return;
            }
            // One future frame remains pending until the previously submitted trace calls Present.
            if (presenter.IsTraceBusy)
            {
                return;
            }
            // Timing is passed only for signal frames rendered without observers.
            presenter.Submit(result.Frame, result.HasSignal && FrameReady is null ? result.Timing : default);
            // Publish every calculated frame to passive consumers.
            PublishFrame(result.Frame);
            // Last-presented trackers now match the submitted frame, which stops it being rendered
            // again.
            lastFrameIdentity = result.Identity;
            lastSourceSequence = result.Frame.SourceSequence;
            lastAdditionalIdentity = additionalIdentity;
            lastRenderSize = renderSize;
            lastSettingsRevision = revision;
            waiting.Visibility = result.HasSignal ? Visibility.Collapsed : Visibility.Visible;
            RetainInspectorFrame(result.InspectorFrame);
            PresentedMetadata = new VideoMetadataSample(result.Frame.SourceSequence,
                result.Frame.SourceTimestamp, result.HasSignal, result.AncillaryData);
            OnFramePresented(result.AncillaryData, result.HasSignal);
            FramePresented?.Invoke(PresentedMetadata);
            UpdatePerformance();
            }
            finally
            {
                // Both result references are released here whether or not the frame was submitted.
                result.Frame.Dispose();
                result.InspectorFrame.Dispose();
            }
        }
        catch (Exception exception)
        {
            // Failures are logged with throttling; the next tick tries again with the latest
            // frame.
            DiagnosticLog.WriteThrottled("Rendering:" + PerformanceKind, "Scope processing failed; retrying latest frame", exception);
        }
        finally
        {
            // Any GPU admission taken in this tick is handed back.
            if (analysisAdmission)
            {
                presenter.EndAnalysisPreparation();
            }
            Interlocked.Exchange(ref rendering, 0);
        }
    }

    /// <summary>
    /// Reads IsTraceBusy and takes any pending timing; if either throws, the presenter's timing is
    /// discarded.
    /// </summary>
    private void RetireRenderTiming()
    {
        try
        {
            _ = presenter.IsTraceBusy;
            presenter.TryTakeTiming(out _);
        }
        catch (Exception exception)
        {
            DiagnosticLog.WriteThrottled("Timing:" + PerformanceKind, "Scope timing unavailable", exception);
            // Once a timing query fails, discard it.
            presenter.DiscardTiming();
        }
    }

    /// <summary>
    /// Each subscriber is invoked on its own, so one throwing observer does not stop the others.
    /// </summary>
    private void PublishFrame(ScopeFrame frame)
    {
        if (FrameReady is not { } consumers)
        {
            return;
        }

        foreach (Action<ScopeFrame> consumer in consumers.GetInvocationList().Cast<Action<ScopeFrame>>())
        {
            try
            {
                consumer(frame);
            }
            catch (Exception exception)
            {
                // Passive observers never affect scope rendering.
                DiagnosticLog.WriteThrottled("Consumer:" + PerformanceKind, "Scope frame consumer failed", exception);
            }
        }
    }

    /// <summary>
    /// Recomputes FPS at most every half second; for example 30 new frames over 0.6 s shows 50.0
    /// FPS.
    /// </summary>
    private void UpdatePerformance()
    {
        long frames = ++presentedFrames;
        TimeSpan now = performanceClock.Elapsed;
        double elapsed = (now - measuredAt).TotalSeconds;
        if (elapsed < 0.5)
        {
            return;
        }
        double frameRate = (frames - measuredFrames) / elapsed;
        // The label names the presenter path in priority order: GPU trace, GPU density, GPU
        // compute, else CPU / GPU.
        performanceText = $"{(presenter.UsesGpuTrace ? "GPU trace" : presenter.UsesGpuDensity ? "GPU density" : presenter.UsesGpuProcessing ? "GPU compute" : "CPU / GPU")} • {frameRate:F1} FPS{(HalfFrameRate ? " • half rate" : "")}";
        measuredFrames = frames;
        measuredAt = now;
    }

    /// <summary>
    /// Preview views publish the hovered point into the source's shared highlight state; a null
    /// position clears it only if this preview owns it.
    /// </summary>
    protected void PublishPictureHoverHighlight(Point? position)
    {
        // Only previews registered in the source's highlight state take part.
        if (source is null || !scopeHighlights.TryGetValue(source, out ScopeHighlightState? state)
            || this is not VideoPreviewView picture || !state.Pictures.Contains(picture))
        {
            return;
        }
        if (position is not { } visiblePosition)
        {
            if (ReferenceEquals(state.PictureOwner, picture))
            {
                state.PictureOwner = null;
                state.PictureRegion = null;
                state.PictureVersion++;
            }
            return;
        }
        Rect crop = PictureImageBounds();
        if (crop.Width <= 0d || crop.Height <= 0d)
        {
            return;
        }
        // The region is a zero-size rectangle at the normalised position; an unchanged position
        // from the same owner does nothing.
        Rect region = new(visiblePosition, new Size());
        if (ReferenceEquals(state.PictureOwner, picture) && state.PictureRegion is { } previous && previous == region)
        {
            return;
        }
        // One pointer and one shared viewport contract may highlight only one picture monitor.
        state.Clear();
        state.PictureOwner = picture;
        state.PictureRegion = region;
        // The version bump tells the other scopes to project the new point.
        state.PictureVersion++;
    }

    protected virtual Func<int, int, IEnumerable<Point>>? CapturePictureHoverProjection(VideoFrame frame) =>
        CaptureSampleProjection(frame);

    private static readonly Brush PictureHoverYellow = ScopeDrawingResources.FrozenBrush(Color.FromRgb(255, 225, 0));
    private static readonly Pen PictureHoverPen = ScopeDrawingResources.FrozenPen(PictureHoverYellow, 2.5);
    /// <summary>
    /// Non-preview scopes project the shared picture hover point into their own coordinates on a
    /// worker, at most once per 100 ms and only for a new hover version, revision or frame.
    /// </summary>
    private async void RefreshPictureHoverHighlight()
    {
        if (this is VideoPreviewView || OffscreenScopeRenderer.IsOffscreen(this))
        {
            return;
        }
        if (!IsLoaded || !IsVisible || source is null
            || !scopeHighlights.TryGetValue(source, out ScopeHighlightState? state) || state.PictureRegion is not { } region)
        {
            pictureHoverPoints = []; pictureHoverVersion = -1;
            return;
        }
        int version = state.PictureVersion, revision = Volatile.Read(ref settingsRevision), generation = Volatile.Read(ref sourceGeneration);
        // A new hover or a settings change clears the old points at once, so outdated markers are
        // not drawn meanwhile.
        if (pictureHoverVersion != version || pictureHoverRevision != revision)
        {
            pictureHoverPoints = [];
        }
        // Waits while a projection runs, while the current settings are not yet presented, or
        // within 100 ms of the last start.
        if (pictureHoverBusy || revision != lastSettingsRevision || Environment.TickCount64 - pictureHoverStarted < 100)
        {
            return;
        }
        using VideoFrame? frame = AcquirePresentedFrame();
        if (frame?.HasSignal != true)
        {
            pictureHoverPoints = [];
            return;
        }
        if (pictureHoverVersion == version && pictureHoverRevision == revision
            && pictureHoverFrame == frame.Identity)
        {
            return;
        }
        Func<int, int, IEnumerable<Point>>? projection = CapturePictureHoverProjection(frame);
        if (projection is null)
        {
            pictureHoverPoints = [];
            return;
        }
        // Selection, membership and source are captured before the await so the result can be
        // checked against them afterwards.
        AnalysisRegion? selection = source.AnalysisRegion;
        Func<int, int, bool>? membership = SampleMask;
        SharedFrameSource owner = source;
        pictureHoverBusy = true;
        pictureHoverStarted = Environment.TickCount64;
        try
        {
            Point[] points = await Task.Run(() => ProjectPictureHover(frame, projection, region,
                selection, membership));
            // The result is dropped if the view, source, generation, hover, settings or selection
            // changed during projection.
            if (!IsLoaded || !IsVisible || !ReferenceEquals(source, owner)
                || generation != Volatile.Read(ref sourceGeneration)
                || state.PictureVersion != version || state.PictureRegion is null
                || revision != Volatile.Read(ref settingsRevision)
                || owner.AnalysisRegion != selection)
            {
                return;
            }
            pictureHoverPoints = points;
            pictureHoverVersion = version;
            pictureHoverRevision = revision;
            pictureHoverFrame = frame.Identity;
        }
        catch (Exception)
        {
            // A failed projection clears the markers.
            pictureHoverPoints = [];
        }
        finally
        {
            pictureHoverBusy = false;
        }
    }
    /// <summary>
    /// Maps the centre of the hover rectangle from full-picture coordinates to one frame sample,
    /// tests inclusion, and returns the distinct finite scope points that sample projects to.
    /// </summary>
    internal static Point[] ProjectPictureHover(VideoFrame frame,
        Func<int, int, IEnumerable<Point>> projection, Rect region,
        AnalysisRegion? selection = null, Func<int, int, bool>? membership = null)
    {
        // A crop selection whose bounds equal the frame size means the frame is that crop;
        // normalised positions then refer to the full source and are shifted by the crop origin.
        bool selected = selection is { DisplayMode: AnalysisRegionDisplayMode.Crop }
            && selection.Bounds.Width == frame.Width && selection.Bounds.Height == frame.Height;
        int sourceWidth = selected ? selection!.SourceWidth : frame.Width, sourceHeight = selected ? selection!.SourceHeight : frame.Height;
        // The set removes duplicate projected points.
        HashSet<Point> points = [];
        // For example hover x 0.5 on a 1920-wide source cropped at x 640 to width 640 gives 960 −
        // 640 = 320 inside the frame.
        int sourceX = (int)((region.X + region.Width / 2d) * sourceWidth) - (selected ? selection!.Bounds.X : 0);
        int sourceY = (int)((region.Y + region.Height / 2d) * sourceHeight) - (selected ? selection!.Bounds.Y : 0);
        // A sample outside the frame, outside the frame mask or rejected by membership yields no
        // points.
        if (sourceX < 0 || sourceY < 0 || sourceX >= frame.Width || sourceY >= frame.Height
            || frame.SampleMask?.Includes(sourceX, sourceY) == false || membership is not null && !membership(sourceX, sourceY))
        {
            return [];
        }
        foreach (Point point in projection(sourceX, sourceY))
        {
            if (double.IsFinite(point.X) && double.IsFinite(point.Y))
            {
                points.Add(point);
            }
        }
        return [.. points];
    }
    /// <summary>
    /// The owning preview draws a 10 px square per picture column at the hover point; other scopes
    /// draw yellow dots at their projected points when they match the current hover version.
    /// </summary>
    private void DrawPictureHoverHighlight(DrawingContext drawing, FrameworkElement surface)
    {
        if (source is null || !scopeHighlights.TryGetValue(source, out ScopeHighlightState? state) || state.PictureRegion is not { } region)
        {
            return;
        }
        // The synchronized presentation pans and scales by the same transform as the frame image.
        Rect crop = PictureImageBounds();
        // Positions are relative to the visible crop, so zoomed views place markers on the
        // magnified image, and the clip hides those outside it.
        Rect viewport = PresentationViewport.Crop;
        Point offset = presenter.TranslatePoint(new(), surface);
        crop.Offset(offset.X, offset.Y);
        drawing.PushClip(new RectangleGeometry(crop));
        if (ReferenceEquals(this, state.PictureOwner))
        {
            // Crop width becomes one column's width, and every column gets a marker at the same
            // relative position.
            crop.Width /= PictureColumns;
            for (int column = 0; column < PictureColumns; column++)
            {
                Rect marker = new(crop.X + column * crop.Width + (region.X - viewport.X) / viewport.Width * crop.Width,
                    crop.Y + (region.Y - viewport.Y) / viewport.Height * crop.Height, 10, 10);
                marker.Offset(-5, -5);
                drawing.DrawRectangle(null, ScopeDrawingResources.BlackOutline, marker);
                drawing.DrawRectangle(null, PictureHoverPen, marker);
            }
        }
        else if (this is not VideoPreviewView && pictureHoverVersion == state.PictureVersion)
        {
            foreach (Point sourcePoint in pictureHoverPoints)
            {
                Point point = new(crop.X + (sourcePoint.X - viewport.X) / viewport.Width * crop.Width,
                    crop.Y + (sourcePoint.Y - viewport.Y) / viewport.Height * crop.Height);
                drawing.DrawEllipse(Brushes.Black, null, point, 4, 4);
                drawing.DrawEllipse(PictureHoverYellow, null, point, 3, 3);
            }
        }
        drawing.Pop();
    }
    private InspectorSurface inspector = null!;
    private bool pointInspectorEnabled;
    private Point? lastInspectorPosition;
    private bool inspectorPinned;
    private Window? inspectorWindow;
    /// <summary>
    /// Reference to the last presented frame, used for inspection and hover readouts; replaced on
    /// each presentation.
    /// </summary>
    private VideoFrame? presentedInspectorFrame;
    /// <summary>
    /// Frame whose deferred pixels were prepared off the dispatcher; reused while its identity
    /// matches the presented frame.
    /// </summary>
    private VideoFrame? preparedInspectorFrame;
    private bool inspectorPreparationRunning;
    /// <summary>
    /// Bumped whenever the prepared frame is cleared, so a preparation finishing later is
    /// discarded.
    /// </summary>
    private int inspectorFrameGeneration;
    /// <summary>
    /// Dispatcher-only; returns a new reference the caller disposes, or null.
    /// </summary>
    internal VideoFrame? AcquirePresentedFrame()
    {
        Dispatcher.VerifyAccess();
        return presentedInspectorFrame?.Acquire();
    }
    /// <summary>
    /// Acquires the new reference before disposing the old one, so retaining the frame already held
    /// does not release it.
    /// </summary>
    internal void RetainInspectorFrame(VideoFrame frame)
    {
        VideoFrame retained = frame.Acquire();
        presentedInspectorFrame?.Dispose();
        presentedInspectorFrame = retained;
    }
    private void ClearInspectorFrames()
    {
        ClearPreparedInspectorFrame();
        presentedInspectorFrame?.Dispose();
        presentedInspectorFrame = null;
    }
    private void ClearPreparedInspectorFrame()
    {
        inspectorFrameGeneration++;
        preparedInspectorFrame?.Dispose();
        preparedInspectorFrame = null;
    }
    protected virtual bool IsInspectorSamplingControl(DependencyObject target) => false;
    protected virtual int InspectorSampleSize => 1;
    protected virtual void OnPointInspectorModeChanged() { }
    protected virtual void OnPointInspectorSample(VideoFrame frame, int x, int y) { }
    protected virtual void OnPointInspectorReset() { }
    protected virtual string FormatGraphHover(Point position, VideoFrame frame) => "";
    /// <summary>
    /// Shows the graph hover text only for a signal frame under the pointer; otherwise clears it.
    /// </summary>
    protected virtual void RefreshHoverReadout()
    {
        if (TryGetHoverPosition(out Point position) && presentedInspectorFrame is { HasSignal: true } frame)
        {
            ScopeHoverStatus.SetText(this, FormatGraphHover(position, frame));
        }
        else
        {
            ClearHoverReadout();
        }
    }
    protected virtual void ClearHoverReadout() => ScopeHoverStatus.SetText(this, "");
    /// <summary>
    /// Converts the pointer to normalised picture coordinates inside the visible crop; with
    /// withinPictureColumn, x is measured within one picture column.
    /// </summary>
    protected bool TryGetHoverPosition(out Point position, bool withinPictureColumn = false)
    {
        position = default;
        Rect bounds = PictureImageBounds();
        Point pointer = Mouse.GetPosition(presenter);
        if (source is null || !presenter.IsMouseOver || bounds.Width <= 0 || bounds.Height <= 0
            || !bounds.Contains(pointer))
        {
            return false;
        }
        Rect viewport = PresentationViewport.Crop;
        Point normalized = withinPictureColumn ? PictureZoomAnchor(pointer, bounds)
            : new((pointer.X - bounds.X) / bounds.Width, (pointer.Y - bounds.Y) / bounds.Height);
        // For example crop x 0.25, width 0.5 and a pointer halfway across give 0.25 + 0.5 × 0.5 =
        // 0.5.
        position = new(viewport.X + normalized.X * viewport.Width, viewport.Y + normalized.Y * viewport.Height);
        return true;
    }
    protected bool PointInspectorEnabled
    {
        get => pointInspectorEnabled;
        // Disabling resets the inspector and drops any prepared frame before subclasses are
        // notified.
        set { pointInspectorEnabled = value; if (!value) { ResetPointInspector(); ClearPreparedInspectorFrame(); } OnPointInspectorModeChanged(); }
    }
    protected void ResetPointInspector()
    {
        ClearHoverReadout();
        lastInspectorPosition = null;
        inspectorPinned = false;
        ClearInspectedPoint();
        OnPointInspectorReset();
    }
    /// <summary>Prefers the last presented frame; falls back to the source only while displayed and without a presentation LUT.</summary>
    protected VideoFrame? AcquireInspectorFrame()
    {
        VideoFrame? frame = presentedInspectorFrame?.Acquire();
        if (frame is null && !displaySuspended && source?.HasPresentationLut != true)
        {
            frame = source?.AcquireForViewing();
        }
        // Frames with ready pixels are returned directly; deferred ones use the prepared copy, or
        // start preparation and return null for now.
        if (frame is null || !frame.HasDeferredPixels)
        {
            return frame;
        }
        if (preparedInspectorFrame?.Identity == frame.Identity)
        {
            frame.Dispose();
            return preparedInspectorFrame.Acquire();
        }
        // Only one preparation runs at a time; a second request just releases its reference.
        if (!Volatile.Read(ref inspectorPreparationRunning))
        {
            _ = PrepareInspectorFrameAsync(frame);
        }
        else
        {
            frame.Dispose();
        }
        return null;
    }
    /// <summary>
    /// Prepares deferred pixels on the thread pool, then on the dispatcher stores the frame as
    /// prepared unless it was cleared meanwhile, and refreshes readouts and the overlay.
    /// </summary>
    private async Task PrepareInspectorFrameAsync(VideoFrame frame)
    {
        Volatile.Write(ref inspectorPreparationRunning, true);
        int generation = inspectorFrameGeneration;
        try
        {
            // Reads PixelMemory on a worker so any deferred pixel work happens off the dispatcher.
            await Task.Run(() => _ = frame.PixelMemory).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (generation != inspectorFrameGeneration)
                {
                    return;
                }
                preparedInspectorFrame?.Dispose();
                preparedInspectorFrame = frame.Acquire();
                RefreshPointInspectorReadout();
                RefreshHoverReadout();
                inspector.InvalidateVisual();
            }, DispatcherPriority.Background).Task.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            // The preparation's own reference is always released; the prepared copy holds a
            // separate one.
            frame.Dispose();
            Volatile.Write(ref inspectorPreparationRunning, false);
        }
    }
    /// <summary>
    /// Maps the normalised position to a clamped sample; x 0.999 on 1920 gives 1918, and 1.0 clamps
    /// to 1919.
    /// </summary>
    protected virtual void RefreshPointInspectorReadout()
    {
        if (!pointInspectorEnabled || source is null || lastInspectorPosition is not { } position)
        {
            return;
        }
        using VideoFrame? frame = AcquireInspectorFrame();
        if (frame is not null)
        {
            OnPointInspectorSample(frame, Math.Clamp((int)(position.X * frame.Width),
                0, frame.Width - 1), Math.Clamp((int)(position.Y * frame.Height), 0, frame.Height - 1));
        }
    }
    // Shared by await points and UI draws; never held while waiting on another view or a GPU surface.
    private static readonly Lock inspectedPointSync = new();
    /// <summary>
    /// One inspected point per source, shared by every view on that source; weak keys let sources
    /// be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<SharedFrameSource, InspectedPoint> inspectedPoints = new();
    private sealed record InspectedPoint(RealtimeScopeView Owner, Point Position, int SampleSize);
    /// <summary>
    /// Clears this view's scope highlight, then removes the shared point only if this view owns it.
    /// </summary>
    private void ClearInspectedPoint()
    {
        ClearScopeHighlight();
        lock (inspectedPointSync)
        {
            if (source is not null && inspectedPoints.TryGetValue(source, out InspectedPoint? shared)
                && ReferenceEquals(shared.Owner, this))
            {
                inspectedPoints.Remove(source);
            }
        }
    }
    /// <summary>
    /// Adds the inspector overlay and a 33 ms background timer that refreshes the overlay, readouts
    /// and both highlight kinds; the timer runs only while loaded.
    /// </summary>
    private void InitializePointInspector()
    {
        inspector = new InspectorSurface(this) { IsHitTestVisible = false };
        Children.Add(inspector);
        DispatcherTimer timer = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) =>
        {
            inspector.InvalidateVisual();
            RefreshPointInspectorReadout();
            RefreshHoverReadout();
            RefreshPictureHoverHighlight();
            RefreshScopeHighlight();
            (this as VideoPreviewView)?.RefreshZebraHighlights();
        };
        // Listens to the window's preview mouse-down so clicks anywhere in the window can pin or
        // reset the inspector.
        Loaded += (_, _) => { timer.Start(); inspectorWindow = Window.GetWindow(this); if (inspectorWindow is not null) inspectorWindow.PreviewMouseDown += InspectorMouseDown; };
        Unloaded += (_, _) => { timer.Stop(); ResetPointInspector(); ClearInspectorFrames(); if (inspectorWindow is not null) inspectorWindow.PreviewMouseDown -= InspectorMouseDown; inspectorWindow = null; };
        // Leaving the picture clears an unpinned point.
        presenter.MouseLeave += (_, _) => { ClearHoverReadout(); if (!inspectorPinned) ClearInspectedPoint(); };
        // An unpinned inspector follows the pointer in normalised crop coordinates.
        presenter.MouseMove += (_, args) =>
        {
            RefreshHoverReadout();
            if (!pointInspectorEnabled || source is null || inspectorPinned) return;
            Rect bounds = PictureImageBounds();
            Point pointer = args.GetPosition(presenter);
            if (!bounds.Contains(pointer) || bounds.Width <= 0 || bounds.Height <= 0)
            {
                ClearInspectedPoint();
                return;
            }
            Rect viewport = PresentationViewport.Crop;
            SetInspectorPosition(new(viewport.X + (pointer.X - bounds.X) / bounds.Width * viewport.Width,
                viewport.Y + (pointer.Y - bounds.Y) / bounds.Height * viewport.Height), false);
        };
    }
    /// <summary>
    /// A pinned point is not moved until reset; otherwise the new entry replaces any other view's
    /// point for this source.
    /// </summary>
    private void SetInspectorPosition(Point position, bool pinned)
    {
        if (source is null || inspectorPinned)
        {
            return;
        }
        lock (inspectedPointSync)
        {
            inspectedPoints.Remove(source);
            inspectedPoints.Add(source, new InspectedPoint(
                this, position, InspectorSampleSize));
        }
        lastInspectorPosition = position;
        inspectorPinned = pinned;
    }
    /// <summary>
    /// Window-level click: ignored on sampling controls; when pinned, any click resets; otherwise a
    /// left click on the picture pins a point and any other click resets.
    /// </summary>
    private void InspectorMouseDown(object sender, MouseButtonEventArgs args)
    {
        if (!pointInspectorEnabled || source is null)
        {
            return;
        }
        // Child controls may be clicked without changing the measurement; the picture
        // anywhere in the selected scope slot remains eligible for the shared toggle.
        if (IsInspectorSamplingControl(args.OriginalSource as DependencyObject))
        {
            return;
        }
        if (inspectorPinned)
        {
            // Keep visible menus open, but still reset the shared inspector after an internal click.
            ResetPointInspector();
            inspector.InvalidateVisual();
            if (presenter.IsMouseOver)
            {
                // The click is marked handled only over this picture, so other controls still
                // receive theirs.
                args.Handled = true;
            }
            return;
        }
        Rect bounds = PictureImageBounds();
        Point pointer = args.GetPosition(presenter);
        if (args.ChangedButton == MouseButton.Left && presenter.IsMouseOver && bounds.Contains(pointer)
            && bounds.Width > 0 && bounds.Height > 0)
        {
            Rect viewport = PresentationViewport.Crop;
            SetInspectorPosition(new(viewport.X + (pointer.X - bounds.X) / bounds.Width * viewport.Width,
            viewport.Y + (pointer.Y - bounds.Y) / bounds.Height * viewport.Height), true);
            RefreshPointInspectorReadout(); RefreshHoverReadout(); inspector.InvalidateVisual(); args.Handled = true;
        }
        else
        {
            ResetPointInspector();
        }
    }
    /// <summary>
    /// Subclasses map one frame sample to normalised scope positions; the base maps to nothing.
    /// </summary>
    protected virtual IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y) => [];
    protected virtual IReadOnlyList<ReferencePlane> ReferencePlanes => [];
    /// <summary>Extends exact SDI picture surfaces beyond the shared SMPTE active picture for black gutters.</summary>
    protected virtual bool ReferenceGutter => false;
    internal IReadOnlyList<ReferencePlane> CurrentReferencePlanes => ReferencePlanes;
    /// <summary>
    /// Samples excluded by the frame or slot mask map to nothing.
    /// </summary>
    internal IEnumerable<Point> MapReferenceSample(VideoFrame frame, int x, int y) =>
        !IncludesSourceSample(frame, x, y) ? [] : InspectorPoints(frame, x, y);
    public virtual Thickness DisplayInsets => this is VideoPreviewView ? referenceLayer?.GutterThickness ?? new() : new();
    protected bool PictureReferenceInteractionActive => referenceLayer?.PictureInteractionActive == true;
    protected bool PictureInteractionBlocked => PointInspectorEnabled || PictureReferenceInteractionActive;
    private IReadOnlyList<ScopeReference> references => referenceLayer.References;
    public FrameworkElement ReferenceOptions => referenceLayer.ReferenceOptions;
    public IReadOnlyList<ScopeReference> References => references;
    public void SetReferences(IEnumerable<ScopeReference> values) => referenceLayer.SetReferences(values);
    /// <summary>
    /// The edition decides whether this view may publish references.
    /// </summary>
    public void ConfigureReferences(ProductEdition edition)
    {
        referencesAllowed = EditionPolicy.AllowsScopeReferences(edition);
        referenceLayer.ConfigureReferences(edition);
        PublishReferenceState();
    }
    internal bool HasReferenceOverlay => referenceLayer.HasReferenceOverlay;
    internal int ReferenceOverlayRevision => referenceLayer.ReferenceOverlayRevision;
    /// <summary>
    /// Layer bounds translated into this view's coordinates.
    /// </summary>
    internal Rect ReferenceImageBounds
    {
        get
        {
            Rect bounds = referenceLayer.ReferenceImageBounds;
            Point offset = referenceLayer.TranslatePoint(new(), this);
            bounds.Offset(offset.X, offset.Y);
            return bounds;
        }
    }
    private bool referencesAllowed = true;
    internal void PrepareReferenceOverlay() => referenceLayer.PrepareReferenceOverlay();
    internal void DrawReferenceOverlay(DrawingContext dc, Rect bounds, bool gutter = false) =>
        referenceLayer.DrawReferenceOverlay(dc, bounds, gutter);
    /// <summary>Returns the actual screen overlay correspondence; picture markers use full-picture space.</summary>
    internal byte[]? SnapshotReferencePixels(int width, int height)
    {
        PrepareReferenceOverlay();
        if (!HasReferenceOverlay)
        {
            return null;
        }
        // Previews use the whole raster and the full-picture crop; other scopes letterbox by
        // aspect when it is preserved.
        Int32Rect viewport = GpuBitmapPresenter.Viewport(width, height,
            this is VideoPreviewView ? 0 : PreserveAspectRatio ? DisplayAspectRatio : 0);
        Rect bounds = new(viewport.X, viewport.Y, viewport.Width, viewport.Height);
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            referenceLayer.DrawReferenceOverlay(dc, bounds, false,
                this is VideoPreviewView ? new Rect(0, 0, 1, 1) : null);
        }
        using ScopeFrame? overlay = ScopeOutputCapture.Rasterize(visual, width, height);
        // Pixels are copied out before the rasterised frame is disposed.
        return overlay?.Pixels.ToArray();
    }
    private ScopeReferenceLayer referenceLayer = null!;

    /// <summary>
    /// Wires the reference layer to this view's planes, bounds, crop and sampling; its change
    /// callback republishes, clears samples and bumps the revision, and its fingerprint combines
    /// revision and extra identity.
    /// </summary>
    private void InitializeReferences()
    {
        referenceLayer = new ScopeReferenceLayer(this, () => ReferencePlanes, ReferenceBounds,
            () => PresentationViewport.Crop, () => PointInspectorEnabled, () => referenceSamples,
            () => { PublishReferenceState(); referenceSamples.Clear(); referenceSampleFrame = -1; InvalidateRender(); },
            RefreshReferenceSamples, margin =>
            {
                // The margin is assigned only when it differs.
                if (presenter.Margin != margin)
                {
                    presenter.Margin = margin;
                }
                Background = Brushes.Transparent;
            },
            () => HashCode.Combine(settingsRevision, AdditionalFrameIdentity),
            () => ReferenceGutter);
        Children.Add(referenceLayer);
        Loaded += (_, _) => PublishReferenceState();
        Unloaded += (_, _) => PublishReferenceState();
        IsVisibleChanged += (_, _) => PublishReferenceState();
    }
    private Rect ReferenceBounds()
    {
        Rect bounds = PictureImageBounds();
        Point offset = presenter.TranslatePoint(new(), referenceLayer);
        bounds.Offset(offset.X, offset.Y);
        return bounds;
    }
    // Never hold this lock while touching a visual.
    private static readonly Lock referenceSync = new();
    private static readonly ConditionalWeakTable<SharedFrameSource, List<ReferenceOwner>> referenceSources = new();
    private sealed record ReferenceOwner(WeakReference<RealtimeScopeView> Owner, ScopeReference[] Lines);
    private SharedFrameSource? registeredReferenceSource;
    /// <summary>
    /// Removes this view's entry, and any dead ones, from the previous source's list, then
    /// republishes under the current source.
    /// </summary>
    private void RegisterReferenceSource()
    {
        lock (referenceSync)
        {
            if (registeredReferenceSource is not null && referenceSources.TryGetValue(registeredReferenceSource, out List<ReferenceOwner>? entries))
            {
                entries.RemoveAll(entry => !entry.Owner.TryGetTarget(out RealtimeScopeView? owner) || ReferenceEquals(owner, this));
            }
            registeredReferenceSource = source;
        }
        PublishReferenceState();
        referenceSamples.Clear();
        referenceSampleFrame = -1;
    }
    /// <summary>
    /// Publishes visible, sample-highlighting references on picture planes as this view's entry for
    /// its source; disallowed views, and views neither shown nor feeding an output, publish an
    /// empty list.
    /// </summary>
    private void PublishReferenceState()
    {
        if (registeredReferenceSource is null || referenceLayer is null)
        {
            return;
        }
        ScopeReference[] active = referencesAllowed && (IsLoaded && IsVisible || outputEnabled) ? [.. references.Where(reference =>
            reference.Visible && reference.HighlightSamples
            && ReferencePlanes.Any(plane => plane.Picture && plane.Key == reference.Plane))] : [];
        lock (referenceSync)
        {
            List<ReferenceOwner> entries = referenceSources.GetValue(registeredReferenceSource,
                _ => []);
            entries.RemoveAll(entry => !entry.Owner.TryGetTarget(out RealtimeScopeView? owner) || ReferenceEquals(owner, this));
            entries.Add(new ReferenceOwner(new WeakReference<RealtimeScopeView>(this), active));
            // The epoch is only compared for equality, so wrapping around is harmless.
            unchecked { referenceEpoch++; }
        }
    }
    /// <summary>
    /// Shared by all views; samplers compare it to notice any publication.
    /// </summary>
    private static int referenceEpoch;
    private int referenceSampleEpoch;
    private long sampledAt;
    private readonly List<(Point, Color)> referenceSamples = [];
    private long referenceSampleFrame = -1L;
    /// <summary>
    /// Non-preview scopes gather every live reference line for the source and sample points along
    /// each, mapping them into scope space for the layer to draw.
    /// </summary>
    private void RefreshReferenceSamples()
    {
        List<ScopeReference> lines;
        lock (referenceSync)
        {
            if (!referencesAllowed || this is VideoPreviewView || source is null || !referenceSources.TryGetValue(source, out List<ReferenceOwner>? entries))
            {
                referenceSamples.Clear();
                return;
            }
            // Lines from every view, this one included, are collected under the lock; mapping
            // happens outside it.
            lines = [.. entries.Where(entry => entry.Owner.TryGetTarget(out _)).SelectMany(entry => entry.Lines)];
        }
        if (lines.Count == 0)
        {
            if (referenceSamples.Count > 0)
            {
                referenceLayer.RefreshVisual();
            }
            referenceSamples.Clear();
            return;
        }
        using VideoFrame? frame = AcquireInspectorFrame();
        if (frame is null)
        {
            referenceSamples.Clear();
            return;
        }
        long now = System.Environment.TickCount64;
        // Completed presentations are fingerprinted; timer ticks for an unchanged scope perform no mapping.
        if (referenceSampleEpoch == referenceEpoch && referenceSampleFrame == frame.Identity && now - sampledAt < 250)
        {
            return;
        }
        // With unchanged references, a new frame is sampled no sooner than 100 ms after the last;
        // a changed epoch samples at once.
        if (referenceSampleEpoch == referenceEpoch && now - sampledAt < 100)
        {
            return;
        }
        referenceSamples.Clear();
        referenceLayer.RefreshVisual();
        sampledAt = now;
        referenceSampleEpoch = referenceEpoch;
        referenceSampleFrame = frame.Identity;
        // Lines shared by several views are sampled once.
        lines = [.. lines.DistinctBy(line => line.Id)];
        // A budget of 4096 samples is split evenly, at most 512 per line; 3 lines get 1365 each,
        // capped to 512.
        int remainingSamples = 4096;
        int linesPerLine = Math.Max(1, Math.Min(512, remainingSamples / lines.Count));
        foreach (ScopeReference reference in lines)
        {
            bool horizontal = reference.Shape == ScopeReferenceShape.Horizontal;
            // The percentage position becomes 0..1 across the frame; lines off the picture are
            // skipped.
            double value = ScopeReference.Position(
                horizontal ? reference.Y : reference.X, reference.Anchor, 100) / 100;
            if (value is < 0 or > 1)
            {
                continue;
            }
            int length = horizontal ? frame.Height : frame.Width, grid = horizontal ? frame.Width : frame.Height;
            // Band of rows or columns covered by the line width in percent; value 0.5 with width 2
            // on 1080 rows gives rows 529 to 550.
            int first = Math.Clamp((int)Math.Floor((value - reference.Width / 200d) * length), 0, length - 1);
            int last = Math.Clamp((int)Math.Floor((value + reference.Width / 200d) * length), 0, length - 1);
            // Positions per row are the budget divided by band thickness capped at 8; 512 / 8
            // gives 64 positions, then 512 / 64 gives 8 rows.
            int positions = Math.Min(grid, Math.Max(1, linesPerLine / Math.Min(last - first + 1, 8)));
            int lines2 = Math.Min(last - first + 1, Math.Max(1, linesPerLine / positions));
            Color color = (Color)ColorConverter.ConvertFromString(reference.Color);
            for (int linePosition = 0; linePosition < lines2; linePosition++)
            {
                for (int position = 0; position < positions && remainingSamples > 0; position++, remainingSamples--)
                {
                    // Rows and positions are spread evenly across the band and the frame, using
                    // the middle when there is only one.
                    int line = lines2 == 1 ? (first + last) / 2 : first + linePosition * (last - first) / (lines2 - 1);
                    int point = positions == 1 ? grid / 2 : position * (grid - 1) / (positions - 1);
                    foreach (Point mapped in MapReferenceSample(frame,
                        horizontal ? point : line, horizontal ? line : point))
                    {
                        if (double.IsFinite(mapped.X) && double.IsFinite(mapped.Y))
                        {
                            referenceSamples.Add((mapped, color));
                        }
                    }
                }
            }
        }
    }

    /// <summary>Stable selected-input mask retained in a frame after unrelated pooled frames rotate.</summary>
    internal Func<int, int, bool>? SampleMask { get; set; }
    /// <summary>Comparison category state is per display slot and is not a global source dimension.</summary>
    internal bool ComparisonCategoryPass { get; set; }
    /// <summary>
    /// Mask of the frame currently being rendered; set only around Render calls.
    /// </summary>
    private VideoSampleMask? frameSampleMask;
    /// <summary>Applies a representation's retained slot mask to its immediately used RGBA result.</summary>
    protected ScopeFrame RenderWithMembership(VideoFrame frame, int width, int height)
    {
        VideoSampleMask? previous = frameSampleMask;
        frameSampleMask = frame.SampleMask;
        try { return Render(frame, width, height); } finally { frameSampleMask = previous; }
    }
    protected bool HasSampleMask => SampleMask is not null || frameSampleMask is not null;
    /// <summary>
    /// A sample counts only if both the frame mask and the slot mask include it; an absent mask
    /// includes everything.
    /// </summary>
    protected bool IncludesSample(int x, int y) =>
        (frameSampleMask is null || frameSampleMask.Includes(x, y))
        && (SampleMask?.Invoke(x, y) ?? true);
    private bool IncludesSourceSample(VideoFrame frame, int x, int y) =>
        (frame.SampleMask is null || frame.SampleMask.Includes(x, y))
        && (SampleMask?.Invoke(x, y) ?? true);
    /// <summary>
    /// True only if every sample from first to last on row y is included; without masks it returns
    /// at once.
    /// </summary>
    protected bool IncludesSegment(int first, int last, int y)
    {
        if (!HasSampleMask)
        {
            return true;
        }
        for (int x = first; x <= last; x++)
        {
            if (!IncludesSample(x, y))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>True when this representation can consistently interpret an AUTO HIGHLIGHT region.</summary>
    protected virtual Func<int, int, IEnumerable<Point>>? CaptureSampleProjection(VideoFrame frame) => null;
    /// <summary>
    /// Default matcher tests whether any projection of a sample falls inside the region; null when
    /// the scope has no projection.
    /// </summary>
    protected virtual Func<int, int, bool>? CaptureHighlightMatcher(VideoFrame frame, Rect region)
    {
        Func<int, int, IEnumerable<Point>>? projection = CaptureSampleProjection(frame);
        if (projection is null) return null;
        return (x, y) =>
        {
            foreach (Point point in projection(x, y)) if (region.Contains(point)) return true;
            return false;
        };
    }
    /// <summary>
    /// The owning scope outlines the shared region, mapped from crop coordinates to display pixels
    /// and clipped to the picture.
    /// </summary>
    private void DrawScopeHighlightRegion(DrawingContext drawing, FrameworkElement surface)
    {
        if (source is null || !scopeHighlights.TryGetValue(source, out ScopeHighlightState? state)
            || !ReferenceEquals(state.Owner, this)) return;
        Rect viewport = PresentationViewport.Crop;
        Rect display = PictureImageBounds(); Rect shared = state.Region;
        Point offset = presenter.TranslatePoint(new(), surface); display.Offset(offset.X, offset.Y);
        Rect region = new(display.X + (shared.X - viewport.X) / viewport.Width * display.Width,
            display.Y + (shared.Y - viewport.Y) / viewport.Height * display.Height,
            (double)shared.Width / viewport.Width * display.Width, (double)shared.Height / viewport.Height * display.Height);
        drawing.PushClip(new RectangleGeometry(display));
        // The standard scope graticule is 1 px black under 1 px white in this codebase; match it.
        drawing.DrawRectangle(null, ScopeDrawingResources.BlackOutline, region);
        drawing.DrawRectangle(null, ScopeDrawingResources.WhiteLine, region);
        drawing.Pop();
    }
    /// <summary>Restricts a source-level mask to currently synthesized source rows for row-instance views.</summary>
    protected virtual int? HighlightSampleRow(VideoFrame frame) => null;
    private void ClearScopeHighlight()
    {
        if (source is not null && scopeHighlights.TryGetValue(source, out ScopeHighlightState? state) && ReferenceEquals(state.Owner, this))
        {
            state.Clear();
        }
    }
    /// <summary>Uses every eligible picture's live SAMPLE mask instead of copied shape geometry.</summary>
    internal static BitmapSource BuildScopeHighlightMask(VideoFrame frame,
        Func<int, int, bool> matches, AnalysisRegion? selection = null,
        Func<int, int, bool>? membership = null, int? sampleRow = null)
    {
        // A frame that is exactly the crop is laid out in full-picture proportions, so previews of
        // the whole source can overlay the mask.
        bool selected = selection is { DisplayMode: AnalysisRegionDisplayMode.Crop }
            && selection.Bounds.Width == frame.Width && selection.Bounds.Height == frame.Height;
        int sourceWidth = selected ? selection!.SourceWidth : frame.Width, sourceHeight = selected ? selection!.SourceHeight : frame.Height;
        // The long side is at most 480; 1920×1080 scales by 0.25 to 480×270, and smaller sources
        // are not enlarged.
        double scale = Math.Min(1, 480d / Math.Max(sourceWidth, sourceHeight));
        int width = Math.Max(1, (int)Math.Round(sourceWidth * scale)), height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        byte[] bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            // Cell centres map back to source samples, shifted by the crop origin when the frame
            // is a crop.
            int sourceX = Math.Min(sourceWidth - 1, (int)((x + 0.5) * sourceWidth / width)) - (selected ? selection!.Bounds.X : 0);
            int sourceY = Math.Min(sourceHeight - 1, (int)((y + 0.5) * sourceHeight / height)) - (selected ? selection!.Bounds.Y : 0);
            // With a sample row, only the mask row containing that row is filled, and every cell
            // in it tests that exact source row.
            if (sampleRow is { } row)
            {
                int visible = row + (selected ? selection!.Bounds.Y : 0);
                if (y != Math.Min(height - 1, visible * height / sourceHeight)) continue;
                sourceY = row;
            }
            if (sourceX >= 0 && sourceY >= 0 && sourceX < frame.Width && sourceY < frame.Height
                && frame.SampleMask?.Includes(sourceX, sourceY) != false
                && (membership is null || membership(sourceX, sourceY)) && matches(sourceX, sourceY))
            {
                // Only alpha is set; the colour channels stay zero.
                bgra[(y * width + x) * 4 + 3] = 255;
            }
        }
        BitmapSource source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        // Frozen so it can be used on the UI thread after being built on a worker.
        source.Freeze(); return source;
    }
    internal Func<int, int, IEnumerable<Point>>? SnapshotSampleProjection(VideoFrame frame) =>
        CaptureSampleProjection(frame);
    internal Func<int, int, bool>? SnapshotHighlightMatcher(VideoFrame frame, Rect region) =>
        CaptureHighlightMatcher(frame, region);
    /// <summary>Reuses the connected vessel probe and point marker for context-sensitive help.</summary>
    internal void InspectDocumentationPoint(Point point)
    {
        // If a point is already pinned, SetInspectorPosition leaves it in place.
        PointInspectorEnabled = true;
        SetInspectorPosition(point, true);
        RefreshPointInspectorReadout();
    }
    private bool scopeHighlightBusy;
    private long scopeHighlightStarted;
    /// <summary>
    /// The hovered scope computes which picture samples land near the pointer and sends that mask
    /// to every registered preview, at most every 100 ms and once per frame.
    /// </summary>
    private async void RefreshScopeHighlight()
    {
        if (OffscreenScopeRenderer.IsOffscreen(this) || source is null
            || !scopeHighlights.TryGetValue(source, out ScopeHighlightState? state) || state.Pictures.Count == 0)
        { return; }
        if (!IsLoaded || !IsVisible || !TryGetHoverPosition(out Point position)
            || presentedInspectorFrame is not { HasSignal: true }
            || Volatile.Read(ref settingsRevision) != lastSettingsRevision)
        {
            ClearScopeHighlight();
            return;
        }
        Rect image = PictureImageBounds(), viewport = PresentationViewport.Crop;
        // For example a 600 px wide image showing the full crop gives 6 / 600 = 0.01 on each side.
        double sizeX = 6d / image.Width * viewport.Width, sizeY = 6d / image.Height * viewport.Height;
        // Six display pixels around the pointer, clipped to the active scope region.
        Rect region = new(position.X - sizeX, position.Y - sizeY, sizeX * 2, sizeY * 2);
        region.Intersect(viewport);
        long revision = Volatile.Read(ref settingsRevision);
        AnalysisRegion? selection = source.AnalysisRegion;
        // A change of owner, region, settings or selection clears the state and takes ownership,
        // bumping the version so pending masks are dropped.
        if (!ReferenceEquals(state.Owner, this) || state.Region != region || state.Revision != revision
            || state.Selection != selection)
        {
            state.Clear(); state.Owner = this; state.Region = region; state.Revision = revision; state.Selection = selection;
        }
        if (scopeHighlightBusy || Environment.TickCount64 - scopeHighlightStarted < 100) return;
        using VideoFrame? frame = AcquirePresentedFrame();
        if (frame is null || state.Frame == frame.Identity) return;
        Func<int, int, bool>? matches = CaptureHighlightMatcher(frame, region);
        if (matches is null) { ClearScopeHighlight(); return; }
        Func<int, int, bool>? membership = SampleMask;
        int? sampleRow = HighlightSampleRow(frame);
        SharedFrameSource owner = source;
        int version = state.Version, generation = Volatile.Read(ref sourceGeneration);
        scopeHighlightBusy = true; scopeHighlightStarted = Environment.TickCount64;
        try
        {
            BitmapSource mask = await Task.Run(() => BuildScopeHighlightMask(frame, matches, selection, membership, sampleRow));
            // The mask is dropped if view, source, generation, state version, settings or
            // selection changed meanwhile.
            if (!IsLoaded || !IsVisible || !ReferenceEquals(source, owner) || generation != Volatile.Read(ref sourceGeneration)
                || version != state.Version || revision != Volatile.Read(ref settingsRevision)
                || selection != owner.AnalysisRegion) return;
            state.Mask = mask; state.Frame = frame.Identity;
            foreach (VideoPreviewView picture in state.Pictures) picture.ShowScopeHighlight(mask);
        }
        catch (Exception) { ClearScopeHighlight(); }
        finally { scopeHighlightBusy = false; }
    }
    /// <summary>
    /// One highlight state per source, shared across views; weak keys let sources be collected.
    /// </summary>
    private protected static readonly ConditionalWeakTable<SharedFrameSource, ScopeHighlightState> scopeHighlights = new();
    /// <summary>
    /// Holds both the scope-to-picture highlight (owner, region, mask) and the picture-to-scope
    /// hover (picture owner and region) for one source.
    /// </summary>
    private protected sealed class ScopeHighlightState
    {
        internal RealtimeScopeView? Owner; internal Rect Region; internal long Revision; internal long Frame = -1;
        internal AnalysisRegion? Selection; internal int Version;
        internal BitmapSource? Mask;
        internal VideoPreviewView? PictureOwner; internal Rect? PictureRegion; internal int PictureVersion;
        internal readonly HashSet<VideoPreviewView> Pictures = [];
        /// <summary>
        /// Clear bumps Version to invalidate pending masks and blanks every registered preview; the
        /// picture hover is reset only when no previews are registered.
        /// </summary>
        internal void Clear()
        {
            Owner = null;
            Mask = null;
            Frame = -1;
            Version++;
            if (Pictures.Count == 0)
            {
                PictureOwner = null;
                PictureRegion = null;
                PictureVersion++;
            }
            foreach (VideoPreviewView picture in Pictures)
            {
                picture.ShowScopeHighlight(null);
            }
        }
    }

    /// <summary>
    /// Overlay without hit testing that draws the highlights and the inspected point marker.
    /// </summary>
    private sealed class InspectorSurface : FrameworkElement
    {
        private readonly RealtimeScopeView view;
        public InspectorSurface(RealtimeScopeView view) => this.view = view;
        protected override void OnRender(DrawingContext dc)
        {
            view.DrawScopeHighlightRegion(dc, this);
            view.DrawPictureHoverHighlight(dc, this);
            InspectedPoint? inspected;
            lock (inspectedPointSync)
            {
                if (view.source is null || !inspectedPoints.TryGetValue(view.source, out inspected))
                {
                    return;
                }
            }
            using VideoFrame? frame = inspected.Owner.Dispatcher == view.Dispatcher
                ? inspected.Owner.AcquireInspectorFrame() : view.AcquireInspectorFrame();
            if (frame is null)
            {
                return;
            }
            // The inspected sample and a square of SampleSize around it, clipped to the frame;
            // size 5 at x 0 covers columns 0 to 2.
            int x = Math.Clamp((int)(inspected.Position.X * frame.Width), 0, frame.Width - 1);
            int y = Math.Clamp((int)(inspected.Position.Y * frame.Height), 0, frame.Height - 1);
            int radius = inspected.SampleSize / 2;
            int left = Math.Max(0, x - radius), right = Math.Min(frame.Width - 1, x + radius);
            int top = Math.Max(0, y - radius), bottom = Math.Min(frame.Height - 1, y + radius);
            Rect bounds = view.PictureImageBounds();
            Point offset = view.presenter.TranslatePoint(new Point(), this);
            bounds.Offset(offset.X, offset.Y);
            dc.PushClip(new RectangleGeometry(bounds));
            IEnumerable<Point> markers;
            // Previews draw one box over the sampled block, at least 10 px each way; other scopes
            // mark every projected point of each included sample.
            if (view is VideoPreviewView)
            {
                Rect crop = view.PictureNavigation.Crop;
                double centerX = bounds.X + ((left + (right - left + 1) / 2d) / frame.Width - crop.X) / crop.Width * bounds.Width;
                double centerY = bounds.Y + ((top + (bottom - top + 1) / 2d) / frame.Height - crop.Y) / crop.Height * bounds.Height;
                double width = Math.Max(10d, (double)(right - left + 1) / frame.Width / crop.Width * bounds.Width);
                double height = Math.Max(10d, (double)(bottom - top + 1) / frame.Height / crop.Height * bounds.Height);
                Rect marker = new(centerX - width / 2d, centerY - height / 2d, width, height);
                dc.DrawRectangle(null, ScopeDrawingResources.BlackOutline, marker);
                dc.DrawRectangle(null, ScopeDrawingResources.WhiteLine, marker);
                markers = [];
            }
            else
            {
                List<Point> points = [];
                for (int row = top; row <= bottom; row++)
                {
                    for (int column = left; column <= right; column++)
                    {
                        if (view.IncludesSourceSample(frame, column, row))
                        {
                            points.AddRange(view.InspectorPoints(frame, column, row));
                        }
                    }
                }
                markers = points.Distinct();
            }
            foreach (Point marker in markers)
            {
                Rect crop = view.PresentationViewport.Crop;
                Point position = new(bounds.X + (marker.X - crop.X) / crop.Width * bounds.Width,
                    bounds.Y + (marker.Y - crop.Y) / crop.Height * bounds.Height);
                dc.DrawRectangle(null, ScopeDrawingResources.BlackOutline, new Rect(position.X - 5d, position.Y - 5d, 10d, 10d));
                dc.DrawRectangle(null, ScopeDrawingResources.WhiteLine, new Rect(position.X - 5d, position.Y - 5d, 10d, 10d));
            }
            dc.Pop();
        }
    }
}
