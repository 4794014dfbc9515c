/*
 * Turns a video frame into one BGRA image layer fitted inside a given output size. Capture
 * converts a frame only when its Identity differs from the cached one, optionally remapping each
 * row to Display P3 in parallel. The result is kept until a new frame, a frame without signal, or
 * Dispose replaces it. Every call returns one layer that covers the whole output rectangle and
 * centres the image at its own aspect ratio.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class DirectOutputImage : IDisposable
{
    private long identity;
    private ScopeFrame? image;
    public OutputLayer[] Capture(VideoFrame source, int width, int height)
    {
        // Dropping the cache on a null or signal-less frame makes the next signal frame convert
        // afresh.
        if (source is null || !source.HasSignal) { Dispose(); return []; }
        if (identity != source.Identity)
        {
            bool convert = DisplayColor.NeedsDisplayP3Conversion(source);
            var converted = ScopeFrame.Rent(source.Width, source.Height, source.DisplayAspectRatio,
                source.Sequence, source.Timestamp, source.HasSignal,
                convert ? VideoColorSpace.DisplayP3 : source.ColorSpace, source.TransferFunction);
            try
            {
                // The buffer is treated as tightly packed rows of Width*4 bytes, which the per-row
                // P3 slices below also assume.
                var pixels = converted.WritableBuffer.AsMemory(0, source.Width * source.Height * 4);
                VideoFrameConverter.ConvertToBgra(source, pixels);
                if (convert)
                    Parallel.For(0, source.Height, ScopeParallel.Options, y =>
                        DisplayColor.ConvertP3Bgra(pixels.Span.Slice(y * source.Width * 4,
                            source.Width * 4), source.AlphaMode));
            }
            catch { converted.Dispose(); throw; }
            image?.Dispose();
            image = converted;
            identity = source.Identity;
        }
        // Letterboxes or pillarboxes the image: for 1920x1200 at aspect 16/9, height*aspect is
        // about 2133, so the image becomes 1920x1080 placed 60 pixels from the top.
        double displayWidth = Math.Min(width, height * image!.DisplayAspectRatio);
        double displayHeight = displayWidth / image.DisplayAspectRatio;
        return [
            new OutputLayer(null, image.Acquire(),
                new Rect(0, 0, width, height),
                new Rect((width - displayWidth) / 2, (height - displayHeight) / 2,
                    displayWidth, displayHeight))
        ];
    }
    public void Dispose() { image?.Dispose(); image = null; identity = 0; }
}
