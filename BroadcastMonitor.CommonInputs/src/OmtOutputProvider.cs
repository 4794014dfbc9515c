/*
 * Provides one OMT network sender output, along with the frame checks and conversions it needs.
 * Discover lists a single "sender" destination with a fixed set of progressive modes, and Open
 * validates the request and creates the nested Sender around an OMTSend. Sender accepts BGRA
 * frames, native UYVY frames, and v210 frames repacked into P216. It also accepts interleaved
 * stereo float audio, which it splits into planar chunks. Video and audio timestamps are derived
 * from running frame and sample counts in 100-nanosecond units. The optional allowed callback is
 * checked on every operation.
 */
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using libomtnet;

namespace BroadcastMonitor.CommonInputs;

public sealed class OmtOutputProvider(Func<bool>? allowed = null) : IVideoOutputProvider
{
    public const string ProviderId = "omt";
    /// <summary>
    /// Three sizes times eight rates gives 24 modes. For example, size 1920×1080 at 30000/1001 gets
    /// the id "1920x1080:30000/1001", the label "1920 × 1080p · 29.97 fps", FrameDuration 1001 and
    /// TimeScale 30000.
    /// </summary>
    public static readonly IReadOnlyList<VideoMode> Modes = Array.AsReadOnly(new[]{(1280, 720), (1920, 1080), (3840, 2160)}.SelectMany(size => new (long n, long d)[] { (24000, 1001), (24, 1), (25, 1), (30000, 1001), (30, 1), (50, 1), (60000, 1001), (60, 1) }.Select(rate => new VideoMode($"{size.Item1}x{size.Item2}:{rate.n}/{rate.d}", $"{size.Item1} × {size.Item2}p · {(double)rate.n / rate.d:0.###} fps", size.Item1, size.Item2, rate.d, rate.n, VideoScanType.Progressive))).ToArray());

    /// <summary>
    /// Returns an empty list when the allowed callback reports false.
    /// </summary>
    public IReadOnlyList<VideoOutputDescriptor> Discover() => allowed?.Invoke() == false ? [] :
        [new(ProviderId, "sender", "OMT network output (SDR)", Modes)];

    public IVideoOutput Open(VideoOutputDescriptor destination, VideoMode mode, string name, bool audio)
    {
        if (allowed?.Invoke() == false)
        {
            throw new InvalidOperationException("OMT support requires Professional edition.");
        }
        // The mode must equal one of the 24 entries in Modes; any other size or rate is rejected.
        if (destination.ProviderId != ProviderId || destination.DeviceId != "sender" || !Modes.Contains(mode))
        {
            throw new ArgumentException("Select the OMT output and a supported progressive format.");
        }
        ValidateName(name);
        return new Sender(mode, name.Trim(), audio, allowed);
    }

