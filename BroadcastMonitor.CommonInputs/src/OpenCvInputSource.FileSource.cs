using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

internal sealed partial class OpenCvInputSource
{
    /// <summary>
    /// Plays a local file (buffered, seekable, with its audio) or receives a URL through OpenCV's
    /// FFmpeg backend. The decoder choice starts from the options' Hardware value: null is Auto.
    /// Pictures keep their pixel aspect ratio; the view letterboxes them.
    /// </summary>
    public OpenCvInputSource(VideoInputDescriptor descriptor, string location, bool loopFile = true, bool letterbox = true,
        FileDecodeOptions? decodeOptions = null, Action<FileVideoDecoderMode>? decoderPolicyChanged = null)
    {
        Descriptor = descriptor;
        this.location = location;
        fileDecodeOptions = decodeOptions ?? fileDecodeOptions;
        fileDecoderMode = (int)(fileDecodeOptions.Hardware switch
        {
            true => FileVideoDecoderMode.Hardware,
            false => FileVideoDecoderMode.Software,
            null => FileVideoDecoderMode.Auto
        });
        fileDecoderChanged = decoderPolicyChanged;
        playbackState = playbackState with { IsLooping = loopFile };
    }

    /// <summary>Turns an in-process decoded picture into a tightly packed BGRA frame.</summary>
    private static VideoFrame ConvertOpaqueFileFrame(Mat native, long sequence, TimeSpan timestamp, double pixelAspectRatio,
        double framesPerSecond, TimeSpan synchronizationTimestamp, VideoColorSpace colorSpace, VideoTransferFunction transferFunction)
    {
        using var bgra = new Mat();
        ConvertToBgra(native, bgra);
        return CopyFrame(bgra, sequence, timestamp, pixelAspectRatio, framesPerSecond, synchronizationTimestamp, colorSpace, transferFunction);
    }
}
