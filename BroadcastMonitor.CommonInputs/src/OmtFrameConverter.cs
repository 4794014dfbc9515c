/*
 * Converts decoded OMT media frames into library video frames and audio packets. CopyVideo checks
 * dimensions, pixel format, stride and buffer length against the frame's own fields, rents a
 * VideoFrame and fills it row by row: 8-bit UYVY and BGRA as raw bytes, 16-bit and alpha formats
 * as four floats per pixel converted from YCbCr to BGR. Per-frame XML metadata is attached as a
 * single ancillary packet. CopyAudio validates planar float audio and interleaves it into a double
 * array; invalid input throws rather than yielding a partial result.
 */
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using libomtnet;

namespace BroadcastMonitor.CommonInputs;

/// <summary>Pure OMT-to-library conversions; session, protocol and buffer lifetime stay in OmtInputProvider.</summary>
internal static class OmtFrameConverter
{
    internal static unsafe VideoFrame CopyVideo(OMTMediaFrame source, long sequence)
    {
        // Width must be even because UYVY chroma is shared by pixel pairs; the area limit equals
        // the 4096 × 2160 named in the message, while each side may reach 8192.
        if (source.Type != OMTFrameType.Video || source.Data == IntPtr.Zero
            || source.Width is < 2 or > 8192 || source.Height is < 1 or > 8192
            || (source.Width & 1) != 0 || (long)source.Width * source.Height > 8_847_360)
            throw new InvalidDataException("OMT supplied invalid video dimensions (maximum 4096 × 2160 pixels).");
        var codec = (OMTCodec)source.Codec;
        bool ten = codec is OMTCodec.P216 or OMTCodec.PA16;
        bool alpha = codec is OMTCodec.PA16 or OMTCodec.UYVA;
        if (codec is not (OMTCodec.UYVY or OMTCodec.BGRA or OMTCodec.UYVA or OMTCodec.P216 or OMTCodec.PA16))
            throw new NotSupportedException("OMT supplied an unsupported decoded pixel format.");
        // Bytes read per source row: 4 per BGRA pixel, otherwise 2 per pixel, one UYVY pair member
        // or one 16-bit luma sample.
        int rowBytes = checked(source.Width * (codec == OMTCodec.BGRA ? 4 : 2));
        int yBytes = checked(source.Stride * source.Height);
        // 1920 × 1080 P216 with stride 3840 has yBytes 4,147,200 and needs 8,294,400 bytes for
        // luma plus interleaved CbCr; PA16 adds a third plane, UYVA adds one alpha byte per pixel.
        long storage = ten ? (long)yBytes * (alpha ? 3 : 2)
            : alpha ? yBytes + (long)source.Width * source.Height
            : yBytes;
        if (source.Stride < rowBytes || storage > source.DataLength || source.DataLength > 268_435_456 || source.DataLength <= 0)
            throw new InvalidDataException("OMT supplied invalid video storage or stride.");
        // An undefined matrix is inferred from height: 576 lines become Rec601, 1080 lines Rec709.
        var matrix = source.ColorSpace switch
        {
            OMTColorSpace.BT601 => VideoColorSpace.Rec601,
            OMTColorSpace.BT709 => VideoColorSpace.Rec709,
            OMTColorSpace.Undefined => source.Height < 720 ? VideoColorSpace.Rec601 : VideoColorSpace.Rec709,
            _ => throw new NotSupportedException("Unsupported OMT color matrix.")
        };
        // 16-bit and alpha formats are expanded to 16 bytes per pixel of float BGRA; the rest keep
        // their format with the output stride trimmed to rowBytes.
        bool wide = ten || alpha;
        var format = wide ? VideoPixelFormat.BgraFloat : codec == OMTCodec.BGRA ? VideoPixelFormat.Bgra8 : VideoPixelFormat.Uyvy8;
        int outputBytes = wide ? checked(source.Width * 16) : rowBytes;
        // Alpha is opaque unless the Alpha flag is set, then premultiplied or straight according
        // to the PreMultiplied flag.
        var alphaMode = ((int)source.Flags & (int)OMTVideoFlags.Alpha) == 0 ? VideoAlphaMode.Opaque
            : ((int)source.Flags & (int)OMTVideoFlags.PreMultiplied) != 0 ? VideoAlphaMode.Premultiplied
            : VideoAlphaMode.Straight;
        var ancillary = CopyMetadata(source);
        // Pixel aspect is display aspect times height over width: 16:9 at 720 × 576 gives about
        // 1.42, at 1920 × 1080 exactly 1; 30000/1001 gives 29.97 fps, and a negative timestamp
        // gives no synchronization timestamp.
        var frame = VideoFrame.Rent(checked(outputBytes * source.Height), source.Width, source.Height, outputBytes, format, sequence,
            TimeSpan.FromTicks(Math.Max(0, source.Timestamp)), hasSignal: true, colorSpace: matrix,
            pixelAspectRatio: source.AspectRatio is > 0 and var ratio && float.IsFinite(ratio) ? (double)ratio * source.Height / source.Width : 1,
            ancillaryData: ancillary,
            framesPerSecond: source.FrameRateN > 0 && source.FrameRateD > 0 ? (double)source.FrameRateN / source.FrameRateD : 0,
            synchronizationTimestamp: source.Timestamp >= 0 ? TimeSpan.FromTicks(source.Timestamp) : null, alphaMode: alphaMode,
            codeRange: format == VideoPixelFormat.Uyvy8 ? VideoCodeRange.Limited : VideoCodeRange.Full);
        // A failure while filling pixels disposes the rented frame before rethrowing.
        try
        {
            for (int y = 0; y < source.Height; y++)
            {
                var input = new ReadOnlySpan<byte>((void*)(source.Data + y * source.Stride), rowBytes);
                var output = frame.WritablePixels.Slice(y * outputBytes, outputBytes);
                // Opaque BGRA gets its alpha bytes forced, since the source alpha byte is not
                // meaningful then.
                if (!wide) { input.CopyTo(output); if (format == VideoPixelFormat.Bgra8 && alphaMode == VideoAlphaMode.Opaque) BgraPixelOperations.SetOpaqueAlpha(output); continue; }
                // For 16-bit formats luma is read at the plane start and interleaved CbCr from the
                // second plane at yBytes, both at the same stride.
                var yRow16 = codec is OMTCodec.P216 or OMTCodec.PA16 ? new ReadOnlySpan<ushort>((void*)(source.Data + y * source.Stride), source.Width) : default;
                var cbcr = codec is OMTCodec.P216 or OMTCodec.PA16
                    ? new ReadOnlySpan<ushort>((void*)(source.Data + yBytes + y * source.Stride), source.Width) : default;
                var floats = MemoryMarshal.Cast<byte, float>(output);
                double kr = matrix == VideoColorSpace.Rec601 ? .299 : .2126, kb = matrix == VideoColorSpace.Rec601 ? .114 : .0722;
                for (int x = 0; x < source.Width; x++)
                {
                    // Both pixels of a pair use the even pixel's chroma: x = 5 reads Cb and Cr of
                    // pair 4.
                    int pair = x & ~1;
                    // Limited-range values are normalized: 8-bit luma 16 → 0 and 235 → 1, 16-bit
                    // 4096 → 0 and 60160 → 1; chroma 128 or 32768 → 0, 240 or 61440 → 0.5.
                    double luma = codec is OMTCodec.P216 or OMTCodec.PA16 ? (yRow16[x] - 4096d) / 56064d : (input[x * 2 + 1] - 16d) / 219d;
                    double u = codec is OMTCodec.P216 or OMTCodec.PA16 ? (cbcr[pair] - 32768d) / 57344d : (input[pair * 2] - 128d) / 224d;
                    double v = codec is OMTCodec.P216 or OMTCodec.PA16 ? (cbcr[pair + 1] - 32768d) / 57344d : (input[pair * 2 + 2] - 128d) / 224d;
                    // Red and blue come from luma and chroma with the Rec601 or Rec709 weights,
                    // and green is solved from the luma equation Y = kr·R + kg·G + kb·B.
                    double rN = luma + 2 * (1 - kr) * v, bN = luma + 2 * (1 - kb) * u;
                    floats[x * 4] = (float)bN; floats[x * 4 + 1] = (float)((luma - kr * rN - kb * bN) / (1 - kr - kb)); floats[x * 4 + 2] = (float)rN;
                    // Alpha comes from the third 16-bit plane for PA16, scaled by 65535, or from
                    // the byte plane after the UYVY data for UYVA, scaled by 255.
                    floats[x * 4 + 3] = alphaMode == VideoAlphaMode.Opaque ? 1
                        : codec is OMTCodec.P216 or OMTCodec.PA16 ? *(ushort*)(source.Data + yBytes * 2 + y * source.Stride + x * 2) / 65535f
                        : ((byte*)source.Data + yBytes + y * source.Width)[x] / 255f;
                }
            }
            return frame;
        }
        catch { frame.Dispose(); throw; }
    }

