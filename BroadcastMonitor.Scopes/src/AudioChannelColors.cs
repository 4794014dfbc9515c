/*
 * Builds a fixed 64-entry palette for audio channels, plus frozen brushes and pens derived from
 * it. Every lookup clamps the channel index, so negative indices get the first entry and indices
 * above 63 get the last.
 */
using System;
using System.Linq;
using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

internal static class AudioChannelColors
{
    private static readonly Color[] Colors = CreateColors();
    private static readonly SolidColorBrush[] Brushes = Colors.Select(color =>
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes each shared brush read-only and usable from threads other than the one
        // that created it.
        brush.Freeze();
        return brush;
    }).ToArray();

    private static readonly Pen[] SurroundPens = Brushes.Select(brush => ScopeDrawingResources.FrozenPen(brush, 3)).ToArray();

    public static Pen SurroundPen(int channel) => SurroundPens[Math.Clamp(channel, 0, SurroundPens.Length - 1)];

    private static Color[] CreateColors()
    {
        var colors = new Color[64];
        uint[] standards =
        [
            0x00ff00, 0xff00ff, 0x00ddff, 0xffdd00, 0xff8040, 0x6090ff, 0xff5060, 0x80ffcc,
            0xbf80ff, 0xffa0d0, 0xc0e060, 0x60b0b0, 0xffd090, 0xb0c8ff, 0xc89868, 0xffffff
        ];
        for (int channel = 0; channel < colors.Length; channel++)
        {
            // Each odd channel is the RGB complement of the even channel before it, so paired
            // channels contrast; 0x00ff00 at channel 0 gives 0xff00ff at channel 1.
            if ((channel & 1) != 0)
            {
                Color left = colors[channel - 1];
                colors[channel] = System.Windows.Media.Color.FromRgb((byte)(255 - left.R), (byte)(255 - left.G), (byte)(255 - left.B));
            }
            else if (channel < standards.Length)
            {
                uint color = standards[channel];
                colors[channel] = System.Windows.Media.Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color);
            }
            else
            {
                // Even channels from 16 upward step the hue by the golden-ratio fraction, scaled
                // to six sextants; channel 16 gets hue 0, and channel 18 gets 0.236 * 6 ≈ 1.42,
                // sextant 1.
                double hue = ((channel - standards.Length) * 0.61803398875) % 1 * 6;
                double floor = channel % 2 == 0 ? .25 : .5;
                // Within a sextant, one component rises from the floor to full and another falls
                // from full to the floor.
                double ascending = floor + (1 - floor) * (hue % 1);
                double descending = 1 - (1 - floor) * (hue % 1);
                var (r, g, b) = (int)hue switch
                {
                    0 => (1.0, ascending, floor),
                    1 => (descending, 1.0, floor),
                    2 => (floor, 1.0, ascending),
                    3 => (floor, descending, 1.0),
                    4 => (ascending, floor, 1.0),
                    _ => (1.0, floor, descending)
                };
                colors[channel] = System.Windows.Media.Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
            }
        }

        return colors;
    }

    public static Color Color(int channel) => Colors[Math.Clamp(channel, 0, Colors.Length - 1)];

    public static Brush Brush(int channel) => Brushes[Math.Clamp(channel, 0, Brushes.Length - 1)];
}
