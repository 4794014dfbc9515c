/*
 * Builds a vectorscope display that projects video colour into Cb-Cr, HSV or opponent-chroma
 * coordinates and accumulates the results into a square density grid. The grid can be shown in one
 * lane or split into three tonal lanes. The same fields feed the automation controls, the cursor
 * hover text and the reference planes, so all three agree on projection, layout, magnification and
 * lane count. For HSV, rows of 16-bit planar RGB samples are projected four at a time with AVX.
 * Hits land on the grid as 16.16 fixed-point positions around the grid centre, and equal-colour
 * runs are added in one step.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    private readonly NativeFixedHsv[] hsvPlans;
    /// <summary>
    /// Guards only the slow path of OpponentLookup; readers that find a matching table never take
    /// it.
    /// </summary>
    private readonly object hsvPlanLock = new();
    /// <summary>
    /// Holds the most recently built table, which is reused while radius and magnification stay the
    /// same; writes go through Volatile.Write inside the lock.
    /// </summary>
    private OpponentProjectionLookup? opponentLookup;
    private readonly object opponentLookupLock = new();
    private volatile bool clustersEnabled;
    private ClusterSurface? clusterSurface;
    private Border? clusterPane;
    private Func<WhiteBalanceReference, Task>? autoWhiteBalanceAction;
    private readonly Button autoWhiteBalance = new()
    {
        Content = "Use detected reference",
        ToolTip = "Applies the reference white found by the white balance scope",
        IsEnabled = false,
    };
    private readonly TextBlock clusterSummary = new()
    {
        Foreground = SecondaryText,
        Margin = new Thickness(8),
        Text = "Color clusters off",
    };
    private readonly StackPanel clusterChoices = new()
    {
        Margin = new Thickness(6, 0, 6, 6),
    };

    private volatile VectorscopeClusters.Result? pendingClusters;
    private VectorscopeClusters.Result? shownClusters;
    private VectorscopeClusters.Result? lastClusterAnalysis;
    private VectorscopeClusters.Cluster? chosenCluster;
    private bool manualCluster;
    private long clustersAnalyzedAt;
    private volatile int clusterRevision;
    private volatile int pendingClusterRevision;
    private volatile bool clusterAnalysisDeferred;
    private uint[]? circularColorField;
    /// <summary>
    /// Cache key for circularColorField. The field is rebuilt when any part of this tuple differs
    /// from the current request.
    /// </summary>
    private (int, int, int, double, VideoColorSpace, bool, bool) circularColorFieldKey;

    private bool inspectorMode;
    private bool inspectorSync;
    private ColorInspectorTargets inspectorTargets;
    private ColorInspectorTarget inspectorWorking;
    private string? inspectorSelectedId;
    private Slider? inspectorHue;
    private Slider? inspectorMinimum;
    private Slider? inspectorMaximum;
    private TextBox? inspectorName;
    private TextBlock? inspectorReadout;
    private TextBlock? inspectorStatus;
    private ListBox? inspectorSwatches;
    private Button? inspectorSave;
    private Button? inspectorSaveAs;
    private Button? inspectorDelete;
    private FrameworkElement? inspectorOptions;
    private ComboBox? inspectorRenderer;
    private int inspectorBackend;

    private const double InspectorSideWidth = 216;
    private double inspectorPreviewHue;
    private readonly ScopeGridIntensity gridIntensity;
    private long[][]? workerDensityStorage;
    private NativeHsvDensityLayout hsvPackedLayout;
    /// <summary>
    /// Returns a projection table for the given radius and magnification. A lock-free Volatile.Read
    /// serves the common case. On a mismatch it locks, checks again, and builds and publishes a new
    /// table, so concurrent callers with the same arguments create at most one table. Magnification
    /// is compared with exact double equality, so any change in value rebuilds the table.
    /// </summary>
    private OpponentProjectionLookup OpponentLookup(int radius, double magnification)
    {
        var lookup = Volatile.Read(ref opponentLookup);
        if (lookup is not null
            && lookup.Radius == radius
            && lookup.Magnification == magnification)
        {
            return lookup;
        }
        lock (opponentLookupLock)
        {
            // Reads the field again under the lock because another thread may have published a
            // matching table since the volatile read.
            lookup = opponentLookup;
            if (lookup is null
                || lookup.Radius != radius
                || lookup.Magnification != magnification)
            {
                lookup = new OpponentProjectionLookup(radius, magnification);
                Volatile.Write(ref opponentLookup, lookup);
            }
            return lookup;
        }
    }

    private VectorCpuArithmetic cpuArithmetic = VectorCpuArithmetic.Scalar;
    private readonly ComboBox cpuArithmeticSelector =
        MonitorControls.Choice(VectorCpuArithmeticCatalog.OptionNames);
    private readonly DensityToneMap toneMap =
        new();

    private int inspectionRange;
    private bool inspectionMonochrome;
    private bool hueSaturation;
    private bool opponentChroma;
    private readonly ComboBox projectionSelector = MonitorControls.Choice(
        ["Cb-Cr", "HSV", "Opponent Chroma"]);
    private readonly StackPanel options = Panel();
    private readonly ComboBox viewModeSelector = MonitorControls.Choice(["Single", "Split"]);
    private readonly ComboBox scalingModeSelector = MonitorControls.Choice(["Zoom", "Gain"]);
    private bool signalGain;
    private readonly StackPanel tonalOptions = Panel();
    private bool comparisonColors;

    private readonly Dictionary<string, CheckBox> toggles;
    private readonly TraceWidth traceWidth;
    private readonly Slider intensitySlider;
    private readonly TextBlock intensityReadout;
    private byte[]? pixels;
    private long[]? density;
    private long[]? filteredDensity;
    private readonly VectorscopeDensity.Kernel densityKernel = new();
    private long[]? blurScratch;
    private long[][]? workerDensity;
    private bool gpuTrace;
    private readonly ScopeMagnification magnificationControl;
    private bool reticuleEnabled;
    private bool nativeResolution;
    private bool colorTrace;
    private readonly ComboBox traceColorSelector =
        MonitorControls.Choice(VectorscopeTraceColoringCatalog.OptionNames);
    private int traceColorMode;
    private bool colorBackground;
    private bool primaryTargets;
    private bool fullBarsTargets;
    private bool iqLines;
    private bool whiteBalanceGuides;
    private bool skinToneTargets;
    private int traceIntensity;
    private readonly TracePersistence persistence;
    private readonly TracePersistence[] bandPersistence;
    private readonly Slider shadowSplit;
    private readonly Slider highlightSplit;
    private bool splitTones;
    private int shadowBoundary = 10;
    private int highlightBoundary = 90;

    private int activeBand;
    private int renderShadowBoundary = 10;
    private int renderHighlightBoundary = 90;

    private bool splitGpu;
    private bool comparisonRender;
    private bool comparisonDecorations;
    private ScopeFrame? comparisonOther;
    private ComparisonDisplay comparisonDisplay;
    private readonly ComboBox layoutSelector = MonitorControls.Choice(
        VectorscopeLayoutCatalog.OptionNames);
    private readonly Slider hueRotationSlider;
    private readonly TextBlock hueRotationReadout;
    private readonly CheckBox expandedCenterToggle;
    private long[]? layoutDensity;
    private long[]?[]? layoutWorkers;
    private VideoInspectionRow[]? layoutRows;
    private uint[]? layoutPalette;
    private (int, int, VectorscopeLayoutTransform, VideoColorSpace, bool, bool) layoutPaletteKey;
    private byte[]? layoutGpuOverlay;
    private (int, int, long, VideoColorSpace, VideoTransferFunction, VectorscopeLayoutTransform, bool, bool) layoutOverlayKey;
    private VectorscopeLayout vectorLayout;
    private double hueRotation;
    private bool expandCenter;
    private bool temporaryCenterExpansion;
    private VideoColorSpace layoutColorSpace = VideoColorSpace.Rec709;
    private long[][]? sourceTracePlanes;
    private long[]? sourceTraceScratch;
    private long[]? sourceTraceFiltered;

    /// <summary>
    /// Inspector mode replaces the whole scope control set with the inspector's own controls.
    /// Otherwise, each IndexedChoice pairs a selector with an id array by position. For example,
    /// projection index 0, 1 and 2 ("Cb-Cr", "HSV", "Opponent Chroma") map to "cb-cr", "hsv" and
    /// "opponent-chroma", so reordering either list changes which id the automation sees.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls()
    {
        if (!inspectorMode)
        {
            return [
                ScopeControl.IndexedChoice("projection", "Projection",
                    projectionSelector, ["cb-cr", "hsv", "opponent-chroma"]),
                ScopeControl.IndexedChoice("layout", "Layout",
                    layoutSelector, ["circular", "rectangular", "semicircular", "sector"]),
                ScopeControl.Number("hue-rotation", "Hue rotation", hueRotationSlider, "°"),
                ScopeControl.Toggle("expand-center", "Expand low saturation", expandedCenterToggle),
                ScopeControl.IndexedChoice("view-mode", "View mode",
                    viewModeSelector, ["single", "split"]),
                ScopeControl.IndexedChoice("scaling-mode", "Scaling mode",
        scalingModeSelector, ["zoom", "gain"]),
                ScopeControl.Toggle("reticule", "Reticule",
                    toggles["reticule"]),
                ScopeControl.IndexedChoice("trace-color", "Trace color",
                    traceColorSelector, ["green", "white", "color", "source-color"]),
                ScopeControl.Toggle("color-background", "Color background",
                    toggles["colorBackground"]),
                ScopeControl.Toggle("primary-targets", "75% targets",
                    toggles["primaryTargets"]),
                ScopeControl.Toggle("full-bars-targets", "100% targets",
                    toggles["fullBarsTargets"]),
                ScopeControl.Toggle("iq-lines", "I/Q lines",
                    toggles["iqLines"]),
                ScopeControl.Toggle("skin-tone-guide", "Skin tone guide",
                    toggles["skinToneTargets"]),
                ScopeControl.Toggle("white-balance-guides", "White balance guides",
                    toggles["whiteBalanceGuides"]),
                ScopeControl.Toggle("color-clusters", "Color clusters",
                    toggles["colorClusters"]),
                ScopeControl.Toggle("full-resolution", "Full input resolution",
                    toggles["fullInputResolution"]),
                ScopeControl.Toggle("half-frame-rate", "Half frame rate",
                    toggles["halfFrameRate"]),
                ScopeControl.Toggle("gpu-trace", "CRT trace (GPU)",
                    toggles["gpuTrace"]),
                ScopeControl.Number("shadow-split", "Shadow cutoff", shadowSplit, "%",
                    TonalControlsAvailable),
                ScopeControl.Number("highlight-split", "Highlight cutoff", highlightSplit, "%",
                    TonalControlsAvailable),
                ScopeControl.Number("intensity", "Trace intensity", intensitySlider, "%"),
                traceContrast.AutomationControl(),
                traceWidth.AutomationControl(),
                traceWidth.AutoControl(),
                gridIntensity.AutomationControl(),
                persistence.AutomationControl(),
                magnificationControl.AutomationControl(),
            ];
        }
        return InspectorControls();
    }

    /// <summary>
    /// Shadow and highlight cutoffs only matter when tonal bands are in use. Comparison colours
    /// must be off, and either split tones must be on or a single inspection band (index 0 or
    /// higher) must be selected.
    /// </summary>
    private bool TonalControlsAvailable()
    {
        return !comparisonColors && (splitTones || InspectionBand >= 0);
    }

    /// <summary>
    /// Maps a cursor position to a readout. First the lane is found: there are three lanes only
    /// when split tones are on and no band is being inspected. The lane-local X and Y are then
    /// unprojected into source chroma coordinates. With a custom layout, points outside the plot
    /// return an empty string.
    /// </summary>
    protected override string FormatGraphHover(Point position, VideoFrame frame)
    {
        bool splitLanes = InspectionBand < 0 && splitTones;
        var coordinate = ScopeHoverCoordinates.Lane(position.X, 3, splitLanes);
        int lane = coordinate.Lane;
        double local = coordinate.LaneX;
        var transform = DisplayTransformFor(frame.ColorSpace);
        if (CustomLayout && !transform.Contains(local, position.Y))
        {
            return "";
        }
        var source = transform.Unproject(local, position.Y);
        double x = source.X;
        double cursorY = source.Y;
        // The tone label comes from the hovered lane in split view, otherwise from the inspected
        // band. The -1 that means "no band" falls to the empty label.
        string tone = (splitLanes ? lane : InspectionBand) switch
        {
            0 => "Shadows · ",
            1 => "Midtones · ",
            2 => "Highlights · ",
            _ => "",
        };
        if (hueSaturation)
        {
            // A source radius of 0.5 is the 100% saturation ring, hence the factor of 200.
            double saturation = Math.Sqrt(x * x + cursorY * cursorY) * 200;
            // Hue is measured clockwise from straight up. For example, (0, 0.25) gives atan2 =
            // 90°, so the hue is 0° at 50% saturation, while (0.25, 0) gives hue 90°. At the exact
            // centre the hue has no direction, so it is reported as undefined.
            string hue = saturation < 1e-6
                ? "undefined"
                : HsvHue.Normalize(90 - Math.Atan2(cursorY, x) * 180 / Math.PI).ToString(
                      "0.0", CultureInfo.InvariantCulture) + "°";
            return FormattableString.Invariant($"Cursor · {tone}Hue:{hue} Saturation (HSV):{saturation:0.0}%");
        }
        if (opponentChroma)
        {
            // Opponent chroma uses the same radius scaling as HSV saturation, so 0.5 reads as
            // 100%.
            return FormattableString.Invariant(
                $"Cursor · {tone}Opponent X:{x:0.000} Y:{cursorY:0.000} · Chroma:{Math.Sqrt(x * x + cursorY * cursorY) * 200:0.0}%");
        }
        return FormattableString.Invariant($"Cursor · {tone}Cb:{x:0.000} Cr:{cursorY:0.000}");
    }

    /// <summary>
    /// Reference planes pair a forward map (source percent to normalised display X/Y) with its
    /// inverse for each lane. Both maps divide X by the lane count so that every lane occupies
    /// 1/lanes of the width. Gain mode fixes magnification at 1, because there the control's value
    /// does not change the geometry.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes
    {
        get
        {
            int lanes = InspectionBand < 0 && splitTones ? 3 : 1;
            if (CustomLayout)
            {
                // Custom layouts delegate the geometry to the layout transform, with only the
                // magnification overridden. Source percent is divided by 100 before projecting,
                // and the inverse multiplies by 100 again.
                var transform = VectorDisplayTransform with
                {
                    Magnification = signalGain ? 1 : magnificationControl.Value,
                };
                return Enumerable.Range(0, lanes).Select(lane =>
                    new ReferencePlane($"vectorscope:layout:{vectorLayout}:{(opponentChroma ? "opponent" : hueSaturation ? "hsv" : "cbcr")}:{lane}",
                        "Vector source coordinates", "% source X", "% source Y",
                        -50, 50, -50, 50,
                        p =>
                        {
                            var projected = transform.Project(p.X / 100, p.Y / 100);
                            return new Point((lane + projected.X) / lanes, projected.Y);
                        },
                        p =>
                        {
                            // Undoes the lane squeeze first, so that the transform sees lane-local
                            // X in the same range it produced.
                            var source = transform.Unproject(p.X * lanes - lane, p.Y);
                            return new Point(source.X * 100, source.Y * 100);
                        }))
                    .ToArray();
            }
            if (hueSaturation)
            {
                // At magnification 1, 100% saturation sits 0.43 of a lane's width and height from
                // its centre, so the full ring spans 0.07 to 0.93.
                double hsvScale = 0.43 * (signalGain ? 1 : magnificationControl.Value) / 100;
                return Enumerable.Range(0, lanes).Select(lane => new ReferencePlane(
                    $"vectorscope:hsv:{lane}",
                    lanes == 1 ? "Hue / Saturation (HSV)" : "HSV · " + lane switch { 0 => "Shadows", 1 => "Midtones", _ => "Highlights" },
                    "% saturation X", "% saturation Y",
                    -100, 100, -100, 100,
                    p => new Point((lane + 0.5 + p.X * hsvScale) / lanes,
                        0.5 - p.Y * hsvScale),
                    p => new Point((p.X * lanes - lane - 0.5) / hsvScale,
                        (0.5 - p.Y) / hsvScale),
                    Horizontal: false, Vertical: false, Circle: true,
                    PointCoordinates: () => new ReferencePlane($"vectorscope:hsv:{lane}",
                        "Hue / Saturation (HSV)", "degrees hue", "% saturation",
                        0, 360, 0, 100,
                        p => new Point((lane + 0.5 + Math.Sin(p.X * Math.PI / 180) * p.Y * hsvScale) / lanes,
                            0.5 - Math.Cos(p.X * Math.PI / 180) * p.Y * hsvScale),
                        p =>
                        {
                            double x = (p.X * lanes - lane - 0.5) / hsvScale;
                            double y = (0.5 - p.Y) / hsvScale;
                            // Atan2(x, y) with the arguments swapped gives the angle clockwise
                            // from up. The origin is pinned to hue 0 to avoid an undefined angle.
                            return new Point(x == 0 && y == 0 ? 0 : HsvHue.Normalize(Math.Atan2(x, y) * 180 / Math.PI),
                                Math.Sqrt(x * x + y * y));
                        }))).ToArray();
            }
            // Cb-Cr and opponent planes use ±50%, so scale 0.86 puts the 50% edge at the same 0.43
            // offset as HSV 100%. For example, Cb 50 in a single lane lands at X = 0.5 + 0.43 =
            // 0.93.
            double scale = 0.86 * (signalGain ? 1 : magnificationControl.Value) / 100;
            return Enumerable.Range(0, lanes).Select(lane => new ReferencePlane(
                $"vectorscope:{(opponentChroma ? "opponent:" : "")}{lane}",
                lanes == 1 ? (opponentChroma ? "Opponent Chroma" : "Cb / Cr")
                           : lane switch { 0 => "Shadows", 1 => "Midtones", _ => "Highlights" },
                opponentChroma ? "% opponent X" : "% Cb",
                opponentChroma ? "% opponent Y" : "% Cr",
                -50, 50, -50, 50,
                p => new Point((lane + 0.5 + p.X * scale) / lanes, 0.5 - p.Y * scale),
                p => new Point((p.X * lanes - lane - 0.5) / scale,
                    (0.5 - p.Y) / scale),
                false, false, true)).ToArray();
        }
    }

    /// <summary>
    /// Detects flat-colour rows before choosing the run-reusing HSV kernel. Samples are 16-bit, so
    /// sample i starts at byte 2*i. Four probes spread from the first to the last group of four
    /// samples. For width 100 the byte offsets are 0, 64, 128 and 192, which are samples 0, 32, 64
    /// and 96.
    /// </summary>
    private static bool HasHsvRuns(ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b, int width)
    {
        // Each probe reads four samples (eight bytes), so narrower rows cannot be probed.
        if (width < 4)
        {
            return false;
        }
        int runs = 0;
        for (int index = 0; index < 4; index++)
        {
            int offset = (width - 4) * index / 3 * 2;
            ulong pixels = BinaryPrimitives.ReadUInt64LittleEndian(r.Slice(offset));
            ulong green = BinaryPrimitives.ReadUInt64LittleEndian(g.Slice(offset));
            ulong blue = BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(offset));
            // Rotating a 64-bit word by 16 bits compares each sample with its cyclic neighbour.
            // The XOR is zero only when all four samples in that plane are equal, and the OR
            // across planes requires all three planes to be flat.
            ulong hasDifference = (pixels ^ BitOperations.RotateRight(pixels, 16)) |
                                  (green ^ BitOperations.RotateRight(green, 16)) |
                                  (blue ^ BitOperations.RotateRight(blue, 16));
            // Two flat probes out of four are enough to report runs.
            if (hasDifference == 0 && ++runs == 2)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Projects one row of planar 16-bit RGB into HSV chroma positions and adds them to a
    /// size-by-size density grid. Positions are 16.16 fixed point relative to the grid centre, with
    /// V subtracted so that positive V goes up. The kernel value selects the bounds handling, the
    /// reciprocal-refinement count, run reuse and whether weights skip diffusion. Samples that the
    /// polynomial projector rejects are recomputed with ProjectHsvSample.
    /// </summary>
    private static void AccumulateHsvDirectRow(
        ReadOnlySpan<byte> red, ReadOnlySpan<byte> green, ReadOnlySpan<byte> blue,
        long[] density, int width, int size, int center, int radius, double magnification,
        PlanarVectorKernel kernel)
    {
        // Widens four packed 16-bit samples in the low 64 bits to four doubles. The ushorts are
        // zero-extended to int32 before conversion, so values above 32767 stay positive.
        static Vector256<double> Load(ulong packed)
        {
            return Avx.ConvertToVector256Double(Sse41.ConvertToVector128Int32(Vector128.AsUInt16(
                Vector128.CreateScalar(packed))));
        }

        var hsv = new NativeHsvPolynomial(radius, magnification);
        long origin = (long)center << 16;
        // The largest fixed-point offset a projection can produce, plus one.
        long interiorBound = (long)Math.Ceiling(radius * magnification * 65536) + 1L;
        // Interior means the whole projection disc around the origin stays within columns and rows
        // 0 to size-1, and the buffer holds the full grid. For example, size 512, centre 256,
        // radius 200 and magnification 1 give origin 16,777,216 and bound 13,107,201. Their sum of
        // 29,884,417 is below 511·65536 = 33,488,896, so the row is interior.
        bool interior = origin - interiorBound >= 0 && origin + interiorBound < (long)(size - 1) << 16 &&
                        density.Length >= (long)size * size;
        // These kernels use the unchecked add even though interior was computed. The branch below
        // still requires interior, however.
        bool assumeInterior = kernel is PlanarVectorKernel.HsvSimdDirectUnchecked or
                                       PlanarVectorKernel.HsvSimdDirectInline;
        // The refinement count is passed to TryProjectFourCall. The inline kernel passes 0
        // regardless.
        int maximumReciprocalTests = kernel switch
        {
            PlanarVectorKernel.HsvSimdShared or PlanarVectorKernel.HsvSimdWeights or
            PlanarVectorKernel.HsvSimdRuns or PlanarVectorKernel.HsvSimdRunsWeights => 1,
            PlanarVectorKernel.HsvSimdRefine2 => 2,
            PlanarVectorKernel.HsvSimdRefine3 => 3,
            _ => 0,
        };
        bool runReuse = kernel is PlanarVectorKernel.HsvSimdRuns or
                                  PlanarVectorKernel.HsvSimdRunsWeights;
        bool noDiffusion = kernel is PlanarVectorKernel.HsvSimdWeights or
                                     PlanarVectorKernel.HsvSimdRunsWeights;
        int x = 0;
        if (NativeHsvPolynomial.IsSimdSupported)
        {
            // Stops at the last complete group of four so that each 8-byte read stays within the
            // row.
            for (; x <= width - 4; x += 4)
            {
                ulong redPair = BinaryPrimitives.ReadUInt64LittleEndian(red[(x * 2)..]);
                ulong greenPair = BinaryPrimitives.ReadUInt64LittleEndian(green[(x * 2)..]);
                ulong bluePair = BinaryPrimitives.ReadUInt64LittleEndian(blue[(x * 2)..]);
                // Taken only when all four samples match in every plane. The run is then projected
                // once and added as a single repeated hit.
                if (runReuse &&
                    ((redPair ^ BitOperations.RotateRight(redPair, 16)) |
                     (greenPair ^ BitOperations.RotateRight(greenPair, 16)) |
                     (bluePair ^ BitOperations.RotateRight(bluePair, 16))) == 0)
                {
                    int length = 4;
                    // First extends the run by whole four-sample groups with the identical 64-bit
                    // pattern, stopping while a full 8-byte read still fits.
                    while (x + length <= width - 4 &&
                           BinaryPrimitives.ReadUInt64LittleEndian(red[((x + length) * 2)..]) == redPair &&
                           BinaryPrimitives.ReadUInt64LittleEndian(green[((x + length) * 2)..]) == greenPair &&
                           BinaryPrimitives.ReadUInt64LittleEndian(blue[((x + length) * 2)..]) == bluePair)
                    {
                        length += 4;
                    }
                    // Then extends one sample at a time, comparing against the low sample because
                    // all four in the pattern are equal.
                    while (x + length < width &&
                           ReadSample16(red, x + length) == (ushort)redPair &&
                           ReadSample16(green, x + length) == (ushort)greenPair &&
                           ReadSample16(blue, x + length) == (ushort)bluePair)
                    {
                        length++;
                    }
                    if (!hsv.TryProject((ushort)redPair, (ushort)greenPair, (ushort)bluePair, out long repeatedU, out long repeatedV))
                    {
                        ProjectHsvSample(red, green, blue, x, radius, magnification, out repeatedU, out repeatedV);
                    }
                    VectorscopeDensity.AddRepeated(density, size, origin + repeatedU, origin - repeatedV, length);
                    // Subtracts 4 because the loop header adds 4 again, which leaves x just past
                    // the run.
                    x += length - 4;
                    continue;
                }

                var redBits = Load(redPair);
                var greenBits = Load(greenPair);
                var blueBits = Load(bluePair);
                // The bad value is a bitmask, where bit n set means lane n could not be projected
                // by the polynomial path.
                int bad = kernel == PlanarVectorKernel.HsvSimdDirectInline
                    ? hsv.TryProjectFour(redBits, greenBits, blueBits, out var u, out var v, true, 0)
                    : hsv.TryProjectFourCall(redBits, greenBits, blueBits, out u, out v, true, maximumReciprocalTests);
                if (bad == 0 && interior)
                {
                    // With size at most 32768, an interior row keeps every coordinate below
                    // 32767·65536, which fits in int. Narrowing origin and offsets to 32-bit
                    // integers is therefore lossless here.
                    if (noDiffusion && size <= 32768)
                    {
                        var x4 = Vector128.Create((int)origin) + Avx.ConvertToVector128Int32(u);
                        var y4 = Vector128.Create((int)origin) - Avx.ConvertToVector128Int32(v);
                        VectorscopeDensity.AddFourInterior(density, size, x4, y4);
                    }
                    else if (assumeInterior)
                    {
                        VectorscopeDensity.AddInteriorUnchecked(density, size, origin + (long)u.GetElement(0), origin - (long)v.GetElement(0));
                        VectorscopeDensity.AddInteriorUnchecked(density, size, origin + (long)u.GetElement(1), origin - (long)v.GetElement(1));
                        VectorscopeDensity.AddInteriorUnchecked(density, size, origin + (long)u.GetElement(2), origin - (long)v.GetElement(2));
                        VectorscopeDensity.AddInteriorUnchecked(density, size, origin + (long)u.GetElement(3), origin - (long)v.GetElement(3));
                    }
                    else
                    {
                        VectorscopeDensity.AddInterior(density, size, origin + (long)u.GetElement(0), origin - (long)v.GetElement(0));
                        VectorscopeDensity.AddInterior(density, size, origin + (long)u.GetElement(1), origin - (long)v.GetElement(1));
                        VectorscopeDensity.AddInterior(density, size, origin + (long)u.GetElement(2), origin - (long)v.GetElement(2));
                        VectorscopeDensity.AddInterior(density, size, origin + (long)u.GetElement(3), origin - (long)v.GetElement(3));
                    }
                    continue;
                }
                // Used when any lane failed or the row is not interior. Failed lanes are
                // recomputed individually, and every lane goes through VectorscopeDensity.Add
                // rather than the interior variants.
                for (int lane = 0; lane < 4; lane++)
                {
                    long localU = (long)u.GetElement(lane);
                    long localV = (long)v.GetElement(lane);
                    if ((bad & 1 << lane) != 0)
                    {
                        ProjectHsvSample(red, green, blue, x + lane, radius, magnification, out localU, out localV);
                    }
                    VectorscopeDensity.Add(density, size, origin + localU, origin - localV);
                }
            }
        }
        // Handles the last width modulo 4 samples, or the whole row when SIMD projection is
        // unavailable.
        for (; x < width; x++)
        {
            int r = ReadSample16(red, x);
            int g = ReadSample16(green, x);
            int b = ReadSample16(blue, x);
            long u;
            long v;
            if (!hsv.TryProject(r, g, b, out u, out v))
            {
                ProjectHsvSample(red, green, blue, x, radius, magnification, out u, out v);
            }
            VectorscopeDensity.Add(density, size, origin + u, origin - v);
        }
    }
}
