/*
 * Holds the data for an AI chat about broadcast scopes: chat turns with labelled PNG images, and a
 * capture of a scope bitmap, its source bitmaps and timing details. AiCapture.Encode turns the
 * scope image, and the sources when asked, into PNG bytes through Png. Each label carries the same
 * frame indicator. SourceImage builds a frozen WPF bitmap from a video frame so the frame can be
 * stored as a source image.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>One chat turn: text plus encoded images.</summary>
internal sealed record AiChatMessage(
    string Role,
    string Text,
    IReadOnlyList<AiChatImage>? Images = null,
    string? Metadata = null);

internal sealed record AiChatImage(string Label, byte[] Png);

/// <summary>Captured scope and source images with their timing metadata.</summary>
internal sealed record AiCapture(
    string Metadata,
    BitmapSource Scope,
    IReadOnlyList<(string Label, BitmapSource Image)> Sources)
{
    internal ReferenceFrame? NativeFrame { get; set; }
    internal AnalysisRegion AnalysisRegion { get; init; }
    internal bool LutApplied { get; init; }
    internal string SourceId { get; init; }
    internal string SourceLabel { get; init; }
    internal DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;
    internal long? FrameSequence { get; init; }
    internal TimeSpan? SourceTimestamp { get; init; }
    internal string Summary => $"{SourceLabel} · {FrameIndicator}";

    /// <summary>
    /// Uses the capture's own timestamp and sequence first, then falls back to NativeFrame's
    /// values; if both are null, that segment is empty after "source" or "frame".
    /// </summary>
    internal string FrameIndicator =>
        $"captured {CapturedAt:yyyy-MM-dd HH:mm:ss.fff zzz} · source {SourceTimestamp ?? NativeFrame?.Timestamp} · frame {FrameSequence ?? NativeFrame?.Sequence}";

    internal IReadOnlyList<AiChatImage> Encode(bool includeSources)
    {
        // The scope image is always first in the list; source images follow, in their stored
        // order, only when includeSources is true.
        var images = new List<AiChatImage> { new("Scope capture · " + FrameIndicator, Png(Scope)) };
        if (includeSources)
            foreach (var (label, image) in Sources)
                images.Add(new AiChatImage(label + " · " + FrameIndicator, Png(image)));
        return images;
    }

    internal static byte[] Png(BitmapSource image)
    {
        // Caps the longer side at 1568 pixels and never enlarges: a 3840x2160 image gives scale
        // 1568/3840 ≈ 0.408, about 1568x882, while a 1280x720 image keeps scale 1 and is encoded
        // unchanged.
        var scale = Math.Min(1, 1568d / Math.Max(image.PixelWidth, image.PixelHeight));
        if (scale < 1) { image = new TransformedBitmap(image, new System.Windows.Media.ScaleTransform(scale, scale)); image.Freeze(); }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    internal static BitmapSource SourceImage(VideoFrame frame)
    {
        using var converted = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        var pixels = converted.Pixels.ToArray();
        // Sets byte 3 (alpha) of every BGRA pixel to 255 so the bitmap is opaque; rows are stepped
        // by RowBytes, so any row padding is skipped.
        for (var y = 0; y < converted.Height; y++)
            for (var x = 0; x < converted.Width; x++)
                pixels[y * converted.RowBytes + x * 4 + 3] = 255;
        var bitmap = BitmapSource.Create(converted.Width, converted.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, converted.RowBytes);
        // Freezing makes the bitmap immutable, so WPF lets other threads read it.
        bitmap.Freeze();
        // Frames with non-square pixels are stretched horizontally by the pixel aspect ratio to
        // show their display shape; the small tolerance treats ratios within 0.0001 of 1 as
        // square.
        if (Math.Abs(frame.PixelAspectRatio - 1) > 0.0001)
        {
            bitmap = new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(frame.PixelAspectRatio, 1));
            bitmap.Freeze();
        }
        return bitmap;
    }
}

/// <summary>A scope or reference frame attached to a conversation after its first capture.</summary>
internal sealed record AiScopeAttachment(
    string Label,
    BitmapSource Image,
    string Metadata,
    IReadOnlyList<(string Label, BitmapSource Image)>? Sources);

/// <summary>The scope questions offered in the Ask AI question list.</summary>
internal static class ScopeAi
{
    internal const string PrepareForCaptureQuestion =
        "What should I check or adjust before I capture a reference frame of this source?";
    internal const string SuggestedQuestion =
        "What do these scopes show about exposure, color balance and legal range?";
}
