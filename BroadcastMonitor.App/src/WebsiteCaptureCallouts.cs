/*
 * Turns a captured website view into annotated evidence. Measure samples the native YCbCr frame
 * under each association callout and reports luma and chroma statistics. Render draws callout
 * graphics over a clean capture and returns a frozen bitmap of the same size. Both read the same
 * callout list, where Kind selects the treatment: Measure uses only association entries, and
 * Render draws association, rectangle, arrow and marker kinds, with any other kind getting just a
 * label. Render places shapes by mapping anchor elements into root coordinates and subtracting the
 * crop origin, and it throws rather than draw a callout that falls outside the canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal static class WebsiteCaptureCallouts
{
    // Decoded over the ellipse inscribed in the source region; nominal luma is 0-1, chroma half-range is -1-1.
    internal static object Measure(VideoFrame frame, IReadOnlyList<WebsiteCaptureCallout> callouts)
    {
        var results = new List<object>();
        foreach (var callout in callouts.Where(item => item.Kind == "Association"))
        {
            // The frame is checked only inside the loop, so when no callout is an association, an
            // empty list is returned without touching the frame.
            if (frame is null || frame.CodeRange != VideoCodeRange.Limited || frame.ColorSpace != VideoColorSpace.Rec709)
                throw new InvalidOperationException("Reading examples require known limited-range Rec.709 samples.");
            var reader = new PixelBufferReader(PixelBufferReader.FromVideoFormat(frame.PixelFormat), frame.Width, frame.Height,
                new PixelPlane(frame.Pixels, frame.RowBytes, 0), frame.ColorSpace, PixelBufferRange.VideoLimited);
            if (!reader.IsYuv) throw new InvalidOperationException("Reading evidence requires the native YCbCr source.");
            var region = callout.SourceRegion;
            // Region fields are fractions of the frame. The start is truncated and the end is
            // rounded up and clamped, so the pixel box covers the whole region without running
            // past the frame edge.
            int left = (int)(region.X * frame.Width), top = (int)(region.Y * frame.Height);
            int right = Math.Min(frame.Width, (int)Math.Ceiling((region.X + region.Width) * frame.Width));
            int bottom = Math.Min(frame.Height, (int)Math.Ceiling((region.Y + region.Height) * frame.Height));
            var luma = new List<double>(); var cb = new List<double>(); var cr = new List<double>();
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    // The offset of the pixel centre from the box centre is measured in
                    // half-widths. With left 0 and right 4, the centre is 2, so x 0 gives (0.5 -
                    // 2) / 2 = -0.75, and pixels whose squared sum exceeds 1 fall outside the
                    // ellipse.
                    double nx = (x + .5 - (left + right) / 2d) / ((right - left) / 2d), ny = (y + .5 - (top + bottom) / 2d) / ((bottom - top) / 2d);
                    if (nx * nx + ny * ny > 1) continue;
                    // A scale of 1023 marks 10-bit codes, so the limited-range offsets and spans
                    // are multiplied by 4. For example, 10-bit luma 940 gives (940 - 64) / 876 =
                    // 1, the same as 8-bit 235.
                    var code = reader.ReadCodes(x, y); var legalScale = code.Scale == 1023 ? 4 : 1;
                    luma.Add((code.First - 16 * legalScale) / (219d * legalScale));
                    cb.Add((code.Second - 128 * legalScale) / (112d * legalScale));
                    cr.Add((code.Third - 128 * legalScale) / (112d * legalScale));
                }
            // Values are bucketed at 1/256 steps, and the most populated bucket is averaged. At
            // least one pixel must fall inside the ellipse, or this step and the quantiles throw.
            double peakLuma = luma.GroupBy(value => (int)Math.Round(value * 256)).MaxBy(group => group.Count())!.Average();
            // Chroma is grouped by pixel index on a joint 1/64 Cb/Cr grid, so the peak Cb and Cr
            // come from the same pixels rather than two unrelated histograms.
            var peakChroma = Enumerable.Range(0, cb.Count).GroupBy(index => ((int)Math.Round(cb[index] * 64), (int)Math.Round(cr[index] * 64))).MaxBy(group => group.Count())!;
            // The peak must be computed here, before Quantiles sorts cb and cr separately, because
            // sorting breaks the index pairing that peakChroma relies on.
            var peak = new { Y = peakLuma, Cb = peakChroma.Average(index => cb[index]), Cr = peakChroma.Average(index => cr[index]) };
            results.Add(new
            {
                callout.Number, callout.Label, SourceRegion = region, Pixels = luma.Count, Peak = peak,
                Y = Quantiles(luma), Cb = Quantiles(cb), Cr = Quantiles(cr),
                Units = "Y: nominal 0..1; Cb/Cr: centered half-range -1..1; arrays: P05, mean, P95; Peak: most populated 1/256-Y or 1/64-CbCr cell"
            });
        }
        // The lists are sorted in place, and percentiles are picked by truncated index without
        // interpolation. With 101 values, P05 is values[5] and P95 is values[95].
        double[] Quantiles(List<double> values) { values.Sort(); return [values[(int)((values.Count - 1) * .05)], values.Average(), values[(int)((values.Count - 1) * .95)]]; }
        return results;
    }

    internal static BitmapSource Render(BitmapSource clean, FrameworkElement root, IReadOnlyList<FrameworkElement> panes, IReadOnlyList<WebsiteCaptureCallout> callouts, Int32Rect crop)
    {
        if (clean.PixelWidth < 96 || clean.PixelHeight < 64)
            throw new InvalidOperationException("Callouts need a larger focused region; use the clean capture for very small controls.");
        var visual = new DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            draw.DrawImage(clean, new Rect(0, 0, clean.PixelWidth, clean.PixelHeight));
            for (int i = 0; i < callouts.Count; i++)
            {
                var callout = callouts[i];
                var anchor = WebsiteCaptureRegionResolver.Anchor(panes[callout.Pane], callout.Element, callout.AutomationName);
                if (!anchor.IsVisible || anchor.ActualWidth < 1 || anchor.ActualHeight < 1)
                    throw new InvalidOperationException("Hidden or empty callout anchor: " + callout.Element);
                // Anchor bounds are taken in root coordinates. The render below targets 96 DPI, so
                // a layout unit is treated as one capture pixel.
                var bounds = anchor.TransformToAncestor(root).TransformBounds(new Rect(anchor.RenderSize));
                // Callout X/Y are fractions of the anchor, shifted by the crop origin. With bounds
                // X 100, width 200, X 0.5 and crop X 50, the target lands at 150.
                var target = new Point(bounds.X + bounds.Width * callout.X - crop.X, bounds.Y + bounds.Height * callout.Y - crop.Y);
                if (target.X < 0 || target.Y < 0 || target.X > clean.PixelWidth || target.Y > clean.PixelHeight)
                    throw new InvalidOperationException("Callout target moved outside the capture canvas.");
                if (callout.Kind == "Association")
                {
                    // The peer is looked up by the same element name in the target pane, without
                    // an automation name.
                    var peer = WebsiteCaptureRegionResolver.Anchor(panes[callout.TargetPane], callout.Element, null);
                    var peerBounds = peer.TransformToAncestor(root).TransformBounds(new Rect(peer.RenderSize));
                    var sourceShape = new Rect(target, new Size(bounds.Width * callout.Width, bounds.Height * callout.Height));
                    var peerShape = new Rect(peerBounds.X + peerBounds.Width * callout.TargetX - crop.X, peerBounds.Y + peerBounds.Height * callout.TargetY - crop.Y, peerBounds.Width * callout.TargetWidth, peerBounds.Height * callout.TargetHeight);
                    var captureBounds = new Rect(0, 0, clean.PixelWidth, clean.PixelHeight);
                    if (!captureBounds.Contains(sourceShape) || !captureBounds.Contains(peerShape)) throw new InvalidOperationException("Association shape lies outside the capture.");
                    // Colour cycles with the callout's own Number: remainder 1 is amber, 2 is
                    // cyan, otherwise pink.
                    var color = callout.Number % 3 == 1 ? Color.FromRgb(255, 199, 64) : callout.Number % 3 == 2 ? Color.FromRgb(80, 220, 255) : Color.FromRgb(255, 130, 220);
                    var markerBrush = new SolidColorBrush(color); var outline = new Pen(Brushes.Black, 6); var marker = new Pen(markerBrush, 3);
                    var from = new Point(sourceShape.Right, sourceShape.Top + sourceShape.Height / 2); var to = new Point(peerShape.Left, peerShape.Top + peerShape.Height / 2);
                    // Each stroke is drawn twice, a wide black pen first and the narrower colour
                    // on top, which leaves a dark border that stays visible on any background.
                    draw.DrawLine(outline, from, to); draw.DrawLine(marker, from, to);
                    draw.DrawEllipse(null, outline, new Point(sourceShape.Left + sourceShape.Width / 2, sourceShape.Top + sourceShape.Height / 2), sourceShape.Width / 2, sourceShape.Height / 2);
                    draw.DrawEllipse(null, marker, new Point(sourceShape.Left + sourceShape.Width / 2, sourceShape.Top + sourceShape.Height / 2), sourceShape.Width / 2, sourceShape.Height / 2);
                    draw.DrawEllipse(null, outline, new Point(peerShape.Left + peerShape.Width / 2, peerShape.Top + peerShape.Height / 2), peerShape.Width / 2, peerShape.Height / 2);
                    draw.DrawEllipse(null, marker, new Point(peerShape.Left + peerShape.Width / 2, peerShape.Top + peerShape.Height / 2), peerShape.Width / 2, peerShape.Height / 2);
                    var marked = new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2);
                    // The badge sits at the midpoint of the connector and shows callout.Number,
                    // whereas the other kinds number by list position.
                    draw.DrawEllipse(Brushes.Black, marker, marked, 20, 20);
                    var glyph = new FormattedText(callout.Number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 24, markerBrush, 1);
                    draw.DrawText(glyph, new Point(marked.X - glyph.Width / 2, marked.Y - glyph.Height / 2));
                    continue;
                }
                var stroke2 = new SolidColorBrush(Color.FromRgb(255, 199, 64));
                var outline2 = new Pen(Brushes.Black, 7); var marker2 = new Pen(stroke2, 3);
                if (callout.Kind == "Rectangle")
                {
                    var highlighted = new Rect(target, new Size(bounds.Width * callout.Width, bounds.Height * callout.Height));
                    // Only the right and bottom edges need checking, since the target was already
                    // confirmed non-negative.
                    if (highlighted.Right > clean.PixelWidth || highlighted.Bottom > clean.PixelHeight) throw new InvalidOperationException("Callout region extends beyond the focused crop.");
                    draw.DrawRectangle(null, outline2, highlighted);
                    draw.DrawRectangle(null, marker2, highlighted);
                }
                var labelText = new FormattedText($"{i + 1}. {callout.Label}", CultureInfo.GetCultureInfo("en-US"), FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 18, Brushes.White, 1) { MaxTextWidth = Math.Min(320, clean.PixelWidth - 40) };
                // The box pads the text by 12 on each side and 8 above and below.
                var labelWidth = labelText.Width + 24; var labelHeight = labelText.Height + 16;
                // This check also guarantees that the clamp bounds below stay ordered. Math.Clamp
                // throws when the minimum exceeds the maximum.
                if (labelWidth + 16 > clean.PixelWidth || labelHeight + 16 > clean.PixelHeight)
                    throw new InvalidOperationException("Callout label does not fit this crop; shorten it or include more context.");
                // The label keeps an 8-pixel margin. On a 400-wide canvas with a 150-wide label, X
                // is clamped to 8..242.
                var position = new Point(Math.Clamp(target.X + callout.OffsetX, 8, clean.PixelWidth - labelWidth - 8), Math.Clamp(target.Y + callout.OffsetY, 8, clean.PixelHeight - labelHeight - 8));
                if (callout.Kind == "Arrow")
                {
                    // Clamping the target into the label box gives the box point nearest the
                    // target. A target inside the box yields a zero-length line and is rejected
                    // next.
                    var anchorPoint = new Point(Math.Clamp(target.X, position.X, position.X + labelWidth), Math.Clamp(target.Y, position.Y, position.Y + labelHeight));
                    var line = anchorPoint - target;
                    if (line.Length < 20) throw new InvalidOperationException("Callout label covers its own target; adjust the recipe offset.");
                    line.Normalize(); var side = new Vector(-line.Y, line.X);
                    draw.DrawLine(outline2, anchorPoint, target); draw.DrawLine(marker2, anchorPoint, target);
                    var barb = new StreamGeometry();
                    // The arrowhead is a closed triangle with its tip on the target and a base 16
                    // back toward the label, 7 to each side.
                    using (var geometry = barb.Open()) { geometry.BeginFigure(target, true, true); geometry.LineTo(target + line * 16 + side * 7, true, false); geometry.LineTo(target + line * 16 - side * 7, true, false); }
                    draw.DrawGeometry(stroke2, new Pen(Brushes.Black, 1), barb);
                }
                else if (callout.Kind == "Marker")
                {
                    draw.DrawEllipse(Brushes.Black, marker2, target, 15, 15);
                    var numberText = new FormattedText((i + 1).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI Semibold"), 18, stroke2, 1);
                    draw.DrawText(numberText, new Point(target.X - numberText.Width / 2, target.Y - numberText.Height / 2));
                }
                // The label box is drawn after the arrow or marker, so it covers the connector's
                // end.
                draw.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(240, 20, 20, 20)), new Pen(stroke2, 1), new Rect(position, new Size(labelWidth, labelHeight)), 5, 5);
                draw.DrawText(labelText, new Point(position.X + 12, position.Y + 8));
            }
        }
        var bitmap = new RenderTargetBitmap(clean.PixelWidth, clean.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        // The bitmap has the clean capture's pixel size at 96 DPI. Freezing makes it immutable and
        // usable from other threads.
        bitmap.Render(visual); bitmap.Freeze();
        return bitmap;
    }
}
