/*
 * Draws a narrow WPF strip of 1201 frozen colour bands sampled from the current false-colour
 * palette, with ticks and labels every 10 IRE from −10 to 110. SetPalette swaps the palette, as
 * does SetPreserveDetail, which keeps the current channel and targets. It updates the tooltip and
 * automation name, rebuilds the brushes and requests a redraw. The element starts collapsed and
 * ignores hit testing, so its owner decides when it shows.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

// Vertical IRE scale of the current exposure palette, from −10 to 110 IRE.
internal sealed class PictureFalseColorReference : FrameworkElement
{
    internal const double ReferenceWidth = 64;
    internal const int Minimum = -10;
    internal const int Maximum = 110;
    /// <summary>
    /// Built for palette A with targets 40 and 60 and detail off, matching the other defaults, so
    /// the strip is right before any SetPalette call.
    /// </summary>
    private Brush[] colors = CreateColors(false, VideoChannelView.FalseColor, 40, 60);
    private int targetLower = 40;
    private int targetUpper = 60;

    internal bool PreserveDetail { get; private set; }
    internal VideoChannelView Channel { get; private set; } = VideoChannelView.FalseColor;

    public PictureFalseColorReference()
    {
        Width = ReferenceWidth;
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
        ToolTip = "False Colors A source exposure, −10 to 110 IRE";
        AutomationProperties.SetName(this, "False Colors A exposure reference in IRE");
    }

    internal void SetPreserveDetail(bool enabled) =>
        SetPalette(Channel, enabled, targetLower, targetUpper);

    internal void SetPalette(
        VideoChannelView channel, bool enabled,
        int lower = 40,
        int upper = 60)
    {
        // Unchanged settings return early, avoiding 1201 new brushes and a redraw.
        if (PreserveDetail == enabled && Channel == channel &&
            targetLower == lower && targetUpper == upper)
            return;
        Channel = channel;
        targetLower = lower;
        targetUpper = upper;
        ToolTip = $"{PictureFalseColor.Name(channel)} source exposure, −10 to 110 IRE";
        AutomationProperties.SetName(this,
            $"{PictureFalseColor.Name(channel)} exposure reference in IRE");
        PreserveDetail = enabled;
        colors = CreateColors(enabled, channel, lower, upper);
        InvalidateVisual();
    }

    /// <summary>
    /// Index i samples luma code i − 100 against black 0 and range 1000, so index 0 is code −100
    /// and index 1200 is code 1100, the same span the ticks label; freezing makes each brush
    /// immutable.
    /// </summary>
    private static Brush[] CreateColors(
        bool preserveDetail, VideoChannelView channel,
        int lower,
        int upper) =>
        Enumerable.Range(0, 1201)
            .Select(index =>
            {
                // Map returns blue first, the reverse of Color.FromRgb's order.
                var (blue, green, red) = PictureFalseColor.Map(
                    index - 100, 0, 1000,
                    preserveDetail, channel, lower, upper,
                    VideoColorSpace.Rec709);
                var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
                brush.Freeze();
                return (Brush)brush;
            })
            .ToArray();

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        const double top = 28;
        // 28 DIPs are kept above for the title and 12 below; a strip too short for that draws
        // nothing.
        var height = Math.Max(0, ActualHeight - top - 12);
        if (height <= 0)
            return;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface("Segoe UI");
        var title = new FormattedText("IRE", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, 10, Brushes.LightGray, pixelsPerDip);
        drawingContext.DrawText(title, new Point(8, 5));
        for (var index = 0; index < colors.Length; index++)
        {
            // Index 0 lands at the bottom: band i's top is top + height × (1200 − i) / 1201, and
            // each band is 0.1 taller than its slot so neighbours overlap instead of leaving
            // hairline gaps.
            var y = top + height * (colors.Length - 1 - index) / colors.Length;
            drawingContext.DrawRectangle(colors[index], null,
                new Rect(8, y, 18, height / colors.Length + .1));
        }
        var spine = new Pen(Brushes.LightGray, 1);
        for (var ire = Minimum; ire <= Maximum; ire += 10)
        {
            // 110 IRE sits at the top and −10 at the bottom; 50 IRE gives top + height × 60 / 120,
            // the middle.
            var y = top + height * (Maximum - ire) / (Maximum - Minimum);
            drawingContext.DrawLine(spine, new Point(26, y), new Point(31, y));
            var label = new FormattedText(ire.ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, 10, Brushes.LightGray, pixelsPerDip);
            drawingContext.DrawText(label, new Point(34, y - label.Height / 2));
        }
    }
}