    public static void ValidateName(string name)
    {
        // The length limit applies to the trimmed name, but the character test covers the whole
        // name. Only ASCII letters, digits, space, hyphen and underscore pass, so "Studio A" is
        // accepted while "Cam#1" or a tab is rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 40 ||
            name.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not (' ' or '-' or '_')))
        {
            throw new ArgumentException("Use an OMT source name of 1–40 letters, digits, spaces, hyphens or underscores. OMT may shorten the name when combined with a long computer name.");
        }
    }

    /// <summary>
    /// Minimum row size depends on format: v210 packs six pixels into 16 bytes, so width 1920 needs
    /// (1925 / 6) × 16 = 5120 bytes, while UYVY needs width × 2 = 3840. The buffer must also hold
    /// RowBytes × Height bytes. A null frame returns false.
    /// </summary>
    internal static bool CanSendNative(VideoFrame? frame, VideoMode mode) => frame is not null && frame.HasSignal && frame.SourceLut is null &&
        frame.PixelAspectRatio == 1 && frame.ColorSpace is VideoColorSpace.Rec601 or VideoColorSpace.Rec709 &&
        frame.TransferFunction is VideoTransferFunction.Unknown or VideoTransferFunction.Sdr &&
        frame.CodeRange is VideoCodeRange.Limited or VideoCodeRange.Full && frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210 &&
        frame.Width == mode.Width && frame.Height == mode.Height && mode.ScanType == VideoScanType.Progressive &&
        frame.RowBytes >= checked((frame.PixelFormat == VideoPixelFormat.V210 ? (frame.Width + 5) / 6 * 16 : frame.Width * 2)) &&
        (long)frame.RowBytes * frame.Height <= frame.Length;

    internal static void ValidateDirectSignal(VideoFrame frame)
    {
        // Only frames with a signal are checked. They are rejected if they carry PQ or HLG
        // transfer, or Rec.2020 or Display P3 colour; no-signal frames pass.
        if (frame is { HasSignal: true } && frame.TransferFunction is VideoTransferFunction.Pq or VideoTransferFunction.Hlg || frame is { HasSignal: true } && frame.ColorSpace is VideoColorSpace.Rec2020 or VideoColorSpace.DisplayP3)
        {
            throw new NotSupportedException("OMT cannot signal HDR or wide-gamut direct inputs. Choose an SDR Rec.601/709 source, or output a rendered scope/workspace view. OMT has no standardized PQ/HLG/Rec.2020 signaling in this SDK.");
        }
    }

    /// <summary>
    /// The output is a full plane of 16-bit luma samples (width × 2 bytes per row) followed by a
    /// plane of interleaved 16-bit Cb/Cr pairs of the same size. The total is width × height × 4
    /// bytes, and the width must be even.
    /// </summary>
    internal static void CopyV210ToP216(VideoFrame source, Span<byte> destination)
    {
        int rowBytes = checked(source.Width * 2), area = checked(rowBytes * source.Height);
        if (source.PixelFormat != VideoPixelFormat.V210 || (source.Width & 1) != 0 || destination.Length != checked(area * 2) ||
            source.RowBytes < checked((source.Width + 5) / 6 * 16) || (long)source.RowBytes * source.Height > source.Length)
        {
            throw new ArgumentException("Invalid v210/P216 packing dimensions.");
        }
        for (int y = 0; y < source.Height; y++)
        {
            // Each row slice covers only the whole 16-byte groups the width needs, so row padding
            // beyond them is ignored.
            ReadOnlySpan<uint> row = MemoryMarshal.Cast<byte, uint>(source.Pixels.Slice(y * source.RowBytes, (source.Width + 5) / 6 * 16));
            Span<ushort> luma = MemoryMarshal.Cast<byte, ushort>(destination.Slice(y * rowBytes, rowBytes));
            Span<ushort> chroma = MemoryMarshal.Cast<byte, ushort>(destination.Slice(area + y * rowBytes, rowBytes));
            for (int x = 0; x < source.Width; x += 2)
            {
                // Each six-pixel group is four 32-bit words holding three 10-bit fields each.
                // Since x steps by 2, x % 6 selects the pair: for x = 2, Y comes from word1 bits
                // 20–29 and word2 bits 10–19, Cb from word1 bits 10–19 and Cr from word2 bits 0–9.
                int index = x / 6 * 4;
                uint word0 = row[index], word1 = row[index + 1], word2 = row[index + 2], word3 = row[index + 3];
                var components = (x % 6) switch
                {
                    0 => (Y0: word0 >> 10, Y1: word1, Cb: word0, Cr: word0 >> 20),
                    2 => (Y0: word1 >> 20, Y1: word2 >> 10, Cb: word1 >> 10, Cr: word2),
                    _ => (Y0: word3, Y1: word3 >> 20, Cb: word2 >> 20, Cr: word3 >> 10),
                };
                // Each 10-bit value is masked and shifted into the top of 16 bits, so 0x3FF
                // becomes 0xFFC0 and 64 becomes 4096.
                luma[x] = (ushort)((components.Y0 & 0x3ff) << 6);
                luma[x + 1] = (ushort)((components.Y1 & 0x3ff) << 6);
                chroma[x] = (ushort)((components.Cb & 0x3ff) << 6);
                chroma[x + 1] = (ushort)((components.Cr & 0x3ff) << 6);
            }
        }
    }

    private sealed class Sender : IVideoOutput, INativeVideoOutput, IVideoOutputSignalValidation
    {
        public Sender(VideoMode mode, string name, bool audio, Func<bool>? allowed)
        {
            OmtRuntime.Initialize();
            this.mode = mode;
            audioEnabled = audio;
            this.allowed = allowed;
            sender = new(name, OMTQuality.High);
        }

        public unsafe void SendVideo(byte[] bgra)
        {
            ObjectDisposedException.ThrowIf(sender is null, this);
            RequireAllowed();
            // The buffer must be exactly width × height × 4 bytes, for example 8,294,400 for
            // 1920×1080. It is always tagged BT.709.
            if (bgra is null || bgra.Length != checked(mode.Width * mode.Height * 4))
            {
                throw new ArgumentException("Incorrect OMT output frame size.");
            }
            fixed (byte* pixels = bgra)
            {
                Send((nint)pixels, bgra.Length, mode.Width * 4, OMTCodec.BGRA, OMTColorSpace.BT709);
            }
        }

        public bool CanSendNative(VideoFrame? frame)
        {
            // Returns false instead of throwing when permission is revoked or the sender is
            // disposed.
            try { RequireAllowed(); } catch (InvalidOperationException) { return false; }
            return sender is not null && OmtOutputProvider.CanSendNative(frame, mode);
        }

        public void ValidateDirectFrame(VideoFrame frame) => OmtOutputProvider.ValidateDirectSignal(frame);

        public unsafe void SendNative(VideoFrame frame)
        {
            ObjectDisposedException.ThrowIf(sender is null, this);
            RequireAllowed();
            if (!CanSendNative(frame))
            {
                throw new ArgumentException("OMT native output requires matching SDR Rec.601/709 UYVY or v210. HDR signaling is not supported.");
            }
            // After the check, only Rec.601 or Rec.709 can reach here, so every other value maps
            // to BT.709.
            OMTColorSpace color = frame.ColorSpace == VideoColorSpace.Rec601 ? OMTColorSpace.BT601 : OMTColorSpace.BT709;
            if (frame.PixelFormat == VideoPixelFormat.Uyvy8)
            {
                ReadOnlySpan<byte> pixels = frame.Pixels;
                // UYVY is sent straight from the pinned frame memory with the frame's own stride,
                // so padded rows are passed through unchanged.
                fixed (byte* data = &pixels.GetPinnableReference())
                {
                    Send((nint)data, checked(frame.RowBytes * frame.Height), frame.RowBytes, OMTCodec.UYVY, color);
                }
                return;
            }
            // The P216 buffer is allocated on the first v210 frame and reused afterwards; its size
            // matches the width × height × 4 required by CopyV210ToP216.
            planarVideo ??= new byte[checked(mode.Width * mode.Height * 4)];
            OmtOutputProvider.CopyV210ToP216(frame, planarVideo);
            fixed (byte* data = planarVideo)
            {
                Send((nint)data, planarVideo.Length, mode.Width * 2, OMTCodec.P216, color);
            }
        }

        private void Send(nint pixels, int length, int stride, OMTCodec codec, OMTColorSpace color)
        {
            sender!.Send(new OMTMediaFrame
            {
                Type = OMTFrameType.Video,
                Codec = (int)codec,
                Width = mode.Width,
                Height = mode.Height,
                Stride = stride,
                Data = pixels,
                DataLength = length,
                FrameRateN = checked((int)mode.TimeScale),
                FrameRateD = checked((int)mode.FrameDuration),
                Timestamp = (long)((Int128)videoFrames * mode.FrameDuration * 10_000_000 / mode.TimeScale),
                AspectRatio = (float)mode.Width / mode.Height,
                ColorSpace = color
            });
            // The counter advances only after Send returns, so a throwing send does not skip a
            // timestamp.
            videoFrames++;
        }

        public unsafe void SendAudio(float[] stereo48Khz)
        {
            ObjectDisposedException.ThrowIf(sender is null, this);
            RequireAllowed();
            if (!audioEnabled)
            {
                throw new InvalidOperationException("This OMT output was opened without audio.");
            }
            // At most 96,000 floats are accepted, which is 48,000 stereo pairs or one second at 48
            // kHz. An empty array passes and sends nothing.
            if (stereo48Khz is null || stereo48Khz.Length % 2 != 0 || stereo48Khz.Length > 96000)
            {
                throw new ArgumentException("OMT audio must contain paired stereo samples, at most one second per call.");
            }
            // Audio is sent in chunks of up to 960 pairs (20 ms); 2000 floats become chunks of
            // 1920 and 80 floats.
            for (int source = 0; source < stereo48Khz.Length; source += 960 * 2)
            {
                int samples = Math.Min(960 * 2, stereo48Khz.Length - source), perChannel = samples / 2;
                // The planar buffer only grows, so it is reused across calls.
                if (planarAudio.Length < samples)
                {
                    planarAudio = new float[samples];
                }
                for (int index = 0; index < perChannel; index++)
                {
                    float left = stereo48Khz[source + index * 2], right = stereo48Khz[source + index * 2 + 1];
                    planarAudio[index] = float.IsFinite(left) ? left : 0;
                    // Samples are split into a left block followed by a right block. NaN or
                    // infinite samples are written as 0.
                    planarAudio[perChannel + index] = float.IsFinite(right) ? right : 0;
                }
                fixed (float* audio = planarAudio)
                {
                    sender!.Send(new OMTMediaFrame
                    {
                        Type = OMTFrameType.Audio,
                        Codec = (int)OMTCodec.FPA1,
                        SampleRate = 48000,
                        Channels = 2,
                        SamplesPerChannel = perChannel,
                        Data = (nint)audio,
                        DataLength = samples * sizeof(float),
                        Timestamp = (long)((Int128)audioSamples * 10_000_000 / 48000)
                    });
                }
                // Audio timestamps count per-channel samples, so 48,000 sent samples correspond to
                // 10,000,000 ticks.
                audioSamples += perChannel;
            }
        }
        private void RequireAllowed()
        {
            if (allowed?.Invoke() == false)
            {
                throw new InvalidOperationException("OMT support requires Professional edition.");
            }
        }

        public void Dispose()
        {
            // Safe to call repeatedly. Afterwards every send method throws
            // ObjectDisposedException, and CanSendNative returns false.
            sender?.Dispose();
            sender = null;
            planarVideo = null;
            planarAudio = [];
        }
        private readonly VideoMode mode;
        private readonly bool audioEnabled;
        private readonly Func<bool>? allowed;
        private OMTSend? sender;
        private byte[]? planarVideo;
        private long videoFrames;
        private float[] planarAudio = [];
        private long audioSamples;
    }
}
