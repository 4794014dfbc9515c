/*
 * Produces small frozen WPF bitmaps for input sources, either by sampling a current frame from
 * each open session or by rendering test patterns, stored reference PNGs and image files.
 * RefreshOpenAsync rebuilds the live map from open inputs, and GetAsync returns a live entry when
 * one exists, otherwise a lazily started decode task cached by key. Both paths share one
 * two-permit semaphore, so at most two samples or decodes run on ThumbnailWorker at a time. A
 * failed decode removes its cache entry, so a later call tries again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.CommonInputs;

namespace BroadcastMonitor.App;

/// <summary>Bounded, cancellation-free media thumbnails keyed by document identity.</summary>
internal sealed class SourceThumbnails
{
    /// <summary>
    /// The Lazy wrapper means only the Lazy stored by GetOrAdd is ever evaluated, so concurrent
    /// callers for one key share a single PrepareAsync task.
    /// </summary>
    private readonly ConcurrentDictionary<object, Lazy<System.Threading.Tasks.Task<BitmapSource?>>> cache = new();
    private readonly SemaphoreSlim preparation = new(2);
    /// <summary>
    /// Keyed by source id; the display name is captured so a preview is only reported under the
    /// name it was sampled for.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Name, BitmapSource Preview)> live = new();
    internal bool HasLive(string id) => live.ContainsKey(id);
    /// <summary>
    /// Falls back to the descriptor's own name with no image when nothing live has been sampled.
    /// </summary>
    internal (string Name, BitmapSource? Preview) GetOpenPreview(VideoInputDescriptor source)
        => live.TryGetValue(source.Id, out var preview) ? preview : (source.DisplayName, null);
    internal async System.Threading.Tasks.Task RefreshOpenAsync(InputSessionCoordinator sessions)
    {
        var open = sessions.OpenInputs.ToArray();
        var retained = new HashSet<string>(open.Select(source => source.Id));
        // Entries for inputs no longer open are dropped before any sampling starts.
        foreach (var id in live.Keys)
            if (!retained.Contains(id)) live.TryRemove(id, out _);
        foreach (var source in open.Where(source => source.HasVideo))
        {
            // Sources are sampled one after another here, but each still takes a permit so this
            // loop competes fairly with GetAsync decodes.
            await preparation.WaitAsync().ConfigureAwait(false);
            try
            {
                var preview = await ThumbnailWorker.RunAsync(() =>
                {
                    using var frame = sessions.AcquireOpenFrame(source.Id);
                    // A missing frame or a frame without signal yields null, which removes any
                    // older live entry below.
                    return frame?.HasSignal == true ? Sample(frame) : null;
                }).ConfigureAwait(false);
                // Checked again after the await: an input closed or renamed while sampling must
                // not leave a stale entry.
                if (preview != null && sessions.OpenInputs.Any(current => current.Id == source.Id && current.DisplayName == source.DisplayName))
                    live[source.Id] = (source.DisplayName, preview);
                else
                    live.TryRemove(source.Id, out _);
            }
            catch (Exception exception) when (exception is NotSupportedException or ArgumentException or InvalidOperationException)
            {
                live.TryRemove(source.Id, out _);
            }
            finally
            {
                preparation.Release();
            }
        }
    }

    internal static BitmapSource Sample(VideoFrame frame)
    {
        var aspect = frame.Width * frame.PixelAspectRatio / frame.Height;
        // Height is pinned near 72 and width follows the display aspect, capped at 128; 1920x1080
        // square pixels gives 128x72, 640x480 gives 96x72.
        var width = Math.Clamp((int)Math.Round(72 * aspect), 1, 128);
        var height = Math.Clamp((int)Math.Round(width / aspect), 1, 72);
        var pixels = new byte[width * height * 4];
        // Fixed-point multipliers for the chroma terms, chosen by color space; any other color
        // space uses the last row.
        var (cbToBlue, cbToGreen, crToGreen, crToRed) = frame.ColorSpace switch
        {
            VideoColorSpace.Rec601 => (516, -100, -208, 409),
            VideoColorSpace.Rec2020 => (548, -48, -166, 430),
            _ => (541, -55, -136, 459)
        };
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Takes the source pixel at the centre of each destination cell; with 1920 source
                // and 128 target columns, x = 0 reads column 7.
                var sourceX = Math.Min(frame.Width - 1, (2 * x + 1) * frame.Width / (2 * width));
                var sourceY = Math.Min(frame.Height - 1, (2 * y + 1) * frame.Height / (2 * height));
                var destination = (y * width + x) * 4;
                // The copied alpha byte is overwritten at the end of the pixel.
                if (frame.PixelFormat == VideoPixelFormat.Bgra8)
                    frame.Pixels.Slice(sourceY * frame.RowBytes + sourceX * 4, 4).CopyTo(pixels.AsSpan(destination));
                else if (ExtendedRgbReader.Supports(frame.PixelFormat))
                {
                    ExtendedRgbReader.ReadNormalized(frame, sourceX, sourceY, out var red, out var green, out var blue, out _);
                    pixels[destination] = ExtendedRgbReader.DisplayCode(blue);
                    pixels[destination + 1] = ExtendedRgbReader.DisplayCode(green);
                    pixels[destination + 2] = ExtendedRgbReader.DisplayCode(red);
                }
                else if (frame.PixelFormat is VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12)
                {
                    PackedRgbReader.Read(frame, sourceX, sourceY, out var red, out var green, out var blue, out var scale);
                    // Rounds to nearest when rescaling to 8 bits; with scale 1023 a value of 512
                    // gives (130560 + 511) / 1023 = 128.
                    pixels[destination] = (byte)((blue * 255 + scale / 2) / scale);
                    pixels[destination + 1] = (byte)((green * 255 + scale / 2) / scale);
                    pixels[destination + 2] = (byte)((red * 255 + scale / 2) / scale);
                }
                else
                {
                    PackedYuvReader.Read(frame, sourceX, sourceY, out var y0, out var cb, out var cr, out var legal);
                    // A legal maximum of 255 selects 8-bit constants; anything else is treated as
                    // 10-bit, whose two extra shift bits bring results back to 8 bits.
                    var shift = legal == 255 ? 8 : 10;
                    var black = legal == 255 ? 16 : 64;
                    var half = legal == 255 ? 128 : 512;
                    var luminance = Math.Max(0, y0 - black) * 298;
                    var blueDifference = cb - half;
                    var redDifference = cr - half;
                    // Subtraction binds tighter than shift, so this is half of the divisor, added
                    // for rounding; the whole sum is shifted before clamping. For 8-bit white,
                    // (235 - 16) * 298 + 128 = 65390, shifted by 8 gives 255.
                    var bias = 1 << shift - 1;
                    pixels[destination] = (byte)Math.Clamp(luminance + cbToBlue * blueDifference + bias >> shift, 0, 255);
                    pixels[destination + 1] = (byte)Math.Clamp(luminance + cbToGreen * blueDifference + crToGreen * redDifference + bias >> shift, 0, 255);
                    pixels[destination + 2] = (byte)Math.Clamp(luminance + crToRed * redDifference + bias >> shift, 0, 255);
                }
                if (DisplayColor.NeedsDisplayP3Conversion(frame))
                {
                    // The helper takes red, green, blue order, while the buffer is blue, green,
                    // red.
                    var (linearRed, linearGreen, linearBlue) = DisplayColor.DisplayP3ToSrgb(pixels[destination + 2], pixels[destination + 1], pixels[destination]);
                    pixels[destination] = (byte)linearBlue;
                    pixels[destination + 1] = (byte)linearGreen;
                    pixels[destination + 2] = (byte)linearRed;
                }
                // Every output pixel is made fully opaque.
                pixels[destination + 3] = 255;
            }
        }
        var preview = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        // Freezing lets the bitmap be handed from the worker to the UI thread.
        preview.Freeze();
        return preview;
    }

    internal System.Threading.Tasks.Task<BitmapSource?> GetAsync(VideoInputDescriptor source, MediaInputRegistration? media = null, ReferenceFrame? reference = null)
    {
        // Test-provider sources are always rendered from their pattern and never served from the
        // live map.
        if (source.ProviderId != "test" && live.TryGetValue(source.Id, out var current)) return System.Threading.Tasks.Task.FromResult<BitmapSource?>(current.Preview);
        Func<BitmapSource?> create;
        object key;
        if (source.ProviderId == "test") { key = source.Id; create = () => { using var frame = BroadcastMonitor.Core.TestPatternInputProvider.CreatePreview(source.DeviceId); using var bgra = BroadcastMonitor.Core.VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8); var image = BitmapSource.Create(bgra.Width, bgra.Height, 96, 96, PixelFormats.Bgra32, null, bgra.Pixels.ToArray(), bgra.RowBytes); image.Freeze(); return image; }; }
        else if (reference is { ThumbnailPng: { Length: > 0 } thumbnail })
        {
            // A byte array key compares by reference, so equal PNG bytes in different arrays are
            // cached separately.
            key = thumbnail; create = () => { using var stream = new MemoryStream(thumbnail, writable: false); return Decode(stream); };
        }
        else if (media?.IsImage == true)
        {
            key = media.Location;
            // File URIs become local paths; the share flags let other processes keep writing or
            // deleting the file while it is read.
            create = () => { var path = Uri.TryCreate(media.Location, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : media.Location; using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return Decode(stream); };
        }
        else return System.Threading.Tasks.Task.FromResult<BitmapSource?>(null);
        // The bound is coarse: reaching 256 entries discards the whole cache, including tasks
        // still running.
        if (cache.Count >= 256) cache.Clear();
        return cache.GetOrAdd(key, _ => new Lazy<System.Threading.Tasks.Task<BitmapSource?>>(() => PrepareAsync(key, create))).Value;
    }
    // Decode locally to a small bitmap and store that artifact in the bounded cache.
    private async System.Threading.Tasks.Task<BitmapSource?> PrepareAsync(object key, Func<BitmapSource?> create)
    {
        await preparation.WaitAsync().ConfigureAwait(false);
        try { return await ThumbnailWorker.RunAsync(create).ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException or OverflowException) { cache.TryRemove(key, out _); return null; }
        finally { preparation.Release(); }
    }
    private static BitmapSource Decode(Stream stream)
    {
        // OnLoad reads the stream fully during EndInit, so callers may dispose it right after;
        // decoding to width 128 keeps the image's aspect.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 128; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image;
    }
}
