/*
 * Turns per-cell person-segmentation labels into colours for highlighting. A 64-bit category mask
 * selects labels by bit index, and a label whose bit is clear gets colour 0. Palettes come from
 * the six-entry Categories table or from an experiment model's palette. Colors packs each label
 * with flags for sample colouring, and Overlay draws the selected labels as a translucent BGRA
 * bitmap.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class PictureAutoSelect
{
    /// <summary>
    /// All sets bits 0 through 5, one for each Categories entry. Skin sets bits 2 and 3, which are
    /// the body skin and face skin entries.
    /// </summary>
    internal const int All = 0x3F, Skin = 0x0C;

    /// <summary>
    /// The index of each entry is both the label value and its bit in the category mask. Colours
    /// are RGB in the low 24 bits, with no alpha.
    /// </summary>
    internal static readonly (string Name, uint Argb)[] Categories =
    [
        ("Background", 0xB2BECFu),
        ("Hair", 0xCC89FFu),
        ("Body skin", 0xF2A24Fu),
        ("Face skin", 0xFFC250u),
        ("Clothing", 0x79DF72u),
        ("Accessories", 0xFF72A6u)];

    /// <summary>
    /// Deselected entries become 0, which Overlay treats as "leave transparent".
    /// </summary>
    internal static uint[] Palette(ulong categories, AutoSelectExperiment? model = null)
    {
        if (model is not null)
            return model.Palette.Select((rgb, index) => (categories & (1UL << index)) == 0 ? 0u : rgb).ToArray();
        return Categories.Select((category, index) => (categories & (1UL << index)) == 0 ? 0u : category.Argb).ToArray();
    }

    /// <summary>
    /// The background index, when given, takes the table's background colour. Every other index
    /// gets a hue stepped by the golden-ratio fraction of a turn.
    /// </summary>
    internal static uint[] ExperimentalPalette(int count, int? background)
    {
        uint[] result = new uint[count];
        for (int i = 0; i < count; i++)
        {
            if (i == background)
                result[i] = Categories[0].Argb;
            else
            {
                // Successive hues land far apart. Index 1 gets 0.618 × 360 ≈ 222.5°, and index 2
                // gets 0.236 × 360 ≈ 85.0°.
                HsvHue.UnitRgb(i * 0.61803398875 % 1 * 360, out double red, out double green, out double blue);
                // Lifts each channel into 30–100% of 255, then darkens by 0%, 10% or 20% depending
                // on i % 3. A full channel at i = 2 gives 255 × 1.0 × 0.8 = 204.
                static uint Channel(double value, int i) => (uint)Math.Round(255 * (0.30 + 0.70 * value) * (1 - 0.10 * (i % 3)));
                result[i] = Channel(red, i) << 16 | Channel(green, i) << 8 | Channel(blue, i);
            }
        }
        return result;
    }

    /// <summary>
    /// Takes the RGB bytes and drops any high byte, so the result is always opaque.
    /// </summary>
    internal static System.Windows.Media.Color Tint(uint rgb)
        => System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Returns null when there are no labels. Otherwise each cell byte carries the label in its low
    /// bits, 0x40 when the label is not the background and 0x80 when its category is selected. For
    /// label 3 with background 0 and the Skin mask: 3 | 0x40 | 0x80 = 0xC3.
    /// </summary>
    internal static VideoSampleColors? Colors(VideoFrame frame, PictureExposedSkin.Regions regions, ulong categories, bool colorize, AutoSelectExperiment? model = null)
    {
        PicturePersonRegion[] labels = regions.Labels;
        if (labels.Length == 0)
            return null;
        byte[] values = new byte[labels.Length];
        // Without a model, label 0 is the background. With a model whose profile has no
        // background, no label equals it, so every label gets 0x40.
        int? background = model is null ? 0 : model.Profile.Background;
        for (int i = 0; i < values.Length; i++)
        {
            int label = (int)labels[i];
            values[i] = (byte)(label | (label != background ? 0x40 : 0) | ((categories & (1UL << label)) != 0 ? 0x80 : 0));
        }
        return new VideoSampleColors(frame.Width, frame.Height, regions.Width, regions.Height, values, Palette(categories, model), colorize);
    }

    internal static VideoSampleMask Mask(VideoFrame frame, VideoSampleColors colors)
        => VideoSampleMask.FromColors(frame.Width, frame.Height, colors);

    internal static System.Windows.Media.Imaging.BitmapSource? Overlay(PictureExposedSkin.Regions regions, ulong categories, AutoSelectExperiment? model = null)
    {
        PicturePersonRegion[] labels = regions.Labels;
        // An empty mask gives null rather than a fully transparent bitmap.
        if (labels.Length == 0 || categories == 0)
            return null;
        uint[] palette = Palette(categories, model);
        byte[] result = new byte[labels.Length * 4];
        for (int i = 0; i < labels.Length; i++)
        {
            // The label indexes the palette directly, so each label must be below the palette's
            // length.
            uint color = palette[(int)labels[i]];
            if (color != 0)
            {
                int offset = i * 4;
                result[offset] = (byte)color;
                result[offset + 1] = (byte)(color >> 8);
                result[offset + 2] = (byte)(color >> 16);
                // An alpha of 85 is one third opaque. Bgra32 is not premultiplied, so the colour
                // bytes stay at full strength.
                result[offset + 3] = 85;
            }
        }
        // At 96 DPI one bitmap pixel equals one device-independent unit. Each row is width × 4
        // bytes.
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(regions.Width, regions.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, result, regions.Width * 4);
        // Freezing makes the bitmap immutable, so it can be handed across WPF threads.
        bitmap.Freeze();
        return bitmap;
    }
}
