/*
 * Draws each video frame's pixel colours as a rotatable 3D point or line cloud in a chosen colour
 * space, inside a unit cube centred on the origin, or a ring-and-axis cylinder guide for polar
 * modes. Render reads samples, maps them through ThreeDimensionalGamut.FromSample, rotates them by
 * yaw and then pitch, divides for perspective with the camera 5 units away, and writes max-blended
 * BGRA pixels on the CPU. When a GPU trace is available it passes the same camera to the GPU
 * instead. The yaw, pitch, zoom and mode fields also drive the inspector projection and the
 * reference-plane mappings, so these agree with the image. Mouse, wheel, option controls,
 * automation controls and restored settings all write those fields.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class ThreeDimensionalScopeView : RealtimeScopeView, IScopeControls
{
    /// <summary>
    /// Sets the brightness of the cube guides, corner ticks and axis labels; at zero percent Render
    /// draws no dots or labels.
    /// </summary>
    private readonly ScopeGridIntensity gridIntensity = new();

    /// <summary>
    /// Item order defines the mode index used throughout: 0 RGB through 5 HSV, matching the
    /// automation names in GetControls.
    /// </summary>
    private readonly ComboBox selector = new()
    {
        ItemsSource = new[] { "RGB", "YCrCb", "YHS", "CIE XYZ", "CIE LAB", "HSV" },
        SelectedIndex = 0,
        MinWidth = 100,
    };
    private readonly StackPanel options = new();
    private readonly TraceWidth traceWidth = new();
    private readonly ThreeDimensionalGamutRenderer gamutRenderer = new();
    private readonly CheckBox gamutBoundary = new()
    {
        Content = "RGB gamut boundary",
        IsChecked = true,
    };
    /// <summary>
    /// Mirrors the checkbox through its Checked/Unchecked handlers, so Render reads a plain field
    /// rather than the control.
    /// </summary>
    private bool showGamutBoundary = true;
    private readonly CheckBox referencePlanes = new()
    {
        Content = "Color reference planes",
        IsChecked = false,
    };
    private readonly ThreeDimensionalColorPlanes planeRenderer = new();
    private readonly int[] labeledEdges = [-1, -1, -1];
    private readonly Vector[] labelNormals =
    [
        new Vector(0, -1), new Vector(0, -1), new Vector(0, -1),
    ];
    private bool showReferencePlanes;
    private readonly ComboBox traceStyleSelector = new()
    {
        ItemsSource = new[] { "Points", "Lines" },
        SelectedIndex = 0,
        MinWidth = 100,
    };
    private bool lineTrace;
    private readonly CheckBox gpuToggle = new()
    {
        Content = "GPU rendering",
        IsChecked = true,
    };
    private bool gpuRendering = true;
    /// <summary>
    /// Bumped by Rotate and exposed through AdditionalFrameIdentity; the interlocked access lets
    /// another thread read it while the UI thread changes it.
    /// </summary>
    private long rotationRevision;
    private readonly Slider intensitySlider = new()
    {
        Minimum = 0,
        Maximum = 300,
        Value = 100,
        TickFrequency = 10,
        Width = 120,
    };
    private readonly TextBlock intensityReadout = new()
    {
        Text = "100%",
        Width = 42,
    };
    /// <summary>
    /// Index into the selector's list; updated only by the selector's SelectionChanged handler.
    /// </summary>
    private int mode;
    /// <summary>
    /// Yaw and pitch are in radians; these starting values are restored by ResetCamera.
    /// </summary>
    private double yaw = 0.65;
    private double pitch = 0.4;
    private double zoom = 1.0;
    /// <summary>
    /// Last mouse position during a drag; each move rotates by the difference from it.
    /// </summary>
    private Point last;

    /// <summary>
    /// Automation exposes yaw and pitch in degrees; the getters convert from the radian fields and
    /// the setters convert back, so 90° is stored as about 1.571.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls() =>
    [
        ScopeControl.IndexedChoice("mode", "Color space", selector,
            ["rgb", "ycrcb", "yhs", "cie-xyz", "cie-lab", "hsv"]),
        ScopeControl.IndexedChoice("trace-style", "Trace style", traceStyleSelector, ["points", "lines"]),
        ScopeControl.Toggle("gamut-boundary", "RGB gamut boundary", gamutBoundary, null),
        ScopeControl.Toggle("reference-planes", "Color reference planes", referencePlanes, null),
        ScopeControl.Toggle("gpu-rendering", "GPU rendering", gpuToggle, null),
        ScopeControl.Number("intensity", "Trace intensity", intensitySlider, "%", null),
        traceContrast.AutomationControl(),
        traceWidth.AutomationControl(),
        traceWidth.AutoControl(),
        gridIntensity.AutomationControl(),
        ScopeControl.BoundedNumber("zoom", "Zoom", () => zoom, value =>
        {
            zoom = value;
            InvalidateRender();
        }, 0.4, 3, 0.05, "×", false, null),
        ScopeControl.BoundedNumber("camera-yaw", "Camera yaw", () => yaw * 180 / Math.PI, value =>
        {
            yaw = value * Math.PI / 180;
            InvalidateRender();
        }, -360, 360, 5, "°", false, null),
        ScopeControl.BoundedNumber("camera-pitch", "Camera pitch", () => pitch * 180 / Math.PI, value =>
        {
            pitch = value * Math.PI / 180;
            InvalidateRender();
        }, -90, 90, 5, "°", false, null),
        ScopeControl.Action("reset-camera", "Reset rotation and zoom", ResetCamera, null),
    ];

    /// <summary>
    /// Builds one plane per axis, each holding that axis at a fixed depth and using the other two
    /// as its 2D coordinates; each plane carries a forward and an inverse mapping between plane
    /// units and normalized screen space.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes
    {
        get
        {
            var labels = ThreeDimensionalGamut.AxisNames(mode);
            double Offset(int axis) => ThreeDimensionalGamut.AxisOffset(mode, axis);
            double Scale(int axis) => ThreeDimensionalGamut.AxisScale(mode, axis);
            // CIE axes keep their native units; the other modes get a "normalized " prefix on the
            // axis name.
            string Name(int axis) => (ThreeDimensionalGamut.IsCie(mode) ? "" : "normalized ") + labels[axis];
            // Inverts the yaw-then-pitch rotation used by ProjectReferencePoint, turning
            // camera-space coordinates back into cube coordinates.
            VolumePoint Unproject(double horizontal, double vertical, double depth)
            {
                var cosYaw = Math.Cos(yaw);
                var sinYaw = Math.Sin(yaw);
                var cosPitch = Math.Cos(pitch);
                var sinPitch = Math.Sin(pitch);
                var rotatedY = vertical * cosPitch + depth * sinPitch;
                var rotatedZ = depth * cosPitch - vertical * sinPitch;
                return new VolumePoint(
                    horizontal * cosYaw - rotatedZ * sinYaw, rotatedY,
                    horizontal * sinYaw + rotatedZ * cosYaw);
            }
            var result = new List<ReferencePlane>(3);
            for (var depthAxis = 0; depthAxis < 3; depthAxis++)
            {
                // The two in-plane axes follow the depth axis cyclically: depth 0 gives axes 1 and
                // 2, depth 1 gives 2 and 0, depth 2 gives 0 and 1.
                var xAxis = (depthAxis + 1) % 3;
                var yAxis = (depthAxis + 2) % 3;
                // Plane bounds are the cube's −0.5 to 0.5 span converted into mode units with
                // (cube + Offset) × Scale.
                ReferencePlane Plane(double value) => new(
                    $"volume:{mode}:{depthAxis}",
                    $"{labels[xAxis]} / {labels[yAxis]} · depth {labels[depthAxis]}",
                    Name(xAxis), Name(yAxis),
                    (Offset(xAxis) - 0.5) * Scale(xAxis), (Offset(xAxis) + 0.5) * Scale(xAxis),
                    (Offset(yAxis) - 0.5) * Scale(yAxis), (Offset(yAxis) + 0.5) * Scale(yAxis),
                    p =>
                    {
                        // Forward mapping: plane coordinates are turned back into cube coordinates
                        // with unit / Scale − Offset, the depth axis is filled from the plane's
                        // value, and the 3D point is projected to the screen.
                        Span<double> source = stackalloc double[3];
                        source[xAxis] = p.X / Scale(xAxis) - Offset(xAxis);
                        source[yAxis] = p.Y / Scale(yAxis) - Offset(yAxis);
                        source[depthAxis] = value / Scale(depthAxis) - Offset(depthAxis);
                        return ProjectReferencePoint(new VolumePoint(source[0], source[1], source[2]));
                    },
                    p =>
                    {
                        // Inverse mapping: the normalized screen point is undone into camera space
                        // by removing the 0.5 centre and the 0.48 × zoom extent (Y is flipped). A
                        // ray is then cast from it toward the camera at depth 5.
                        var cameraX = (p.X - 0.5) / (0.48 * zoom);
                        var cameraY = (0.5 - p.Y) / (0.48 * zoom);
                        var origin = Unproject(cameraX, cameraY, 0);
                        // The direction moves one unit in depth per step while shrinking X and Y
                        // toward the camera line, so origin + d × direction is the camera-space
                        // point at depth d that projects to the same screen position.
                        var direction = Unproject(-cameraX / 5, -cameraY / 5, 1);
                        // A ray parallel to the plane never crosses it, so there is no point to
                        // return.
                        if (Math.Abs(Axis(direction, depthAxis)) < 1e-9)
                            return new Point(double.NaN, double.NaN);
                        // Solves for the ray distance at which the depth axis reaches the plane's
                        // cube coordinate, then converts the crossing point back into mode units.
                        var distance = (value / Scale(depthAxis) - Offset(depthAxis) -
                            Axis(origin, depthAxis)) / Axis(direction, depthAxis);
                        return new Point(
                            (Axis(origin, xAxis) + distance * Axis(direction, xAxis) + Offset(xAxis)) * Scale(xAxis),
                            (Axis(origin, yAxis) + distance * Axis(direction, yAxis) + Offset(yAxis)) * Scale(yAxis));
                    },
                    DefaultDepth: Scale(depthAxis) * Offset(depthAxis),
                    AtDepth: Plane,
                    DepthUnit: Name(depthAxis));
                // The default depth Scale × Offset equals cube coordinate 0, so each initial plane
                // passes through the cube centre.
                result.Add(Plane(Scale(depthAxis) * Offset(depthAxis)));
            }
            return result;
        }
    }

    /// <summary>
    /// Maps 0, 1 and 2 to X, Y and Z; any other index falls through to Z.
    /// </summary>
    internal static double Axis(VolumePoint point, int axis) => axis switch
    {
        0 => point.X,
        1 => point.Y,
        _ => point.Z,
    };
    private Point ProjectReferencePoint(VolumePoint point)
        => ProjectReferencePoint(point, yaw, pitch, zoom);
    /// <summary>
    /// Produces normalized output coordinates in which (0.5, 0.5) is the cube centre. At yaw 0,
    /// pitch 0 and zoom 1, the point (0.5, 0, 0) has depth 0 and lands at X = 0.5 + 0.5 × 0.48 =
    /// 0.74.
    /// </summary>
    private static Point ProjectReferencePoint(VolumePoint point, double yaw, double pitch, double zoom)
    {
        var cosYaw = Math.Cos(yaw);
        var sinYaw = Math.Sin(yaw);
        var cosPitch = Math.Cos(pitch);
        var sinPitch = Math.Sin(pitch);
        var rotatedX = point.X * cosYaw + point.Z * sinYaw;
        var rotatedZ = point.Z * cosYaw - point.X * sinYaw;
        var rotatedY = point.Y * sinPitch + rotatedZ * cosPitch;
        // Points within 0.1 of the camera distance, or behind it, would blow up in the perspective
        // divide, so they get NaN instead.
        if (5 - rotatedY < 0.1)
            return new Point(double.NaN, double.NaN);
        var (horizontal, vertical) = PerspectiveProjection(rotatedX, point.Y * cosPitch - rotatedZ * sinPitch, rotatedY);
        return new Point(0.5 + horizontal * 0.48 * zoom, 0.5 - vertical * 0.48 * zoom);
    }
    /// <summary>
    /// Takes a fresh camera snapshot on each call, so inspector points always follow the current
    /// view.
    /// </summary>
    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y)
        => CaptureSampleProjection(frame)(x, y);
    /// <summary>
    /// Copies mode and camera into locals so the returned function keeps projecting with the
    /// settings in force when it was created, even if the view rotates later.
    /// </summary>
    protected override Func<int, int, IEnumerable<Point>> CaptureSampleProjection(VideoFrame frame)
    {
        var selected = mode;
        var cameraYaw = yaw;
        var cameraPitch = pitch;
        var cameraZoom = zoom;
        return (x, y) =>
        {
            var converter = LuminanceTransform.For(frame);
            var source = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            int r, g, b;
            // Polar modes read clamped RGB while the others read it unclamped, the same choice
            // Render makes, so inspector points line up with the trace.
            if (ThreeDimensionalGamut.IsPolar(selected))
                converter.ReadRgb(frame, source, x, frame.PixelFormat, out r, out g, out b);
            else converter.ReadRgbUnclamped(frame, source, x, frame.PixelFormat, out r, out g, out b);
            // The light table is only built for CIE modes, which need the source transfer decoded;
            // the other modes pass null.
            var lightTable = ThreeDimensionalGamut.IsCie(selected)
                ? VideoInspectionAnalysis.LightTable(frame.TransferFunction) : null;
            var point = ThreeDimensionalGamut.FromSample(
                (double)r / converter.Scale, (double)g / converter.Scale,
                (double)b / converter.Scale, selected, frame.ColorSpace, lightTable);
            return [ProjectReferencePoint(point, cameraYaw, cameraPitch, cameraZoom)];
        };
    }
    protected override bool SupportsColorInspection => true;
    protected override bool SupportsRegionInspection => true;
    private int traceIntensity = 100;
    /// <summary>
    /// Wires every control to its field and to InvalidateRender where needed, builds the options
    /// panel, and sets up mouse drag rotation and wheel zoom on the output surface.
    /// </summary>
    public ThreeDimensionalScopeView()
    {
        PreserveAspectRatio = true;
        selector.SelectionChanged += (_, _) =>
        {
            mode = selector.SelectedIndex;
            InvalidateRender();
        };
        traceStyleSelector.ToolTip =
            "Points show individual samples. Lines connect neighboring samples within each source scanline.";
        // Changing the trace style only updates the field that Render copies at the start of each
        // frame.
        traceStyleSelector.SelectionChanged += (_, _) => lineTrace = traceStyleSelector.SelectedIndex == 1;
        var reset = new Button
        {
            Content = "Reset rotation and zoom",
            Margin = new Thickness(0, 4, 0, 4),
        };
        reset.Click += (_, _) => ResetCamera();
        traceContrast.Changed += InvalidateRender;
        options.Children.Add(new TextBlock
        {
            Text = "Drag to rotate · wheel to zoom · double-click to reset\n" +
                   "RGB: R / G / B\n" +
                   "YCrCb: Cr / Y / Cb\n" +
                   "YHS: hue angle / saturation radius / Y height\n" +
                   "HSV: hue angle / saturation radius / Value height\n" +
                   "CIE XYZ: X / Y / Z (relative white Y = 1)\n" +
                   "CIE LAB: a* / L* / b* (D65)\n" +
                   "CIE views decode source transfer; PQ white = 10,000 nits; HLG uses scene light. " +
                   "RGB is limited to 0–1 before decoding.",
            TextWrapping = TextWrapping.Wrap,
        });
        options.Children.Add(reset);
        gamutBoundary.ToolTip =
            "RGB 0–1 boundary in source color space · Use Video Level / Gamut for legality checks";
        gamutBoundary.Checked += (_, _) => showGamutBoundary = true;
        gamutBoundary.Unchecked += (_, _) => showGamutBoundary = false;
        referencePlanes.ToolTip =
            "Color slices on the three rear walls, using each wall's actual coordinate for the " +
            "missing axis. Dimmed for trace visibility; out-of-gamut colors are clipped. YHS/HSV use " +
            "Cartesian saturation coordinates.";
        referencePlanes.Checked += (_, _) => showReferencePlanes = true;
        referencePlanes.Unchecked += (_, _) => showReferencePlanes = false;
        options.Children.Add(ScopeOptionsLayout.Section("Reference", gamutBoundary, referencePlanes));
        // Rounds the slider to a whole percent for both the readout and Render's gain; 100% is a
        // gain of 1.0.
        intensitySlider.ValueChanged += (_, _) =>
        {
            traceIntensity = (int)Math.Round(intensitySlider.Value);
            intensityReadout.Text = $"{traceIntensity}%";
        };
        ConfigureTraceSizing(traceWidth);
        options.Children.Add(ScopeOptionsLayout.Section("Trace",
            traceStyleSelector, traceWidth.Control, gridIntensity.Control,
            ScopeOptionsLayout.SliderRow("Intensity", intensitySlider, intensityReadout),
            traceContrast.Control));
        gpuToggle.ToolTip =
            "GPU color conversion, projection, traces and gamut boundary. Uses CPU rendering when unavailable.";
        // Re-enabling the GPU asks the base view to retry the GPU trace; disabling it only clears
        // the flag, and Render then falls back to CPU painting.
        gpuToggle.Checked += (_, _) =>
        {
            gpuRendering = true;
            RetryGpuTrace();
        };
        gpuToggle.Unchecked += (_, _) => gpuRendering = false;
        options.Children.Add(ScopeOptionsLayout.Section("Performance", gpuToggle));
        ObserveRenderSettings(selector, options);
        WheelShortcuts.Configure(intensitySlider, traceWidth, null, selector);
        // Each wheel step scales zoom by 1.1, clamped to 0.4–3: from 1.0, two steps give 1.21, and
        // from 2.9, one step gives 3.0.
        WheelShortcuts.Zoom = steps => { zoom = Math.Clamp(zoom * Math.Pow(1.1, steps), 0.4, 3.0); InvalidateRender(); };
        OutputSurface.ToolTip = "Drag to rotate · wheel to zoom · double-click to reset rotation and zoom";
        // A double-click resets the camera. A single press records the start point and captures
        // the mouse, so the drag keeps rotating even when the pointer leaves the surface.
        OutputSurface.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) ResetCamera();
            else
            {
                last = e.GetPosition(OutputSurface);
                OutputSurface.CaptureMouse();
            }
            e.Handled = true;
        };
        OutputSurface.MouseMove += (_, e) =>
        {
            // Moves only rotate while this surface holds the capture taken on button-down.
            if (!OutputSurface.IsMouseCaptured) return;
            var position = e.GetPosition(OutputSurface);
            Rotate(position - last);
            last = position;
        };
        OutputSurface.MouseLeftButtonUp += (_, e) =>
        {
            OutputSurface.ReleaseMouseCapture();
            e.Handled = true;
        };
    }
    public override FrameworkElement PrimarySelector => selector;
    public override FrameworkElement OptionsElement => options;
    public override double DisplayAspectRatio => 1;
    protected override VideoPixelFormat? RequestedFormat => null;
    /// <summary>
    /// Folding the rotation counter into the frame identity makes a rotated view count as a new
    /// frame, since Rotate does not call InvalidateRender itself.
    /// </summary>
    protected override long AdditionalFrameIdentity => Interlocked.Read(in rotationRevision);
    /// <summary>
    /// Releases any active capture first so later mouse moves don't keep rotating from a stale drag
    /// position.
    /// </summary>
    internal void ResetCamera()
    {
        if (OutputSurface.IsMouseCaptured) OutputSurface.ReleaseMouseCapture();
        yaw = 0.65;
        pitch = 0.4;
        zoom = 1.0;
        InvalidateRender();
    }
    /// <summary>
    /// Scales by 5 / (5 − depth): depth 0 leaves coordinates unchanged, depth 1 enlarges them by
    /// 1.25, and depth −1 shrinks them to about 0.83.
    /// </summary>
    internal static (double X, double Y) PerspectiveProjection(double horizontal, double vertical, double depth)
    {
        const double cameraDistance = 5;
        var scale = cameraDistance / (cameraDistance - depth);
        return (horizontal * scale, vertical * scale);
    }
    /// <summary>
    /// Each pixel of drag turns the view by 0.01 radian. Yaw wraps into −π…π through IEEERemainder:
    /// 3.1 plus a 10-pixel drag gives 3.2, which becomes about −3.083. Pitch is clamped to straight
    /// up or straight down.
    /// </summary>
    internal void Rotate(Vector movement)
    {
        if (!double.IsFinite(movement.X) || !double.IsFinite(movement.Y)) return;
        var nextYaw = Math.IEEERemainder(yaw + movement.X * 0.01, Math.PI * 2);
        var nextPitch = Math.Clamp(pitch + movement.Y * 0.01, -Math.PI / 2, Math.PI / 2);
        // A drag that changes nothing, such as pushing further against the pitch limit, leaves the
        // revision alone and so triggers no new frame.
        if (nextYaw == yaw && nextPitch == pitch) return;
        yaw = nextYaw;
        pitch = nextPitch;
        Interlocked.Increment(ref rotationRevision);
    }
    /// <summary>
    /// Numbers are written with the invariant culture and booleans as "True"/"False", the forms
    /// RestoreSettings parses back; mode and trace style are stored as their display text.
    /// </summary>
    public override IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string>
    {
        ["gpuRendering"] = gpuRendering.ToString(),
        ["mode"] = selector.SelectedItem!.ToString()!,
        ["yaw"] = yaw.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["pitch"] = pitch.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["zoom"] = zoom.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["traceWidth"] = traceWidth.Setting,
        ["autoTraceSize"] = traceWidth.AutoSetting,
        ["gridIntensity"] = gridIntensity.Setting,
        ["traceContrast"] = traceContrast.Setting,
        ["traceIntensity"] = traceIntensity.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["traceStyle"] = traceStyleSelector.SelectedItem!.ToString()!,
        ["gamutBoundary"] = showGamutBoundary.ToString(),
        ["colorReferencePlanes"] = showReferencePlanes.ToString(),
    };
    /// <summary>
    /// Each key is optional, and a missing or unparsable value leaves the current setting. Mode and
    /// trace style are only accepted when they match an item in the list. Setting the controls runs
    /// their change handlers, which update mode, the flag fields and traceIntensity.
    /// </summary>
    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        gridIntensity.Restore(settings);
        traceContrast.Restore(settings);
        if (settings.TryGetValue("mode", out var restored) && selector.Items.Contains(restored))
            selector.SelectedItem = restored;
        if (settings.TryGetValue("traceStyle", out var traceStyle)
            && traceStyleSelector.Items.Contains(traceStyle))
            traceStyleSelector.SelectedItem = traceStyle;
        if (settings.TryGetValue("gamutBoundary", out var boundary)
            && bool.TryParse(boundary, out var visible))
            gamutBoundary.IsChecked = visible;
        if (settings.TryGetValue("colorReferencePlanes", out var planeVisibility)
            && bool.TryParse(planeVisibility, out var showPlanes))
            referencePlanes.IsChecked = showPlanes;
        if (settings.TryGetValue("gpuRendering", out var usesGpu) && bool.TryParse(usesGpu, out var gpu))
            gpuToggle.IsChecked = gpu;
        traceWidth.Restore(settings);
        if (settings.TryGetValue("traceIntensity", out var gain)
            && int.TryParse(gain, out var paletteGain))
            intensitySlider.Value = Math.Clamp(paletteGain, (int)intensitySlider.Minimum, (int)intensitySlider.Maximum);
        // Accepts only finite invariant-culture numbers and clamps them into range; anything else
        // keeps the fallback, which is the current value.
        double Read(string key, double fallback, double min, double max) =>
            settings.TryGetValue(key, out var value) && double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed)
                ? Math.Clamp(parsed, min, max) : fallback;
        // The restored yaw may be anywhere in ±2π, wider than the ±π that Rotate keeps.
        yaw = Read("yaw", yaw, -2 * Math.PI, 2 * Math.PI);
        pitch = Read("pitch", pitch, -Math.PI / 2, Math.PI / 2);
        zoom = Read("zoom", zoom, 0.4, 3);
        InvalidateRender();
    }
    /// <summary>
    /// The output is a square whose side is the smaller target dimension, at least 1 pixel. Samples
    /// are drawn first, then the gamut boundary and planes, then guides and labels on top; the GPU
    /// path skips CPU sample painting.
    /// </summary>
    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        traceWidth.SetPlotSize(targetWidth, targetHeight);
        var size = Math.Max(1, Math.Min(targetWidth, targetHeight));
        var result = ScopeFrame.Rent(
            size, size, 1, frame.Sequence, frame.Timestamp, frame.HasSignal);
        var pixels = result.WritableBuffer;
        // Clears 4 bytes per pixel (B, G, R, A) so max-blending starts from black.
        Array.Clear(pixels, 0, size * size * 4);
        var cameraYaw = yaw;
        var cameraPitch = pitch;
        var cy = Math.Cos(cameraYaw); var sy = Math.Sin(cameraYaw);
        var cp = Math.Cos(cameraPitch); var sp = Math.Sin(cameraPitch);
        // Pixel scale: at zoom 1 the cube's ±0.5 span covers about 48% of the side either side of
        // centre.
        var scale = size * 0.48 * zoom;
        var selectedMode = mode;
        // The GPU path also needs the frame supported by the GPU volume processor and a side of at
        // most 16384.
        var useGpu = gpuRendering && GpuTraceAvailable && size <= 16384
            && GpuVolumeProcessor.Supports(frame);
        // Applies the same yaw-then-pitch rotation and perspective as ProjectReferencePoint, but
        // in pixel units with the origin at the square's centre, and keeps the depth.
        ProjectedVolumePoint Scaled(VolumePoint point)
        {
            var x = point.X; var yvalue = point.Y; var z = point.Z;
            var rx = x * cy + z * sy;
            var rz = -x * sy + z * cy;
            var ry = yvalue * cp - rz * sp;
            var depth = yvalue * sp + rz * cp;
            var (perspectiveX, perspectiveY) = PerspectiveProjection(rx, ry, depth);
            return new ProjectedVolumePoint(size / 2.0 + perspectiveX * scale, size / 2.0 - perspectiveY * scale, depth);
        }
        (int X, int Y) Project(double x, double y, double z)
        {
            var projected = Scaled(new VolumePoint(x, y, z));
            return ((int)Math.Round(projected.X), (int)Math.Round(projected.Y));
        }
        BroadcastMonitor.Core.CropRectangle highlight = HighlightBounds(frame);
        var lineTrace = this.lineTrace;
        // A white trace always uses full gain; otherwise 150% intensity gives a gain of 1.5.
        var gain = (WhiteTrace ? 100 : traceIntensity) / 100.0;
        byte HighlightByte(double component) =>
            (byte)TraceToneCurve.Byte(component * 255 * gain, TraceContrastPercent);
        // Keep the existing visual step on preview-sized frames, but on
        // high-resolution sources decimate while preserving the coloured field.
        var decimation = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(
            (double)frame.Width * frame.Height / 24_000d)));
        var converter = LuminanceTransform.For(frame);
        var lightTable = ThreeDimensionalGamut.IsCie(selectedMode)
            ? VideoInspectionAnalysis.LightTable(frame.TransferFunction) : null;
        void PaintSamples()
        {
            for (var y = 0; y < frame.Height; y += decimation)
            {
                var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                var previous = default((int X, int Y));
                // Cleared at the start of each row and after any excluded sample, so line traces
                // never bridge rows or gaps.
                var previousExists = false;
                byte previousBlue = 0, previousGreen = 0, previousRed = 0;
                for (var x = 0; x < frame.Width; x += decimation)
                {
                    if (!IncludesSample(x, y)) { previousExists = false; continue; }
                    int b, g, r;
                    if (ThreeDimensionalGamut.IsPolar(selectedMode))
                        converter.ReadRgb(frame, row, x, frame.PixelFormat, out r, out g, out b);
                    else converter.ReadRgbUnclamped(frame, row, x, frame.PixelFormat,
                        out r, out g, out b);
                    var rv = (double)r / converter.Scale;
                    var gv = (double)g / converter.Scale;
                    var bv = (double)b / converter.Scale;
                    var point = ThreeDimensionalGamut.FromSample(
                        rv, gv, bv, selectedMode, frame.ColorSpace, lightTable);
                    var screen = Project(point.X, point.Y, point.Z);
                    // Bright display colours can exceed the rear gamut wall. Scale R/G/B
                    // together above unity, while preserving hue and source nonlinearity.
                    var componentPeak = Math.Max(0, Math.Max(rv, Math.Max(gv, bv)));
                    // With contrast on, the tone curve maps the brightest channel and the same
                    // ratio scales all three, keeping their proportions. With contrast 0 and gain
                    // 1, (0.8, 0.4, 0.2) become bytes 204, 102 and 51.
                    var colorGain = TraceContrastPercent == 0 || componentPeak == 0 ? gain
                        : TraceToneCurve.Map(componentPeak * gain, TraceContrastPercent) / componentPeak;
                    byte ColorLevel(double value) => (byte)Math.Clamp(
                        Math.Round(value * colorGain * 255), 0, 255);
                    // Channel bytes are written in B, G, R order to match the pixel buffer layout.
                    byte blue = WhiteTrace ? (byte)255 : ColorLevel(bv);
                    byte green = WhiteTrace ? (byte)255 : ColorLevel(gv);
                    byte red = WhiteTrace ? (byte)255 : ColorLevel(rv);
                    // Samples inside the highlight region are drawn with blue zero and equal green
                    // and red, at the highlight brightness.
                    if (InHighlight(highlight, x, y)) { blue = 0; green = red = HighlightByte(1); }
                    // Trace the colour-space point each sample actually produced,
                    // not adjacent image coordinates. This makes the selected
                    // reference cube show the image colour distribution.
                    if (lineTrace && previousExists && gain > 0 && IncludesSegment(x - decimation, x, y))
                    {
                        // Uses the larger of the X and Y distances as the step count: from (10,10)
                        // to (14,12) that is 4 steps, filling fractions 0.25, 0.5 and 0.75 with
                        // colours blended between the two samples.
                        var steps = Math.Max(Math.Abs(screen.X - previous.X),
                            Math.Abs(screen.Y - previous.Y));
                        for (var step = 1; step < steps; step++)
                        {
                            var fraction = (double)step / steps;
                            PutCore((int)Math.Round(previous.X + (screen.X - previous.X) * fraction),
                                (int)Math.Round(previous.Y + (screen.Y - previous.Y) * fraction),
                                (byte)Math.Round(previousBlue + (blue - previousBlue) * fraction),
                                (byte)Math.Round(previousGreen + (green - previousGreen) * fraction),
                                (byte)Math.Round(previousRed + (red - previousRed) * fraction));
                        }
                    }
                    // The endpoint itself is always drawn, whether or not a line led to it.
                    PutCore(screen.X, screen.Y, blue, green, red);
                    previous = screen;
                    previousBlue = blue;
                    previousGreen = green;
                    previousRed = red;
                    previousExists = true;
                }
            }
        }
        if (!useGpu) PaintSamples();
        // Trace whitening and widening run only when the CPU painted the samples.
        if (!useGpu)
        {
            ApplyWhiteTrace(pixels, size, size);
            if (!WhiteTrace)
                traceWidth.ExpandSquare(pixels, size, size, false);
        }
        // On the GPU path the boundary flag travels in the GPU volume settings, so the CPU
        // composite is skipped.
        if (showGamutBoundary && !useGpu)
            gamutRenderer.Composite(
                pixels, size, selectedMode, frame.ColorSpace, cameraYaw, cameraPitch, zoom, Scaled);
        if (showReferencePlanes)
            planeRenderer.Composite(pixels, size, selectedMode, frame.ColorSpace,
                frame.TransferFunction, cameraYaw, cameraPitch, zoom);
        // Draw a dim reference cube ahead of the now shaded trace.
        for (var edge = 0; edge < 12; edge++)
        {
            // Edges 0–3 run along X, 4–7 along Y and 8–11 along Z; the two low bits of the rail
            // pick −0.5 or 0.5 for the other two coordinates. Each edge is drawn as 161 dots.
            var axis = edge / 4;
            var rail = edge % 4;
            for (var step = 0; step <= 160; step++)
            {
                var t = step / 160.0 - 0.5;
                var a = (rail & 1) == 0 ? -0.5 : 0.5;
                var b = (rail & 2) == 0 ? -0.5 : 0.5;
                if (!ThreeDimensionalGamut.IsPolar(selectedMode))
                    Dot(axis == 0 ? t : a, axis == 1 ? t : axis == 0 ? a : b, axis == 2 ? t : b, 85, 85, 85);
            }
        }
        // Polar modes draw rings of radius 0.5 at the bottom and top, the central vertical axis,
        // and a bottom radius pointing along the current yaw angle.
        if (ThreeDimensionalGamut.IsPolar(selectedMode))
        {
            for (var angle = 0; angle <= 360; angle++)
            {
                var radians = angle * Math.PI / 180;
                Dot(0.5 * Math.Cos(radians), -0.5, 0.5 * Math.Sin(radians), 85, 85, 85);
                Dot(0.5 * Math.Cos(radians), 0.5, 0.5 * Math.Sin(radians), 85, 85, 85);
                Dot(0, angle / 360.0 - 0.5, 0, 85, 85, 85);
                Dot(angle / 720.0 * cy, -0.5, angle / 720.0 * sy, 85, 85, 85);
            }
        }
        // The eight projected cube corners are passed to the label layout so it can place labels
        // around the cube's outline.
        var corners = Enumerable.Range(0, 8).Select(corner => Scaled(new VolumePoint(
            (corner & 1) == 0 ? -0.5 : 0.5, (corner & 2) == 0 ? -0.5 : 0.5,
            (corner & 4) == 0 ? -0.5 : 0.5))).Select(point => new Point(point.X, point.Y));
        var labelLayout = new ThreeDimensionalLabelLayout(corners);
        DrawReferenceAxes(pixels, size, selectedMode, Project, ReferenceLabel, CornerMarker);
        // Does nothing when grid intensity is zero. Otherwise it asks the layout for a slot with 3
        // pixels of padding on each side, fills that slot with a near-black opaque background
        // clipped to the square, and draws the text inside.
        void ReferenceLabel(double x, double y, double z, string text,
            Vector? outward = null)
        {
            if (gridIntensity.Percent == 0) return;
            var (sampleX, sampleY) = Project(x, y, z);
            var (width, height) = ScopeText.Measure(text);
            var reserved = labelLayout.Place(new Point(sampleX, sampleY),
                width + 6, height + 6, outward);
            var labelX = (int)Math.Round(reserved.X) + 3;
            var labelY = (int)Math.Round(reserved.Y) + 3;
            var left = labelX - 3; var top = labelY - 3;
            for (var rowY = Math.Max(0, top); rowY < Math.Min(size, top + height + 6); rowY++)
                for (var column = Math.Max(0, left); column < Math.Min(size, left + width + 6); column++)
                {
                    var offset = (rowY * size + column) * 4;
                    pixels[offset] = pixels[offset + 1] = 8; pixels[offset + 2] = 8;
                    pixels[offset + 3] = 255;
                }
            gridIntensity.Text(pixels, size, size, labelX, labelY, text);
        }
        // Draws a 7-pixel horizontal tick centred on the projected corner.
        void CornerMarker(double x, double y, double z)
        {
            var (px, py) = Project(x, y, z);
            gridIntensity.Line(pixels, size, size, px - 3, py, px + 3, py, 130, 150, 130, 255);
        }
        void Dot(double x, double y, double z, byte blue, byte green, byte red)
        {
            var (px, py) = Project(x, y, z);
            if (gridIntensity.Percent > 0)
                PutCore(px, py, gridIntensity.AdditiveBrightness(blue),
                    gridIntensity.AdditiveBrightness(green),
                    gridIntensity.AdditiveBrightness(red));
        }
        // The unsigned comparison also rejects negative coordinates. Each channel keeps the
        // brighter of the old and new value, so overlapping samples never darken each other. Alpha
        // is 0 on the GPU path and 255 otherwise.
        void PutCore(int px, int py, byte blue, byte green, byte red)
        {
            if ((uint)px >= size || (uint)py >= size) return;
            var offset = (py * size + px) * 4;
            pixels[offset] = Math.Max(pixels[offset], blue);
            pixels[offset + 1] = Math.Max(pixels[offset + 1], green);
            pixels[offset + 2] = Math.Max(pixels[offset + 2], red);
            pixels[offset + 3] = useGpu ? (byte)0 : (byte)255;
        }
        // The GPU receives the same mode, camera, zoom, line style and boundary flag that the CPU
        // path would have used, along with the trace intensity and width.
        if (useGpu)
            SetAnalysisTrace(result, frame,
                new GpuTraceSettings(false, false, true,
                    false, false, false, 1,
                    traceIntensity,
                    false, false,
                    0, 0, 0,
                    traceWidth.Value,
                    WhiteTrace: WhiteTrace,
                    Volume: new GpuVolumeSettings(selectedMode, cameraYaw, cameraPitch,
                        zoom, lineTrace, showGamutBoundary)));
        return result;
    }
    /// <summary>
    /// Marks the eight cube corners and labels the three axes running from the corner at
    /// (−0.5, −0.5, −0.5): each axis's name and its value at the far end, in the units of the mode
    /// (AxisOffset and AxisScale undo the mapping into the cube).
    /// Labels are pushed away from the cube's projected centre.
    /// </summary>
    private static void DrawReferenceAxes(byte[] pixels, int size, int mode,
        Func<double, double, double, (int X, int Y)> project,
        Action<double, double, double, string, Vector?> label,
        Action<double, double, double> corner)
    {
        for (int index = 0; index < 8; index++)
            corner((index & 1) == 0 ? -0.5 : 0.5, (index & 2) == 0 ? -0.5 : 0.5, (index & 4) == 0 ? -0.5 : 0.5);
        var names = ThreeDimensionalGamut.AxisNames(mode);
        // The projected cube centre is the reference point for each label's outward direction.
        var centre = project(0, 0, 0);
        for (int axis = 0; axis < 3; axis++)
        {
            double Value(double coordinate) =>
                (coordinate + ThreeDimensionalGamut.AxisOffset(mode, axis)) * ThreeDimensionalGamut.AxisScale(mode, axis);
            (double X, double Y, double Z) At(double t) => axis switch
            {
                0 => (t, -0.5, -0.5),
                1 => (-0.5, t, -0.5),
                _ => (-0.5, -0.5, t),
            };
            Vector Outward((double X, double Y, double Z) point)
            {
                var screen = project(point.X, point.Y, point.Z);
                return new Vector(screen.X - centre.X, screen.Y - centre.Y);
            }
            var far = At(0.5);
            // Labels the far end of each axis with its value in mode units, (0.5 + Offset) ×
            // Scale; an axis with offset 0.5 and scale 1 reads 1.
            label(far.X, far.Y, far.Z, names[axis] + " " + Value(0.5).ToString("0.##", CultureInfo.InvariantCulture), Outward(far));
        }
    }
}
