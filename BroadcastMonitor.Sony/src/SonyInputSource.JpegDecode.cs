using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.Sony;

internal sealed partial class SonyInputSource
{
    /// <summary>
    /// Decodes one live-view JPEG into a BGRA frame. A JPEG that does not decode throws, which the
    /// capture loop counts as a decode failure and retries on a new connection.
    /// </summary>
    private static VideoFrame Decode(byte[] jpeg, int length, long sequence, TimeSpan timestamp)
    {
        using Mat decoded = Cv2.ImDecode(jpeg.AsSpan(0, length), ImreadModes.Color);
        if (decoded.Empty()) throw new InvalidDataException("The Sony live-view JPEG could not be decoded.");
        using Mat bgra = new();
        Cv2.CvtColor(decoded, bgra, ColorConversionCodes.BGR2BGRA);
        int rowBytes = bgra.Width * 4;
        var frame = VideoFrame.Rent(rowBytes * bgra.Height, bgra.Width, bgra.Height, rowBytes,
            VideoPixelFormat.Bgra8, sequence, timestamp, true, VideoColorSpace.Rec709,
            VideoTransferFunction.Sdr, codeRange: VideoCodeRange.Full);
        // CvtColor writes a new continuous Mat, so its rows are packed at width × 4 bytes.
        bgra.AsSpan<byte>()[..(rowBytes * bgra.Height)].CopyTo(frame.WritablePixels);
        return frame;
    }
}