    private static unsafe VideoAncillaryData CopyMetadata(OMTMediaFrame source)
    {
        // Zero length means no metadata; a null pointer or a length above 65536 with data claimed
        // is rejected.
        if (source.FrameMetadataLength == 0) return VideoAncillaryData.Empty;
        if (source.FrameMetadata == IntPtr.Zero || source.FrameMetadataLength is < 1 or > 65536)
            throw new InvalidDataException("OMT supplied invalid per-frame metadata.");
        var xml = new ReadOnlySpan<byte>((void*)source.FrameMetadata, source.FrameMetadataLength);
        // A trailing NUL terminator is dropped so the packet holds only the XML text.
        if (xml[^1] == 0) xml = xml[..^1];
        return new(null, null, null, [new(VideoAncillaryPacketKind.Unknown, xml, "OMT per-frame UTF-8 XML")]);
    }

    internal static unsafe AudioPacket CopyAudio(OMTMediaFrame source)
    {
        // Only FPA1 planar float is accepted, with 1–32 channels, 8–384 kHz, at most one second of
        // samples and enough data for every sample.
        if (source.Type != OMTFrameType.Audio || source.Codec != (int)OMTCodec.FPA1 || source.Data == IntPtr.Zero
            || source.Channels is < 1 or > 32 || source.SampleRate is < 8_000 or > 384_000
            || source.SamplesPerChannel < 1 || source.SamplesPerChannel > source.SampleRate
            || (long)source.SamplesPerChannel * source.Channels * sizeof(float) > source.DataLength
            || source.DataLength > 1_048_576)
            throw new InvalidDataException("OMT supplied invalid planar audio.");
        // Planar input is interleaved: with 2 channels and 3 samples, L0 L1 L2 R0 R1 R2 becomes L0
        // R0 L1 R1 L2 R2.
        var samples = new double[checked(source.SamplesPerChannel * source.Channels)];
        var planar = new ReadOnlySpan<float>((void*)source.Data, samples.Length);
        for (int c = 0; c < source.Channels; c++)
            for (int i = 0; i < source.SamplesPerChannel; i++)
            {
                float sample = planar[c * source.SamplesPerChannel + i];
                // Non-finite samples (NaN and ±inf) become silence.
                samples[i * source.Channels + c] = float.IsFinite(sample) ? sample : 0f;
            }
        // A negative OMT timestamp yields a packet without a timestamp.
        return AudioPacket.FromOwnedSamples(samples, source.Channels, source.SampleRate, 0,
            source.Timestamp >= 0 ? TimeSpan.FromTicks(source.Timestamp) : null);
    }
}
