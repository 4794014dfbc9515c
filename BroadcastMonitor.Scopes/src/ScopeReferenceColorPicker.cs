using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Colour field of the reference editor: a row of preset swatches, a hex entry (#RRGGBB or
/// #AARRGGBB) and a preview. SelectedColor keeps the last valid colour.
/// </summary>
internal sealed class ScopeReferenceColorPicker : StackPanel
{
    private static readonly Color[] Presets =
    [
        Colors.White, Colors.Yellow, Colors.Orange, Colors.Red, Colors.Magenta,
        Colors.DeepSkyBlue, Colors.Cyan, Colors.LimeGreen,
    ];
    private readonly TextBox hex = new() { Width = 92, Margin = new(6, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Rectangle preview = new() { Width = 22, Height = 22, Stroke = Brushes.Gray, Margin = new(6, 0, 0, 0) };
    private Color selected;
    private bool updating;

    internal ScopeReferenceColorPicker(Color initial)
    {
        Orientation = Orientation.Horizontal;
        foreach (var preset in Presets)
        {
            var swatch = new Button
            {
                Width = 18, Height = 18, Margin = new(0, 0, 3, 0), Background = new SolidColorBrush(preset),
                ToolTip = Format(preset),
            };
            swatch.Click += (_, _) => SelectedColor = preset;
            Children.Add(swatch);
        }
        Children.Add(hex);
        Children.Add(preview);
        hex.TextChanged += (_, _) =>
        {
            if (updating) return;
            string text = hex.Text.Trim();
            if (text.Length is 7 or 9 && text[0] == '#' && uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                SetColor(text.Length == 7 ? Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value)
                    : Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value), false);
        };
        SelectedColor = initial;
    }

    internal Color SelectedColor
    {
        get => selected;
        set => SetColor(value, true);
    }

    private void SetColor(Color value, bool showText)
    {
        selected = value;
        preview.Fill = new SolidColorBrush(value);
        if (!showText) return;
        updating = true;
        hex.Text = Format(value);
        updating = false;
    }

    private static string Format(Color color) => color.A == 255
        ? string.Create(CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}")
        : string.Create(CultureInfo.InvariantCulture, $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");
}
