/*
 * Provides the geometry for fitting, snapping and resizing monitor panes, plus two WPF pieces for
 * a pane: a tally border and a toolbar panel that can reflow. It also defines small records that
 * describe saved performance sessions. The geometry classes take Rects and sizes and return new
 * Rects without touching any element. The tally border listens to a tally service and coalesces
 * change events into one dispatcher callback. The toolbar panel's MeasureOverride stores a wrap
 * decision that ArrangeOverride then reuses, so arrange depends on a measure pass having run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.App;

/// <summary>Persisted performance session.</summary>
internal sealed record PerformanceSessionFile(
    int Version,
    string AppVersion,
    int ProcessorCount,
    DateTime UpdatedUtc,
    PerformanceSummary[] Summaries);
/// <summary>One recoverable performance session.</summary>
internal sealed record PerformanceSessionChoice(
    string Id,
    string Label,
    PerformanceSummary[] Summaries)
{
    /// <summary>
    /// Only an Id exactly equal to "live", compared ordinally and so case-sensitively, marks the
    /// live session. Every other Id is treated as a saved one.
    /// </summary>
    public bool IsLive => Id == "live";
    /// <summary>
    /// Returning Label lets a list or combo box bound to these choices show the label without an
    /// item template.
    /// </summary>
    public override string ToString() => Label;
}
/// <summary>Recoverable performance sessions plus count of unreadable files.</summary>
internal sealed record PerformanceSessionHistory(PerformanceSessionChoice[] Sessions, int Unreadable);
/// <summary>
/// Scale of the output trace relative to the source size, clamped between 1 and 64.
/// Unknown or invalid source sizes give a scale of 1.
/// </summary>
internal static class OutputTraceSettings
{
    /// <summary>
    /// The smaller of the two ratios is used, so the scaled source fits both dimensions. For
    /// example, 1920x1080 over a 960x540 source gives 2. A 640x360 target over the same source
    /// gives 0.67, which is raised to 1. A NaN, infinite or sub-1 source size gives 1.
    /// </summary>
    internal static double Scale(int width, int height, double sourceWidth, double sourceHeight) =>
        double.IsFinite(sourceWidth) && double.IsFinite(sourceHeight) && sourceWidth >= 1 && sourceHeight >= 1
            ? Math.Clamp(Math.Min(width / sourceWidth, height / sourceHeight), 1, 64)
            : 1;
}
/// <summary>Scales a pane's stored bounds into this window's live layout area.</summary>
internal sealed class PaneLayout(Rect bounds, Size surface)
{
    /// <summary>
    /// Scales the stored bounds proportionally from surface to target, then clamps them. For
    /// example, bounds (100,50,400,300) on a 1000x600 surface, fitted to 500x300 with a 200x100
    /// minimum, give (50,25,200,150).
    /// </summary>
    public Rect Fit(Size target, Size minimum)
    {
        var width = Math.Clamp(bounds.Width * target.Width / surface.Width, minimum.Width, Math.Max(minimum.Width, target.Width));
        var height = Math.Clamp(bounds.Height * target.Height / surface.Height, minimum.Height, Math.Max(minimum.Height, target.Height));
        // Position is clamped after size so the pane's far edge stays inside the target. When the
        // pane is larger than the target, Math.Max(0, …) collapses the range and pins the pane to
        // 0, letting it overflow right or bottom.
        var left = Math.Clamp(bounds.Left * target.Width / surface.Width, 0, Math.Max(0, target.Width - width));
        var top = Math.Clamp(bounds.Top * target.Height / surface.Height, 0, Math.Max(0, target.Height - height));
        return new Rect(left, top, width, height);
    }
}

/// <summary>Pure nearest-edge snapping shared by whole-pane movement and edge resizing.</summary>
internal static class PaneSnapping
{
    /// <summary>Maximum edge distance, in layout units, at which to snap.</summary>
    internal const double Distance = 8;

    /// <summary>Applies the nearest snap target at the proposed edge(s).
    /// <paramref name="edge"/> is "" (whole pane), or a combination like "Left", "BottomRight".</summary>
    internal static Rect Apply(Rect proposed, Rect area, IEnumerable<Rect> neighbors, string edge, Size minimum,
        double distance = Distance, double scale = 1)
    {
        // The inset from the area and the gap between panes both grow with scale, so snapping
        // looks the same at any zoom.
        var padding = 5 * scale;
        var alignment = 10 * scale;
        var left = new List<double> { area.Left + padding };
        var right = new List<double> { area.Right - padding };
        var top = new List<double> { area.Top + padding };
        var bottom = new List<double> { area.Bottom - padding };
        foreach (var neighbor in neighbors)
        {
            // A neighbour offers left and right targets only when it overlaps the proposed rect
            // vertically, within distance plus the gap. Each target is either flush with its same
            // edge or one alignment gap beyond its opposite edge.
            if (neighbor.Bottom >= proposed.Top - distance - alignment && neighbor.Top <= proposed.Bottom + distance + alignment)
            {
                left.Add(neighbor.Left);
                left.Add(neighbor.Right + alignment);
                right.Add(neighbor.Right);
                right.Add(neighbor.Left - alignment);
            }
            if (neighbor.Right >= proposed.Left - distance - alignment && neighbor.Left <= proposed.Right + distance + alignment)
            {
                top.Add(neighbor.Top);
                top.Add(neighbor.Bottom + alignment);
                bottom.Add(neighbor.Bottom);
                bottom.Add(neighbor.Top - alignment);
            }
        }
        // Returns the offset to the closest candidate, searched across every (value, candidates)
        // pair, or 0 when none lies within distance. Starting at distance + 0.001 makes exactly
        // distance still snap, and the strict < keeps the first of equal ties. For example, with
        // l=103 and the padded area edge at 105, the offset is 2.
        double Best(params (double Value, List<double> Candidates)[] candidates)
        {
            var best = distance + 0.001;
            double offset = 0;
            foreach (var (value, targets) in candidates)
            {
                foreach (var candidate in targets)
                {
                    if (Math.Abs(candidate - value) < best) { offset = candidate - value; best = Math.Abs(offset); }
                }
            }
            return offset;
        }
        double l = proposed.Left, r = proposed.Right, t = proposed.Top, b = proposed.Bottom;
        // When the whole pane moves, one horizontal and one vertical offset shift both opposite
        // edges, so the pane's size never changes.
        if (string.IsNullOrEmpty(edge))
        {
            var horizontal = Best((l, left), (r, right));
            var vertical = Best((t, top), (b, bottom));
            l += horizontal; r += horizontal; t += vertical; b += vertical;
        }
        else
        {
            // Each named edge snaps on its own, so "BottomRight" handles two edges. Every snap is
            // limited so the rect never shrinks below minimum. Right is computed after Left and
            // uses the updated l.
            if (edge.Contains("Left", StringComparison.Ordinal)) l = Math.Min(r - minimum.Width, l + Best((l, left)));
            if (edge.Contains("Right", StringComparison.Ordinal)) r = Math.Max(l + minimum.Width, r + Best((r, right)));
            if (edge.Contains("Top", StringComparison.Ordinal)) t = Math.Min(b - minimum.Height, t + Best((t, top)));
            if (edge.Contains("Bottom", StringComparison.Ordinal)) b = Math.Max(t + minimum.Height, b + Best((b, bottom)));
        }
        return new Rect(l, t, r - l, b - t);
    }
}

/// <summary>Adjusts the panes touching a split by the same delta and enforces each pane independently.</summary>
internal sealed class PaneSplitter(Rect[] bounds, Size[] minimums, int target, string edge, Size surface)
{
    /// <summary>
    /// Works on a clone, so bounds stays the original layout. The vertical pass also measures
    /// against bounds, not against the horizontally adjusted result.
    /// </summary>
    public Rect[] Resize(double horizontal, double vertical)
    {
        var result = (Rect[])bounds.Clone();
        if (edge.Contains("Left", StringComparison.Ordinal) || edge.Contains("Right", StringComparison.Ordinal)) Apply(result, horizontal, true, edge.Contains("Left", StringComparison.Ordinal));
        if (edge.Contains("Top", StringComparison.Ordinal) || edge.Contains("Bottom", StringComparison.Ordinal)) Apply(result, vertical, false, edge.Contains("Top", StringComparison.Ordinal));
        return result;
    }

    /// <summary>
    /// Moves every pane that shares the dragged split by one common change, clamped so that no
    /// moving pane breaks its minimum or leaves the surface. fixedEdge holds the target's edge on
    /// the dragged side.
    /// </summary>
    private void Apply(Rect[] result, double change, bool horizontal, bool leading)
    {
        var fixedEdge = horizontal
            ? leading ? bounds[target].Left : bounds[target].Right
            : leading ? bounds[target].Top : bounds[target].Bottom;
        // The boundary is the nearest opposing edge across the split, found with a 0.5 tolerance.
        // When dragging Left, it is the largest Right edge at or before the target's Left. When
        // dragging Right, it is the smallest Left edge at or after the target's Right.
        var boundary = leading ? double.NegativeInfinity : double.PositiveInfinity;
        foreach (var other in bounds)
        {
            var value = horizontal ? leading ? other.Right : other.Left : leading ? other.Bottom : other.Top;
            if (leading && value <= fixedEdge + .5) boundary = Math.Max(boundary, value);
            if (!leading && value >= fixedEdge - .5) boundary = Math.Min(boundary, value);
        }
        var move = new int[bounds.Length];
        var lowerBound = double.NegativeInfinity;
        var upperBound = double.PositiveInfinity;
        for (var i = 0; i < bounds.Length; i++)
        {
            var before = bounds[i];
            var start = horizontal ? before.Left : before.Top;
            var end = horizontal ? before.Right : before.Bottom;
            var minimum = horizontal ? minimums[i].Width : minimums[i].Height;
            var previousEdge = leading ? boundary : fixedEdge;
            var nextEdge = leading ? fixedEdge : boundary;
            // -1 means the pane's end moves, +1 means its start moves, and 0 means the pane is
            // untouched. Both matches use the same 0.5 tolerance.
            move[i] = Math.Abs(end - previousEdge) <= .5 ? -1 : Math.Abs(start - nextEdge) <= .5 ? 1 : 0;
            // The target always moves, even if rounding kept it from matching the tolerance test.
            if (i == target) move[i] = leading ? 1 : -1;
            if (move[i] == 0) continue;
            if (move[i] < 0)
            {
                // The Min(0)/Max(0) wrapping keeps 0 inside each pane's range, so a pane already
                // below minimum or past the surface never forces a movement.
                lowerBound = Math.Max(lowerBound, Math.Min(0, minimum - (end - start)));
                upperBound = Math.Min(upperBound, Math.Max(0, (horizontal ? surface.Width : surface.Height) - end));
            }
            else
            {
                lowerBound = Math.Max(lowerBound, -start);
                upperBound = Math.Min(upperBound, Math.Max(0, end - start - minimum));
            }
        }
        // For example, dragging the Right edge of a pane at 0..400 (min 100) next to one at
        // 400..1000 (min 200) on a 1000 surface gives the range [-300, 400]. A request of +500
        // becomes 400, leaving 0..800 and 800..1000. An empty range gives 0.
        change = lowerBound <= upperBound ? Math.Clamp(change, lowerBound, upperBound) : 0;
        for (var i = 0; i < result.Length; i++)
        {
            if (move[i] == 0) continue;
            var before = result[i];
            // Panes whose end moves keep their position and change width. Panes whose start moves
            // shift by change and lose the same amount of width.
            var start = move[i] < 0 ? 0d : change;
            var end = move[i] < 0 ? change : -change;
            result[i] = horizontal
                ? new Rect(before.Left + start, before.Top, before.Width + end, before.Height)
                : new Rect(before.Left, before.Top + start, before.Width, before.Height + end);
        }
    }
}

/// <summary>Shows a pane's program or preview tally as a coloured border.</summary>
internal sealed class PaneTallyBorder : IDisposable
{
    private readonly Border border;
    private readonly SourceTallyService service;
    private readonly Func<string> source;
    private readonly Func<bool> allowed;
    private bool disposed;
    private int queued;

    internal PaneTallyBorder(Border border, SourceTallyService service, Func<string> source, Func<bool> allowed)
    {
        this.border = border;
        this.service = service;
        this.source = source;
        this.allowed = allowed;
        // The constructor subscribes and then refreshes straight away, so the border is correct
        // before the first Changed event.
        service.Changed += Changed;
        Refresh();
    }

    private void Changed(object? sender, EventArgs e)
    {
        // The queued flag coalesces bursts of events into one Background-priority refresh.
        // Interlocked keeps the check-and-set atomic even if Changed arrives from several threads.
        // Nothing is scheduled once the dispatcher is shutting down.
        if (Interlocked.Exchange(ref queued, 1) == 1 || border.Dispatcher.HasShutdownStarted) return;
        border.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before Refresh runs, so an event raised during the refresh
            // schedules another one. The disposed check skips callbacks that were queued before
            // Dispose.
            Interlocked.Exchange(ref queued, 0);
            if (!disposed) Refresh();
        });
    }

    internal void Refresh()
    {
        // When allowed returns false, the status is treated as unavailable, which collapses the
        // border.
        var status = allowed()
            ? service.Resolve(source())
            : SourceTallyStatus.Unavailable;
        border.Visibility = status.Available && (status.Program || status.Preview) ? Visibility.Visible : Visibility.Collapsed;
        // Program takes precedence, so a source that is on both program and preview is drawn red.
        // Preview alone is drawn green.
        border.BorderBrush = status.Program ? Brushes.Red : Brushes.LimeGreen;
        AutomationProperties.SetName(border, status.Available
            ? status.Program && status.Preview ? "Program and preview tally"
                : status.Program ? "Program tally" : status.Preview ? "Preview tally" : "No tally"
            : "Tally unavailable");
    }

    public void Dispose()
    {
        // Setting disposed first stops any refresh that is already queued from showing the border
        // again.
        disposed = true;
        service.Changed -= Changed;
        border.Visibility = Visibility.Collapsed;
    }
}

/// <summary>Lets short labels and every button reflow inside pane columns narrower than a complete toolbar.</summary>
public sealed class PaneToolbarPanel : Panel
{
    /// <summary>
    /// Called with the width about to be used, before the single-row toolbar is measured or
    /// arranged.
    /// </summary>
    internal Action<double>? PrepareSingleRowLayout { get; set; }

    /// <summary>
    /// Set by MeasureOverride and read by ArrangeOverride, recording whether the commands sit on a
    /// second row.
    /// </summary>
    private bool wrap;
    /// <summary>
    /// Non-null only when the sole child is a Grid that holds a ToolBar. Otherwise the panel
    /// expects exactly three children: icon, label and commands.
    /// </summary>
    internal ToolBar? SingleRowToolbar =>
        InternalChildren.Count == 1 && InternalChildren[0] is Grid grid ? grid.Children.OfType<ToolBar>().SingleOrDefault() : null;

    /// <summary>
    /// Predicts height from the sizes of the last measure pass, without measuring again, using the
    /// same fit test as MeasureOverride. For example, a 24-wide icon, a label with MinWidth 40 and
    /// 4+4 margins, and 120-wide commands need 192, so a width of 180 stacks the title row above
    /// the commands.
    /// </summary>
    internal double HeightForWidth(double width)
    {
        if (SingleRowToolbar is not null) return InternalChildren[0].DesiredSize.Height;
        if (InternalChildren.Count != 3) return ActualHeight;
        var icon = InternalChildren[0];
        var label = InternalChildren[1];
        var commands = InternalChildren[2];
        // Spacing uses the label's MinWidth and margins rather than its full width, so the label
        // shrinks to its minimum before the commands wrap. A collapsed label counts as 0.
        var spacing = label is FrameworkElement spacingElement && spacingElement.Visibility != Visibility.Collapsed
            ? spacingElement.MinWidth + spacingElement.Margin.Left + spacingElement.Margin.Right
            : 0;
        var horizontalHeight = Math.Max(icon.DesiredSize.Height, label.DesiredSize.Height);
        if (icon.DesiredSize.Width + spacing + commands.DesiredSize.Width <= width)
            return Math.Max(horizontalHeight, commands.DesiredSize.Height);
        return horizontalHeight + commands.DesiredSize.Height;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (SingleRowToolbar is not null)
        {
            // An infinite available width falls back to ActualWidth, so the callback always
            // receives a finite width.
            PrepareSingleRowLayout?.Invoke(double.IsFinite(availableSize.Width) ? availableSize.Width : ActualWidth);
            InternalChildren[0].Measure(availableSize);
            return InternalChildren[0].DesiredSize;
        }
        if (InternalChildren.Count != 3) return default;
        var icon = InternalChildren[0];
        var label = InternalChildren[1];
        var commands = InternalChildren[2];
        // The icon and commands are measured unconstrained to get their natural sizes. The label
        // then gets the width that is left, but never less than spacing.
        icon.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        commands.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var spacing = label is FrameworkElement spacingElement && spacingElement.Visibility != Visibility.Collapsed
            ? spacingElement.MinWidth + spacingElement.Margin.Left + spacingElement.Margin.Right
            : 0;
        var desired = icon.DesiredSize.Width + spacing + commands.DesiredSize.Width;
        // When the commands don't fit beside the icon and label, they move to a second row.
        wrap = desired > availableSize.Width;
        label.Measure(new Size(Math.Max(spacing, availableSize.Width - icon.DesiredSize.Width - (wrap ? 0 : commands.DesiredSize.Width)), double.PositiveInfinity));
        var titleHeight = Math.Max(icon.DesiredSize.Height, label.DesiredSize.Height);
        return new Size(Math.Min(availableSize.Width, desired), wrap ? titleHeight + commands.DesiredSize.Height : Math.Max(titleHeight, commands.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (SingleRowToolbar is not null)
        {
            PrepareSingleRowLayout?.Invoke(finalSize.Width);
            InternalChildren[0].Arrange(new Rect(finalSize));
            return finalSize;
        }
        if (InternalChildren.Count != 3) return finalSize;
        var icon = InternalChildren[0];
        var label = InternalChildren[1];
        var commands = InternalChildren[2];
        // Without wrapping, the title row takes the full height. With wrapping, the commands start
        // just below the title row.
        var titleHeight = wrap ? Math.Max(icon.DesiredSize.Height, label.DesiredSize.Height) : finalSize.Height;
        var labelWidth = Math.Max(0, finalSize.Width - icon.DesiredSize.Width - (wrap ? 0 : commands.DesiredSize.Width));
        icon.Arrange(new Rect(0, 0, icon.DesiredSize.Width, titleHeight));
        label.Arrange(new Rect(icon.DesiredSize.Width, 0, labelWidth, titleHeight));
        // Commands are always right-aligned, and the offset is clamped to 0 when they are wider
        // than the panel.
        commands.Arrange(new Rect(Math.Max(0, finalSize.Width - commands.DesiredSize.Width), wrap ? titleHeight : 0,
            commands.DesiredSize.Width, wrap ? commands.DesiredSize.Height : finalSize.Height));
        return finalSize;
    }
}
