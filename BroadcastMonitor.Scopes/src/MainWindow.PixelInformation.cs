/*
 * Builds a fixed-width side panel that shows the color of a sampled video pixel neighborhood, and
 * computes that sample. PixelInformationPane lays out its text cells and swatches once in the
 * constructor, and afterwards only rewrites their text and brushes. Update passes the frame, the
 * position and the current SampleSize to PointInspectorSample.Read, then fills the cells from the
 * returned record, or clears them when Read returns null. The size toggle buttons route through
 * SetSampleSize, which stores the size, re-syncs the toggles and raises SampleSizeChanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class PixelInformationPane {
    internal const double PaneWidth = 206;
    private readonly Border inspectorColor = Swatch();
    private readonly Border inspectorChromaColor = Swatch();
    private readonly TextBlock inspectorLocation = Text("—", 10);
    /// <summary>
    /// Value cells in R, G, B order. Update indexes them in step with its rgb array, and Reset
    /// clears them along with the YUV and hue cells.
    /// </summary>
    private readonly TextBlock[] rgbValues = [Text("—"), Text("—"), Text("—")];
    private readonly TextBlock[] yuvValues = [Text("—"), Text("—"), Text("—")];
    /// <summary>
    /// Index 0 holds hue in degrees and index 1 holds saturation as a percentage.
    /// </summary>
    private readonly TextBlock[] hueValues = [Text("—"), Text("—")];
    /// <summary>
    /// The constructor fills this with one toggle each for sizes 1, 3 and 5. Each toggle carries
    /// its size in Tag, which SetSampleSize compares against.
    /// </summary>
    private readonly List<ToggleButton> inspectorSizes = [];

    internal int SampleSize { get; private set; } = 1;
    internal Border Pane { get; }
    internal event Action? SampleSizeChanged;

    /// <summary>
    /// Returns true when the element is one of the size toggles or lies inside one, such as the
    /// text that a button's content renders into.
    /// </summary>
    internal bool IsSamplingControl(DependencyObject? target) =>
        target is not null && inspectorSizes.Any(button => ReferenceEquals(button, target) || button.IsAncestorOf(target));

    private static Border Swatch() => new() {
        Width = 36,
        Height = 36,
        BorderBrush = Brushes.Gray,
        BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Top
    };

    private static TextBlock Text(string text, double size = 11) => new() {
        Text = text,
        FontSize = size,
        Foreground = Brushes.White,
        Margin = new Thickness(0, 1, 0, 1)
    };

    /// <summary>
    /// When the optional coordinates element is given, it sits above the location line. The whole
    /// tree is wrapped in a vertical-only ScrollViewer and exposed through Pane.
    /// </summary>
    internal PixelInformationPane(FrameworkElement? coordinates = null) {
        var content = new StackPanel { Margin = new Thickness(6) };
        if (coordinates is not null) {
            // Transformed WPF text carries an inherited theme foreground; set the value locally.
            coordinates.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            content.Children.Add(coordinates);
        }
        content.Children.Add(inspectorLocation);

        var rgb = Table(3, 4);
        string[] rgbNames = ["R", "G", "B"];
        string[] yuvNames = ["Y′", "Cr", "Cb"];
        // Each table row pairs an RGB component with a YUV component: columns 0 and 2 hold labels,
        // and columns 1 and 3 hold the live value cells.
        for (int component = 0; component < 3; component++) {
            Cell(rgb, Text(rgbNames[component]), component, 0);
            Cell(rgb, rgbValues[component], component, 1);
            Cell(rgb, Text(yuvNames[component]), component, 2);
            Cell(rgb, yuvValues[component], component, 3);
        }
        content.Children.Add(SwatchRow(inspectorColor, rgb));

        var chroma = Table(2, 2);
        Cell(chroma, Text("Hue"), 0, 0);
        Cell(chroma, hueValues[0], 0, 1);
        Cell(chroma, Text("Sat"), 1, 0);
        Cell(chroma, hueValues[1], 1, 1);
        inspectorChromaColor.ToolTip = "Sampled chroma at 50% Y′";
        content.Children.Add(SwatchRow(inspectorChromaColor, chroma));

        var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        var sizeLabel = Text("Sample Size", 10);
        sizeLabel.VerticalAlignment = VerticalAlignment.Center;
        sizeLabel.Margin = new Thickness(0, 0, 6, 0);
        controls.Children.Add(sizeLabel);
        foreach (var size in new[] { 1, 3, 5 }) {
            var button = new ToggleButton {
                Content = size.ToString(CultureInfo.InvariantCulture),
                Tag = size,
                Width = 26,
                Height = 20,
                Margin = new Thickness(0, 0, 4, 0),
                IsChecked = size == 1,
                ToolTip = $"{size}×{size} pixels"
            };
            // size is the foreach loop variable, so each handler captures its own button's size.
            button.Click += (_, _) => SetSampleSize(size);
            inspectorSizes.Add(button);
            controls.Children.Add(button);
        }
        content.Children.Add(controls);

        Pane = new Border {
            Width = PaneWidth,
            Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(65, 65, 65)),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new ScrollViewer {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };
    }

    /// <summary>
    /// Even columns size to fit their labels, and odd columns share the remaining width as value
    /// columns.
    /// </summary>
    private static Grid Table(int rows, int columns) {
        var grid = new Grid();
        for (int row = 0; row < rows; row++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new ColumnDefinition {
            Width = column % 2 == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
        });
        return grid;
    }

    private static void Cell(Grid grid, TextBlock text, int row, int column) {
        // Column 2 gets a 5-unit left gap that separates the YUV labels from the RGB values. Value
        // columns then override this with a 4-unit gap and left alignment.
        text.Margin = new Thickness(column == 2 ? 5 : 0, 1, 0, 1);
        if (column % 2 == 1) {
            text.HorizontalAlignment = HorizontalAlignment.Left;
            text.Margin = new Thickness(4, 1, 0, 1);
        }
        Grid.SetRow(text, row);
        Grid.SetColumn(text, column);
        grid.Children.Add(text);
    }

    private static Grid SwatchRow(Border swatch, Grid table) {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(swatch);
        table.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(table, 1);
        row.Children.Add(table);
        return row;
    }

    internal void SetSampleSize(int size) {
        // Any size other than 1, 3 or 5 is ignored, so the state and the toggles stay unchanged.
        if (size is not (1 or 3 or 5)) return;
        SampleSize = size;
        // A ToggleButton flips its own IsChecked when clicked, so clicking the size already
        // selected would uncheck it. Re-deriving every toggle from its Tag keeps exactly one
        // checked.
        foreach (var button in inspectorSizes) button.IsChecked = (int)button.Tag == size;
        // Raised even when the size did not change.
        SampleSizeChanged?.Invoke();
    }

    internal void Reset() {
        inspectorLocation.Text = "—";
        foreach (var text in rgbValues.Concat(yuvValues).Concat(hueValues)) text.Text = "—";
        inspectorColor.Background = inspectorChromaColor.Background = null;
    }

    internal void Update(VideoFrame frame, int x, int y) {
        var sample = PointInspectorSample.Read(frame, x, y, SampleSize);
        // Reset runs first so stale numbers and swatches disappear, then the location line is
        // rewritten with the position and the reason.
        if (sample is null) {
            Reset();
            inspectorLocation.Text = $"({x}, {y}) • Outside selection";
            return;
        }
        inspectorLocation.Text = $"({x}, {y})";
        var rgb = new[] { sample.Red, sample.Green, sample.Blue };
        var yuv = new[] { sample.YPrime, sample.Cr, sample.Cb };
        for (int i = 0; i < 3; i++) {
            rgbValues[i].Text = rgb[i].ToString("0.##", CultureInfo.InvariantCulture);
            yuvValues[i].Text = yuv[i].ToString("0.##", CultureInfo.InvariantCulture);
        }
        hueValues[0].Text = sample.Hue.ToString("0.0", CultureInfo.InvariantCulture) + "°";
        // Saturation arrives in the range 0..1 and is shown as a percentage, so 0.25 becomes
        // 25.0%.
        hueValues[1].Text = (sample.Saturation * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        // A new brush is created only when the color changes, so moving over same-colored pixels
        // keeps the existing brush objects.
        if (inspectorColor.Background is not SolidColorBrush current || current.Color != sample.Color)
            inspectorColor.Background = new SolidColorBrush(sample.Color);
        if (inspectorChromaColor.Background is not SolidColorBrush c || c.Color != sample.ChromaColor)
            inspectorChromaColor.Background = new SolidColorBrush(sample.ChromaColor);
    }
}

/// <summary>
/// Holds one averaged neighborhood reading. Hue and Saturation come from clamped, normalized RGB.
/// NativeYuv tells whether Y′CbCr was read from packed samples or derived from RGB.
/// </summary>
internal sealed record PointInspectorSample(
    int X,
    int Y,
    int Width,
    int Height,
    int Count,
    int Scale,
    double Red,
    double Green,
    double Blue,
    double YPrime,
    double Cr,
    double Cb,
    double Hue,
    double Saturation,
    System.Windows.Media.Color Color,
    System.Windows.Media.Color ChromaColor,
    bool NativeYuv) {
    internal static PointInspectorSample? Read(VideoFrame frame, int x, int y, int size) {
        if (size is not (1 or 3 or 5))
            throw new ArgumentOutOfRangeException(nameof(size));
        // A neighborhood rejected by this check yields null, which Update reports as outside the
        // selection.
        if (!VideoInspectionAnalysis.IncludesNeighborhood(frame, x, y, size)) return null;
        // The window is clamped to the frame, so it shrinks near an edge. At (0, 0) with size 3 it
        // spans columns 0..1 and rows 0..1, giving a count of 4.
        int left = Math.Max(0, x - size / 2), right = Math.Min(frame.Width - 1, x + size / 2);
        int top = Math.Max(0, y - size / 2), bottom = Math.Min(frame.Height - 1, y + size / 2);
        int count = (right - left + 1) * (bottom - top + 1);
        var luminance = LuminanceTransform.For(frame, false);
        int scale = luminance.Scale;
        // Only UYVY and V210 frames have Y′CbCr read directly. Every other format gets Y′CbCr
        // derived from the averaged RGB further down.
        bool packed = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        double sumRed = 0, sumGreen = 0, sumBlue = 0, sumCb = 0, sumCr = 0, sumY = 0;
        for (int sampleY = top; sampleY <= bottom; sampleY++) {
            var row = frame.Pixels.Slice(sampleY * frame.RowBytes, frame.RowBytes);
            for (int sampleX = left; sampleX <= right; sampleX++) {
                // Unclamped reads keep out-of-range values, so the averages can fall outside
                // 0..scale.
                luminance.ReadRgbUnclamped(frame, row, sampleX, frame.PixelFormat, out int sampleRed, out int sampleGreen, out int sampleBlue);
                sumRed += sampleRed;
                sumGreen += sampleGreen;
                sumBlue += sampleBlue;
                if (packed) {
                    PackedYuvReader.Read(frame, sampleX, sampleY, out int sampleYp, out int sampleCb, out int sampleCr, out _);
                    sumY += sampleYp;
                    sumCb += sampleCb;
                    sumCr += sampleCr;
                }
            }
        }
        // These averages are in the frame's integer scale, and dividing by scale maps them to a
        // nominal 0..1.
        double red10 = sumRed / count, green10 = sumGreen / count, blue10 = sumBlue / count;
        var (coefficientRed, coefficientBlue, crScale, cbScale) =
            VectorscopeReference.Matrix(frame.ColorSpace);
        double normalizedRed = red10 / scale, normalizedGreen = green10 / scale, normalizedBlue = blue10 / scale;
        // Y′ is the weighted sum using the color space's red and blue coefficients, with green
        // taking the remainder. A gray of 0.5, 0.5, 0.5 gives Y′ 0.5 and zero Cb and Cr.
        double fallbackYp = coefficientRed * normalizedRed
            + (1 - coefficientRed - coefficientBlue) * normalizedGreen
            + coefficientBlue * normalizedBlue;
        double fallbackCb = (normalizedBlue - fallbackYp) / cbScale;
        double fallbackCr = (normalizedRed - fallbackYp) / crScale;
        // Multiplier from 8-bit code values to the frame's scale: 4 for a scale of 1023, 16 for
        // 4095, 256 for 65535, and 1 otherwise.
        int scaleMultiplier = scale == 65535 ? 256 : scale == 4095 ? 16 : scale == 1023 ? 4 : 1;
        double chromaCb, chromaCr;
        if (packed) {
            sumY /= count;
            sumCb /= count;
            sumCr /= count;
            // Averaged packed chroma is centered on 128 and divided by 224, both at frame scale.
            // With a multiplier of 4, a Cb of 512 gives 0 and a Cb of 960 gives 0.5.
            chromaCb = (sumCb - 128 * scaleMultiplier) / (224.0 * scaleMultiplier);
            chromaCr = (sumCr - 128 * scaleMultiplier) / (224.0 * scaleMultiplier);
        }
        else {
            // Derived code values: a Y′ of 0.5 at multiplier 4 gives (16 + 109.5) × 4 = 502, and
            // zero chroma gives 128 × 4 = 512.
            sumY = (16 + 219 * fallbackYp) * scaleMultiplier;
            sumCb = (128 + 224 * fallbackCb) * scaleMultiplier;
            sumCr = (128 + 224 * fallbackCr) * scaleMultiplier;
            chromaCb = fallbackCb;
            chromaCr = fallbackCr;
        }
        // Hue and saturation use RGB clamped to 0..1. Saturation is delta / max, and it is 0 for
        // black so the division never runs with a zero max.
        double red = Math.Clamp(normalizedRed, 0, 1), green = Math.Clamp(normalizedGreen, 0, 1), blue = Math.Clamp(normalizedBlue, 0, 1);
        double max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue)), delta = max - min;
        double hue = HsvHue.FromRgb(red, green, blue);
        // The chroma swatch rebuilds a color at Y′ 0.5 from chroma alone. Red and blue come from
        // Cr and Cb, and green is solved from the luma equation, so zero chroma yields mid gray.
        double chromaRed = 0.5 + crScale * chromaCr;
        double chromaBlue = 0.5 + cbScale * chromaCb;
        double chromaGreen = (0.5 - coefficientRed * chromaRed - coefficientBlue * chromaBlue) / (1 - coefficientRed - coefficientBlue);
        // The stored Red, Green and Blue are averages in frame scale, not 0..1, while both swatch
        // colors are built from normalized values.
        return new PointInspectorSample(
            x,
            y,
            right - left + 1,
            bottom - top + 1,
            count,
            scale,
            sumRed / count,
            sumGreen / count,
            sumBlue / count,
            sumY,
            sumCr,
            sumCb,
            hue,
            max == 0 ? 0 : delta / max,
            Color.FromRgb(Display(normalizedRed), Display(normalizedGreen), Display(normalizedBlue)),
            Color.FromRgb(Display(chromaRed), Display(chromaGreen), Display(chromaBlue)),
            packed);
    }

    /// <summary>
    /// Clamps to 0..1 and rounds to a byte. For example, 0.5 gives 127.5, which rounds to the even
    /// value 128.
    /// </summary>
    private static byte Display(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
}
