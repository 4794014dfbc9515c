/*
 * Plots one row of 16-bit planar RGB into a vectorscope density grid, and runs the color-cluster
 * and white-balance overlay. For the row, the kernel choice either hands the row to one of several
 * opponent or HSV row routines, or projects each pixel in the local Plot helper. For clusters,
 * AnalyzeClusters stores a pending result at most every 200 ms for the current revision.
 * OnFramePresented then matches that result against the shown clusters so numbering and a manual
 * selection survive. UpdateClusterPane rebuilds the buttons and summary, and ClusterAt with
 * ClusterPositions maps clusters to screen points for clicks and tooltips. ResetClusters bumps
 * clusterRevision so any result from an earlier revision is ignored.
 */
using BroadcastMonitor.Core;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    /// <summary>
    /// The frame holds three planes of RowBytes * Height bytes each, one after another, with 16-bit
    /// little-endian samples. As passed below, the third plane is red, the first green and the
    /// second blue.
    /// </summary>
    private void AccumulatePlanarRow(VideoFrame frame, int y, long[] counts, int size, int center, int radius, double magnification, int uStep, int vStep, int rw, int gw, int bw, PlanarVectorKernel kernel, NativeFixedVectorscope fixedProjection, NativeFixedHsv? hsvProjection, NativeHsvDensityLayout packedLayout)
    {
        // Each row must hold Width two-byte samples, or the slices below would read past the row.
        if (frame.RowBytes < frame.Width * 2L)
            throw new ArgumentException("The native planar row is too small.", nameof(frame));
        // Checked, so an oversized frame throws instead of wrapping into a wrong plane offset.
        var planeBytes = checked(frame.RowBytes * frame.Height);
        var offset = y * frame.RowBytes;
        var first = frame.Pixels.Slice(offset, frame.Width * 2);
        var second = frame.Pixels.Slice(planeBytes + offset, frame.Width * 2);
        var third = frame.Pixels.Slice(planeBytes * 2 + offset, frame.Width * 2);
        // Built only for FixedLookup in opponent mode; otherwise it is null, and the `?.` test in
        // Plot yields null, which is not true.
        var opponentLookup = kernel == PlanarVectorKernel.FixedLookup && opponentChroma
            ? OpponentLookup(radius, magnification) : null;
        // Turns one pixel into grid coordinates in 16.16 fixed point, with center shifted into the
        // integer part. Y is subtracted so positive Cr points up on screen.
        void Plot(int v0, int v1, int v2, uint batchLuma, bool batched)
        {
            long gridX, gridY;
            if (RgbProjection)
            {
                long fixedX = 0, fixedY = 0;
                // The fixed projections are tried first; if the one for this kernel declines the
                // pixel, the double-precision path below is used.
                if (kernel == PlanarVectorKernel.Fixed && fixedProjection!.TryProject(v0, v1, v2, out fixedX, out fixedY)
                    || kernel == PlanarVectorKernel.FixedTight && opponentChroma && fixedProjection!.TryOpponentTight(v0, v1, v2, out fixedX, out fixedY)
                    || opponentLookup?.TryProject(v0, v1, v2, out fixedX, out fixedY) == true)
                {
                    gridX = ((long)center << 16) + fixedX;
                    gridY = ((long)center << 16) - fixedY;
                }
                else
                {
                    // Fallback path: samples are normalized to 0..1 and the chroma is scaled to
                    // pixels. For example, cb = 0.25 with radius 100 and magnification 1 gives 50
                    // px, added as 50 * 65536.
                    var (cb, cr) = ProjectRgb(v0 / 65535.0, v1 / 65535.0, v2 / 65535.0);
                    gridX = ((long)center << 16) + (long)Math.Round(cb * 2.0 * radius * magnification * 65536.0);
                    gridY = ((long)center << 16) - (long)Math.Round(cr * 2.0 * radius * magnification * 65536.0);
                }
            }
            else
            {
                // Batched lanes reuse luma computed by the AVX2 loop. The Unsigned32 kernel keeps
                // 32-bit wrapping arithmetic, and the other kernels widen to 64 bits.
                long luma = batched ? batchLuma
                    : kernel == PlanarVectorKernel.Unsigned32 ? (uint)(rw * v0 + gw * v1 + bw * v2)
                    : (long)rw * v0 + (long)gw * v1 + (long)bw * v2;
                // The blue sample shifted left 16, minus luma, is scaled by uStep / 65536. X uses
                // blue and Y uses red, so whenever luma equals v2 << 16 the point sits on the
                // center column.
                gridX = ((long)center << 16) + (((((long)v2) << 16) - luma) * uStep >> 16);
                gridY = ((long)center << 16) - (((((long)v0) << 16) - luma) * vStep >> 16);
            }
            VectorscopeDensity.Add(counts, size, gridX, gridY);
        }
        // Dispatch order matters: opponent rows first, then the HSV families in sequence, then an
        // HSV projection, then the per-pixel loops. Each routed branch returns, so a row is
        // counted once.
        if (kernel == PlanarVectorKernel.FixedRow && opponentChroma)
        {
            AccumulateOpponentRow(third, first, second, counts, frame.Width, size, center, radius, magnification, fixedProjection!);
            return;
        }
        if (hueSaturation && kernel is PlanarVectorKernel.HsvDynamic8 or PlanarVectorKernel.HsvDynamic8Square)
        {
            // When HasHsvRuns reports runs, the direct runs kernel handles the row; otherwise the
            // fallback row routine named in the else branch does.
            if (HasHsvRuns(third, first, second, frame.Width))
                AccumulateHsvDirectRow(third, first, second, counts, frame.Width, size, center, radius, magnification, PlanarVectorKernel.HsvSimdRuns);
            else
                AccumulateHsvEightRow(third, first, second, counts, frame.Width, size, center, radius, magnification);
            return;
        }
        if (hueSaturation && kernel is PlanarVectorKernel.HsvDynamicFused or PlanarVectorKernel.HsvDynamicPairs or PlanarVectorKernel.HsvDynamicLookup or PlanarVectorKernel.HsvDynamicNarrow or PlanarVectorKernel.HsvDynamicSquare or PlanarVectorKernel.HsvDynamicSquareLookup or PlanarVectorKernel.HsvDynamicSquareParallel or PlanarVectorKernel.HsvDynamicTightSquare)
        {
            if (HasHsvRuns(third, first, second, frame.Width))
            {
                AccumulateHsvDirectRow(third, first, second, counts, frame.Width, size, center, radius, magnification, PlanarVectorKernel.HsvSimdRuns);
                return;
            }
            // Maps each dynamic kernel to its fused counterpart, with divide as the default for
            // the remaining dynamic variants.
            PlanarVectorKernel selected = kernel switch
            {
                PlanarVectorKernel.HsvDynamicPairs => PlanarVectorKernel.HsvFusedPairs,
                PlanarVectorKernel.HsvDynamicLookup => PlanarVectorKernel.HsvFusedLookup,
                PlanarVectorKernel.HsvDynamicNarrow => PlanarVectorKernel.HsvFusedNarrow,
                PlanarVectorKernel.HsvDynamicTightSquare => PlanarVectorKernel.HsvFusedTight,
                _ => PlanarVectorKernel.HsvFusedDivide,
            };
            // The dynamic path passes no packed layout, unlike the explicit fused kernels below.
            AccumulateHsvFusedRow(third, first, second, counts, frame.Width, size, center, radius, magnification, selected, null);
            return;
        }
        if (hueSaturation && kernel is PlanarVectorKernel.HsvSimdAdaptive or PlanarVectorKernel.HsvAdaptiveSquare or PlanarVectorKernel.HsvAdaptiveSquareParallel)
        {
            if (HasHsvRuns(third, first, second, frame.Width))
                AccumulateHsvDirectRow(third, first, second, counts, frame.Width, size, center, radius, magnification, PlanarVectorKernel.HsvSimdRuns);
            else
                AccumulateHsvPolynomialRow(third, first, second, counts, frame.Width, size, center, radius, magnification, PlanarVectorKernel.HsvSimdEstrin);
            return;
        }
        // Explicitly chosen fused kernels run as named and receive packedLayout.
        if (hueSaturation && kernel is PlanarVectorKernel.HsvFusedDivide or PlanarVectorKernel.HsvFusedPairs or PlanarVectorKernel.HsvFusedReverse or PlanarVectorKernel.HsvFusedLookup or PlanarVectorKernel.HsvFusedEstrin or PlanarVectorKernel.HsvFusedTight or PlanarVectorKernel.HsvFusedNarrow or PlanarVectorKernel.HsvFusedValue or PlanarVectorKernel.HsvFusedRuns)
        {
            AccumulateHsvFusedRow(third, first, second, counts, frame.Width, size, center, radius, magnification, kernel, packedLayout);
            return;
        }
        if (hueSaturation && kernel is PlanarVectorKernel.HsvDynamicAppend or PlanarVectorKernel.HsvDynamicSquareLegacy or PlanarVectorKernel.HsvDynamicTee or PlanarVectorKernel.HsvDynamicInline)
        {
            if (HasHsvRuns(third, first, second, frame.Width))
            {
                AccumulateHsvDirectRow(third, first, second, counts, frame.Width, size, center, radius, magnification, PlanarVectorKernel.HsvSimdRuns);
                return;
            }
            AccumulateHsvPolynomialRow(third, first, second, counts, frame.Width, size, center, radius, magnification, PlanarVectorKernel.HsvSimdEstrin);
            return;
        }
        if (hueSaturation && kernel is PlanarVectorKernel.HsvSimdMix or PlanarVectorKernel.HsvSimdConstant or PlanarVectorKernel.HsvSimdFma or PlanarVectorKernel.HsvSimdMultiply or PlanarVectorKernel.HsvSimdFullMax or PlanarVectorKernel.HsvSimdInterval or PlanarVectorKernel.HsvSimdRatio or PlanarVectorKernel.HsvSimdDirectIndex or PlanarVectorKernel.HsvSimdCanonical)
        {
            AccumulateHsvDirectRow(third, first, second, counts, frame.Width, size, center, radius, magnification, kernel);
            return;
        }
        if (hueSaturation && kernel is PlanarVectorKernel.HsvSimdFallback or PlanarVectorKernel.HsvSimdEstrin or PlanarVectorKernel.HsvSimdHorner or PlanarVectorKernel.HsvSimdBlocks or PlanarVectorKernel.HsvSimdChebyshev or PlanarVectorKernel.HsvSimdLegacyFallback)
        {
            AccumulateHsvPolynomialRow(third, first, second, counts, frame.Width, size, center, radius, magnification, kernel);
            return;
        }
        if (hsvProjection is not null)
        {
            AccumulateHsvRow(third, first, second, counts, frame.Width, size, center, radius, magnification, hsvProjection);
            return;
        }
        // x is shared by the AVX2, 64-bit and scalar loops, so each loop resumes where the
        // previous one stopped. With width 21 and Avx2, pixels 0..15 go by eight, 16..19 by four,
        // and pixel 20 singly.
        var x = 0;
        // Loads eight 16-bit samples per plane and zero-extends them to 32-bit lanes.
        if (kernel == PlanarVectorKernel.Avx2 && Avx2.IsSupported)
        {
            var pr = MemoryMarshal.Cast<byte, ushort>(third);
            var pg = MemoryMarshal.Cast<byte, ushort>(first);
            var pb = MemoryMarshal.Cast<byte, ushort>(second);
            for (; x <= frame.Width - 8; x += 8)
            {
                var r = Avx2.ConvertToVector256Int32(Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(pr), (nuint)x));
                var g = Avx2.ConvertToVector256Int32(Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(pg), (nuint)x));
                var b = Avx2.ConvertToVector256Int32(Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(pb), (nuint)x));
                // Luma is unused under RGB projection, so zero is passed. Otherwise the low 32
                // bits of each weighted product are summed per lane, matching the uint luma in
                // Plot.
                var luma = RgbProjection ? Vector256<uint>.Zero : Vector256.AsUInt32(
                    Avx2.MultiplyLow(r, Vector256.Create(rw)) + Avx2.MultiplyLow(g, Vector256.Create(gw)) + Avx2.MultiplyLow(b, Vector256.Create(bw)));
                for (var lane = 0; lane < 8; lane++)
                    Plot(Vector256.GetElement(r, lane), Vector256.GetElement(g, lane), Vector256.GetElement(b, lane), Vector256.GetElement(luma, lane), true);
            }
        }
        // Avx2 is listed here so its leftover pixels, or the whole row when AVX2 is unsupported,
        // still go four at a time.
        if (kernel == PlanarVectorKernel.Scalar64 || kernel == PlanarVectorKernel.Avx2
            || kernel == PlanarVectorKernel.Load64 || kernel == PlanarVectorKernel.Prefetch64 || kernel == PlanarVectorKernel.Prefetch128)
        {
            for (; x <= frame.Width - 4; x += 4)
            {
                // One little-endian 64-bit read holds four samples, and the first pixel is in the
                // lowest 16 bits.
                var red = BinaryPrimitives.ReadUInt64LittleEndian(third.Slice(x * 2));
                var green = BinaryPrimitives.ReadUInt64LittleEndian(first.Slice(x * 2));
                var blue = BinaryPrimitives.ReadUInt64LittleEndian(second.Slice(x * 2));
                for (var lane = 0; lane < 4; lane++)
                {
                    Plot((int)(red & 0xffff), (int)(green & 0xffff), (int)(blue & 0xffff), 0, false);
                    // Shifts the next pixel's sample into the low 16 bits of each plane word.
                    red >>= 16; green >>= 16; blue >>= 16;
                }
            }
        }
        for (; x < frame.Width; x++)
        {
            var at = x * 2;
            // ShiftOr builds the same little-endian value byte by byte.
            if (kernel == PlanarVectorKernel.ShiftOr)
                Plot(third[at] | third[at + 1] << 8, first[at] | first[at + 1] << 8, second[at] | second[at + 1] << 8, 0, false);
            else
                Plot(BinaryPrimitives.ReadUInt16LittleEndian(third.Slice(at)), BinaryPrimitives.ReadUInt16LittleEndian(first.Slice(at)), BinaryPrimitives.ReadUInt16LittleEndian(second.Slice(at)), 0, false);
        }
    }

    /// <summary>
    /// Wires the clusters toggle, the overlay surface, the pane and the mouse handlers. It is the
    /// only place that creates clusterSurface, which later code dereferences.
    /// </summary>
    private void InitializeClusters()
    {
        var toggle = Toggle("colorClusters", "Color clusters / white balance", false);
        // Assigned below, after the handler object it is stored in exists.
        DispatcherTimer refresh = null!;
        toggle.ToolTip = "Find key chroma clusters and suggest a possible neutral reference. Select a marker or numbered button for guidance.";
        options.Children.Add(ScopeOptionsLayout.Section("Color clusters", toggle));
        // The surface only draws; clicks reach the presenter's preview handler instead.
        clusterSurface = new ClusterSurface(this) { IsHitTestVisible = false };
        Children.Add(clusterSurface);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "WHITE BALANCE", Foreground = Brushes.LightGray, FontSize = 10, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(clusterChoices);
        stack.Children.Add(clusterSummary);
        // Only chosenCluster is checked, and it is set only by a manual selection, so automatic
        // mode never starts Auto WB. A reference needs at least 12 points.
        autoWhiteBalance.Click += async (_, _) =>
        {
            if (autoWhiteBalanceAction is not null && chosenCluster?.WhiteBalanceReference is { Points.Count: >= 12 } reference)
                await autoWhiteBalanceAction(reference);
        };
        UpdateAutoWhiteBalance();
        // Starts collapsed; the toggle handlers decide when it is shown.
        clusterPane = new Border
        {
            Child = stack,
            Background = new SolidColorBrush(Color.FromArgb(230, 22, 24, 27)),
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6),
            MaxWidth = 245,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8),
            Visibility = Visibility.Collapsed,
        };
        // Toggling drops stale clusters and re-renders; the timer re-renders while analysis is
        // deferred.
        var handlers = new ClusterHandlers { owner = this, toggle = toggle };
        toggle.Checked += handlers.OnToggleChecked;
        toggle.Unchecked += handlers.OnToggleUnchecked;
        SizeChanged += handlers.OnSizeChanged;
        // Background priority keeps the 200 ms refresh behind input and rendering work on the
        // dispatcher.
        refresh = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
        handlers.refresh = refresh;
        refresh.Tick += handlers.OnRefreshTick;
        Loaded += handlers.OnLoaded;
        Unloaded += handlers.OnUnloaded;
        presenter.MouseMove += handlers.OnClusterMouseMove;
        presenter.MouseLeave += handlers.OnPresenterMouseLeave;
        // Preview handler so a click on a marker selects it; marking it handled stops the
        // presenter from also processing the click.
        presenter.PreviewMouseLeftButtonDown += (_, e) =>
        {
            int index = ClusterAt(e.GetPosition(clusterSurface!));
            if (index < 0)
                return;
            SelectCluster(index);
            e.Handled = true;
        };
    }

    public ButtonBase? WhiteBalanceButton => autoWhiteBalance;
    /// <summary>
    /// Clusters are reset only when the action switches between null and non-null; replacing one
    /// action with another keeps the current clusters.
    /// </summary>
    public void SetWhiteBalanceAction(Func<WhiteBalanceReference, Task>? action)
    {
        bool changedEnabledState = (action is null) != (autoWhiteBalanceAction is null);
        if (changedEnabledState)
            ResetClusters();
        autoWhiteBalanceAction = action;
        UpdateAutoWhiteBalance();
    }

    private void UpdateAutoWhiteBalance()
    {
        autoWhiteBalance.Visibility = autoWhiteBalanceAction is null ? Visibility.Collapsed : Visibility.Visible;
        // Enabled only for a manual selection whose reference has at least 12 points, the same
        // rule the click handler checks.
        autoWhiteBalance.IsEnabled = manualCluster && chosenCluster?.WhiteBalanceReference is { Points.Count: >= 12 };
        autoWhiteBalance.ToolTip = "Enable Color clusters / white balance and select a numbered neutral cluster. Keep the camera and subject still during Auto WB.";
    }

    public FrameworkElement? PaneOverlay => clusterPane;

    /// <summary>
    /// Clears all cluster state. The unchecked increment lets the revision wrap.
    /// </summary>
    private void ResetClusters()
    {
        // A new revision makes AnalyzeClusters drop a result that it computed for the previous
        // revision.
        clusterRevision = unchecked(clusterRevision + 1);
        clustersAnalyzedAt = 0;
        clusterAnalysisDeferred = false;
        presenter.ToolTip = null;
        pendingClusters = new([], -1, false, VideoColorSpace.Unknown);
        // Marks the empty result as current, so OnFramePresented accepts it and shows no clusters.
        pendingClusterRevision = clusterRevision;
        shownClusters = pendingClusters;
        chosenCluster = null;
        manualCluster = false;
        lastClusterAnalysis = null;
        UpdateClusterPane();
        clusterSurface?.InvalidateVisual();
    }

    /// <summary>
    /// Throttles analysis to one run per 200 ms for each revision; a skipped frame sets
    /// clusterAnalysisDeferred instead.
    /// </summary>
    private void AnalyzeClusters(VideoFrame frame)
    {
        if (hueSaturation || !clustersEnabled || comparisonRender || comparisonColors) return;
        long now = Stopwatch.GetTimestamp();
        if (pendingClusterRevision == clusterRevision && clustersAnalyzedAt != 0 &&
            Stopwatch.GetElapsedTime(clustersAnalyzedAt, now).TotalMilliseconds < 200.0)
        {
            clusterAnalysisDeferred = true;
            return;
        }
        int revision = clusterRevision;
        var result = VectorscopeClusters.Analyze(frame, InspectionBand, shadowBoundary, highlightBoundary);
        // If the revision changed while Analyze ran, the result belongs to cleared state and is
        // discarded.
        if (revision != clusterRevision) return;
        pendingClusters = result;
        pendingClusterRevision = revision;
        clustersAnalyzedAt = now;
        clusterAnalysisDeferred = false;
    }

    /// <summary>
    /// Promotes the pending result to the shown one while keeping cluster numbers stable across
    /// frames.
    /// </summary>
    protected override void OnFramePresented(VideoAncillaryData? ancillaryData, bool hasSignal)
    {
        base.OnFramePresented(ancillaryData, hasSignal);
        if (!hasSignal) { ResetClusters(); return; }
        // Results from an older revision are held back until a current analysis replaces them.
        if (hueSaturation || !clustersEnabled || comparisonColors || pendingClusterRevision != clusterRevision) return;
        var result = pendingClusters;
        // Same result object as last time: only redraw, so buttons and selection are not rebuilt.
        if (ReferenceEquals(result, lastClusterAnalysis)) {
            clusterSurface!.InvalidateVisual();
            return;
        }
        lastClusterAnalysis = result;
        var candidates = result.Clusters.ToList();
        var stable = new List<VectorscopeClusters.Cluster>();
        VectorscopeClusters.Cluster? retainedSelection = null;
        var suggested = result.Suggested >= 0 ? result.Clusters[result.Suggested] : null;
        // Greedy matching: each previous cluster, in shown order, takes its nearest new cluster if
        // Distance is under 0.04. For example, previous [A(0.10,0.05), B(-0.20,0)] and new
        // [X(-0.19,0.01), Y(0.11,0.05), Z(0.3,0.3)] give [Y, X, Z] when both pairs fall under the
        // limit.
        foreach (var previous in shownClusters.Clusters)
        {
            var match = candidates.MinBy(c => VectorscopeClusters.Distance(c.U, c.V, previous.U, previous.V));
            if (match is not null && VectorscopeClusters.Distance(match.U, match.V, previous.U, previous.V) < 0.04)
            {
                stable.Add(match);
                candidates.Remove(match);
                if (ReferenceEquals(previous, chosenCluster))
                    retainedSelection = match;
            }
        }
        // Unmatched new clusters are appended after the matched ones.
        stable.AddRange(candidates);
        // The suggested index is remapped into the reordered list, or -1 when there is none.
        result = new VectorscopeClusters.Result(stable.ToArray(), suggested is null ? -1 : stable.IndexOf(suggested), result.Hdr, result.ColorSpace);
        if (manualCluster)
            chosenCluster = retainedSelection;
        shownClusters = result;
        UpdateClusterPane();
        clusterSurface!.InvalidateVisual();
        // Refreshes the tooltip because clusters may have moved under a stationary mouse.
        if (presenter.IsMouseOver)
            UpdateClusterHover(Mouse.GetPosition(clusterSurface!));
    }

    private void SelectCluster(int index)
    {
        chosenCluster = shownClusters.Clusters[index];
        manualCluster = true;
        UpdateClusterPane();
        clusterSurface?.InvalidateVisual();
    }

    /// <summary>
    /// A manual choice wins, even when null; otherwise the suggested cluster, if any.
    /// </summary>
    private VectorscopeClusters.Cluster? ActiveCluster
        => manualCluster ? chosenCluster
        : shownClusters.Suggested >= 0 ? shownClusters.Clusters[shownClusters.Suggested]
        : null;

    /// <summary>
    /// Rebuilds every button on each call, so click handlers attach to fresh buttons. Buttons are
    /// numbered from 1, matching ClusterHoverText.
    /// </summary>
    private void UpdateClusterPane()
    {
        UpdateAutoWhiteBalance();
        clusterChoices.Children.Clear();
        var automatic = ClusterButton("A", Brushes.White, !manualCluster);
        automatic.ToolTip = "Automatically select the suggested neutral cluster";
        AutomationProperties.SetName(automatic, "Automatic white balance reference");
        automatic.Click += (_, _) =>
        {
            manualCluster = false;
            chosenCluster = null;
            UpdateClusterPane();
            clusterSurface?.InvalidateVisual();
        };
        clusterChoices.Children.Add(automatic);
        for (int i = 0; i < shownClusters.Clusters.Length; i++)
        {
            int index = i;
            var button = ClusterButton((i + 1).ToString(CultureInfo.InvariantCulture), ClusterLabelBrush(shownClusters.Clusters[i]), shownClusters.Clusters[i] == ActiveCluster);
            button.ToolTip = ClusterHoverText(shownClusters.Clusters[i], i + 1);
            AutomationProperties.SetName(button, $"Use color cluster {i + 1} as white balance reference");
            button.Click += (_, _) => SelectCluster(index);
            clusterChoices.Children.Add(button);
        }
        var active = ActiveCluster;
        // HDR overrides any guidance. With no active cluster, the text tells a lost manual
        // reference apart from automatic mode.
        clusterSummary.Text = shownClusters.Hdr ? "Neutral guidance requires SDR."
            : active is null ? (manualCluster ? "Reference lost. Select a cluster or A." : "Select a neutral cluster.")
            : VectorscopeClusters.Guidance(active);
        clusterSummary.ToolTip = active is null ? null : (manualCluster ? "Selected reference" : "Suggested neutral") + " · " + (active.GrayEvidence > 0 ? "gray-edge evidence" : "luminance/chroma estimate");
    }

    private static Button ClusterButton(string label, Brush foreground, bool selected) => new()
    {
        Content = label,
        Foreground = foreground,
        FontSize = 10,
        Height = 20,
        MinWidth = 20,
        Padding = new Thickness(4, 0, 4, 0),
        Margin = new Thickness(0, 3, 3, 3),
        FontWeight = selected ? FontWeights.Bold : FontWeights.Normal,
        Background = new SolidColorBrush(selected ? Color.FromRgb(62, 77, 88) : Color.FromRgb(53, 55, 58)),
        BorderBrush = selected ? Brushes.White : Brushes.Transparent,
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Clamps channels to 0..1 and scales so the strongest channel is 255, brightening dark
    /// clusters without changing their channel ratios. For example, (0.2, 0.1, 0.05) gives (255,
    /// 128, 64), and all-zero gives white. The brush is frozen so it cannot be changed once
    /// returned.
    /// </summary>
    internal static SolidColorBrush ClusterLabelBrush(VectorscopeClusters.Cluster cluster)
    {
        double red = Math.Clamp(cluster.ColorRed, 0, 1), green = Math.Clamp(cluster.ColorGreen, 0, 1), blue = Math.Clamp(cluster.ColorBlue, 0, 1);
        double strongest = Math.Max(red, Math.Max(green, blue));
        var brush = new SolidColorBrush(strongest <= 0
            ? Colors.White
            : Color.FromRgb((byte)Math.Round(red / strongest * 255), (byte)Math.Round(green / strongest * 255), (byte)Math.Round(blue / strongest * 255)));
        brush.Freeze();
        return brush;
    }

    internal static string ClusterHoverText(VectorscopeClusters.Cluster cluster, int number)
    {
        double red = Math.Clamp(cluster.ColorRed, 0, 1), green = Math.Clamp(cluster.ColorGreen, 0, 1), blue = Math.Clamp(cluster.ColorBlue, 0, 1);
        double strongest = Math.Max(red, Math.Max(green, blue));
        double weakest = Math.Min(red, Math.Min(green, blue));
        // HSV saturation is (max − min) / max; for example, (0.8, 0.4, 0.4) gives 50%, and black
        // gives 0.
        double saturation = strongest > 0 ? (strongest - weakest) / strongest : 0;
        // Invariant culture keeps the decimal separator the same in every locale.
        return string.Create(CultureInfo.InvariantCulture, $"Cluster {number} · Hue: {HsvHue.FromRgb(red, green, blue):0.0}° · Saturation (HSV): {saturation * 100:0.0}% · Cb: {cluster.U:0.0000} · Cr: {cluster.V:0.0000} (normalized) · Luma: {cluster.Luma * 100:0.0}%");
    }

    /// <summary>
    /// Returns the index of the cluster whose marker point is nearest the position among those hit,
    /// or -1 when none is hit or the overlay is off. Split-tone clusters have one point per band,
    /// and any of them counts.
    /// </summary>
    private int ClusterAt(Point position)
    {
        if (hueSaturation || !clustersEnabled || comparisonColors) return -1;
        int found = -1;
        double nearest = double.MaxValue;
        for (int c = 0; c < shownClusters.Clusters.Length; c++)
            foreach (var point in ClusterPositions(shownClusters.Clusters[c]))
            {
                // The hit box reaches 7 px left and 16 px right of the point, and 9 px above and
                // below it.
                var hit = new Rect(point.X - 7, point.Y - 9, 23, 18);
                double distance = (position - point).Length;
                if (hit.Contains(position) && distance < nearest)
                {
                    found = c;
                    nearest = distance;
                }
            }
        return found;
    }

    private void UpdateClusterHover(Point position)
    {
        int found = ClusterAt(position);
        string? text = found >= 0 ? ClusterHoverText(shownClusters.Clusters[found], found + 1) : null;
        // Assigns only when the text differs; Equals also covers null on either side.
        if (!Equals(presenter.ToolTip, text))
            presenter.ToolTip = text;
    }

    /// <summary>
    /// Maps a cluster's Cb/Cr to points in clusterSurface coordinates, one point per band in
    /// split-tone view.
    /// </summary>
    private IEnumerable<Point> ClusterPositions(VectorscopeClusters.Cluster cluster)
    {
        var bounds = PictureImageBounds();
        // Picture bounds are in presenter coordinates and are shifted into the surface's space.
        var origin = presenter.TranslatePoint(default(Point), clusterSurface!);
        bounds.Offset(origin.X, origin.Y);
        // Three side-by-side panels only when split tones are on and no single band is inspected.
        int bands = splitTones && InspectionBand < 0 ? 3 : 1;
        if (bands == 3)
        {
            foreach (var band in cluster.Bands)
            {
                var (u, v) = ClusterCoordinates(band.U, band.V);
                // Each band is centered in its third of the width, so band 1 at u = 0 lands at X +
                // width / 2.
                yield return new Point(bounds.X + bounds.Width / 3.0 * (band.Band + 0.5 + u * 0.86 * magnificationControl.Value),
                    bounds.Y + bounds.Height * (0.5 - v * 0.86 * magnificationControl.Value));
            }
        }
        else
        {
            var (u, v) = ClusterCoordinates(cluster.U, cluster.V);
            // Chroma spans 0.86 of the width, times magnification. For example, u = 0.1 with
            // magnification 1 and width 400 gives X + 234.4.
            yield return new Point(bounds.X + bounds.Width * (0.5 + u * 0.86 * magnificationControl.Value),
                bounds.Y + bounds.Height * (0.5 - v * 0.86 * magnificationControl.Value));
        }
    }
}
