using System.Diagnostics;
using System.Globalization;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// Decodes a file's first video stream through the external FFmpeg program as raw frames on a pipe,
/// for precision, alpha and native YUV/RGB formats that the in-process decoder would reduce to 8-bit
/// BGR.
/// </summary>
internal sealed class FfmpegFileVideoReader : IDisposable
{
    private readonly Process process;
    private readonly Stream output;
    private readonly int width, height, readBytes, rowBytes, length;
    private readonly double framesPerSecond, pixelAspectRatio;
    private readonly VideoPixelFormat format;
    private readonly VideoAlphaMode alphaMode;
    private readonly VideoColorSpace colorSpace;
    private readonly VideoTransferFunction transfer;
    private readonly VideoCodeRange codeRange;
    private readonly int normalizationWorkers;
    private readonly ExactSizeBytePool? pixelPool;
    private readonly byte[]? planar;
    private readonly CancellationToken token;

    internal FfmpegFileVideoReader(string ffmpeg, string path, int width, int height, double framesPerSecond, double pixelAspectRatio,
        TimeSpan start, CancellationToken token, VideoPixelFormat format, VideoAlphaMode alphaMode, VideoColorSpace colorSpace,
        VideoTransferFunction transfer, string? decoder, VideoCodeRange codeRange, int threads, int normalizationWorkers,
        ExactSizeBytePool? pixelPool)
    {
        if (width <= 0 || height <= 0) throw new InvalidDataException("The video file reports no frame size.");
        (this.width, this.height, this.framesPerSecond, this.pixelAspectRatio) = (width, height, framesPerSecond, pixelAspectRatio);
        (this.format, this.alphaMode, this.colorSpace, this.transfer, this.codeRange) = (format, alphaMode, colorSpace, transfer, codeRange);
        (this.normalizationWorkers, this.pixelPool, this.token) = (normalizationWorkers, pixelPool, token);
        DecodeThreads = threads;
        // 10-bit YUV arrives planar (Y, then U and V at half width) and is packed per row; every
        // other format is read straight into the frame.
        (string pixel, int bytesPerPixel) = format switch
        {
            VideoPixelFormat.Bgra16 => ("bgra64le", 8),
            VideoPixelFormat.Gbrp16 => ("gbrp16le", 6),
            VideoPixelFormat.V210 => ("yuv422p10le", 4),
            _ => ("bgra", 4)
        };
        readBytes = checked(width * height * bytesPerPixel);
        // Planar 16-bit RGB keeps three planes (G, B, R) of width × 2 bytes per row.
        rowBytes = format switch { VideoPixelFormat.V210 => (width + 5) / 6 * 16, VideoPixelFormat.Gbrp16 => width * 2, _ => width * bytesPerPixel };
        length = format == VideoPixelFormat.Gbrp16 ? readBytes : checked(rowBytes * height);
        if (format == VideoPixelFormat.V210) planar = new byte[readBytes];
        var startInfo = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        List<string> arguments = ["-hide_banner", "-nostdin", "-v", "error", "-threads", threads.ToString(CultureInfo.InvariantCulture)];
        if (decoder is not null) arguments.AddRange(["-c:v", decoder]);
        // Each file frame is one raw frame (no constant-rate duplicates or drops), and full-range YUV keeps its codes.
        arguments.AddRange(["-ss", start.TotalSeconds.ToString("R", CultureInfo.InvariantCulture), "-i", path, "-map", "0:v:0",
            "-an", "-sn", "-dn", "-vf", $"scale={width}:{height}" + (codeRange == VideoCodeRange.Full ? ":out_range=full" : ""),
            "-fps_mode", "passthrough", "-f", "rawvideo", "-pix_fmt", pixel, "pipe:1"]);
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        process = Process.Start(startInfo) ?? throw new IOException("FFmpeg did not start.");
        _ = FfmpegFileAudioReader.DrainDiagnosticsAsync(process.StandardError, _ => { }, token);
        output = process.StandardOutput.BaseStream;
        token.Register(Dispose);
    }

    internal int DecodeThreads { get; }

    /// <summary>High bit depths decode on up to eight threads, 8-bit files on up to four.</summary>
    internal static int DecodeThreadsFor(FileVideoFormatInfo? format) =>
        Math.Clamp(Environment.ProcessorCount, 1, format?.BitDepth > 8 ? 8 : 4);

    /// <summary>16-bit BGRA frames are normalized on two workers when the machine has cores to spare.</summary>
    internal static int NormalizationWorkersFor(FileVideoFormatInfo? format) =>
        format?.BitDepth > 8 && Environment.ProcessorCount > 2 ? 2 : 1;

    /// <summary>
    /// Reads the next frame; null at the end of the file. A read cut short by cancellation (which
    /// kills FFmpeg) throws OperationCanceledException. The timestamp follows the decode sequence,
    /// while the synchronization time is the file position.
    /// </summary>
    internal async Task<VideoFrame?> ReadAsync(long sequence, TimeSpan position)
    {
        var frame = pixelPool is not null && format == VideoPixelFormat.Gbrp16
            ? VideoFrame.Rent(pixelPool, length, width, height, rowBytes, format, sequence, TimeSpan.FromSeconds(sequence / framesPerSecond), true,
                colorSpace, transfer, pixelAspectRatio, null, framesPerSecond, position, alphaMode, codeRange)
            : VideoFrame.Rent(length, width, height, rowBytes, format, sequence, TimeSpan.FromSeconds(sequence / framesPerSecond), true,
                colorSpace, transfer, pixelAspectRatio, null, framesPerSecond, position, alphaMode, codeRange);
        try
        {
            // The pipe is read on the thread pool because the frame's pixels are only reachable as a span.
            int read = await Task.Run(() => output.ReadAtLeast(planar is not null ? planar.AsSpan() : frame.WritablePixels[..readBytes], readBytes, throwOnEndOfStream: false)).ConfigureAwait(false);
            if (read < readBytes) { token.ThrowIfCancellationRequested(); frame.Dispose(); return null; }
            if (planar is not null) FileYuvPacking.Pack422(planar, frame);
            else if (format == VideoPixelFormat.Bgra16) ImageInputSource.NormalizeUnsigned16(frame.WritablePixels[..readBytes], normalizationWorkers);
            return frame;
        }
        catch { frame.Dispose(); throw; }
    }

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        process.Dispose();
    }
}

/// <summary>
/// Plays a file repeatedly through FFmpeg: near the end the caller asks for the next pass to be
/// prepared, and the rewind then swaps to that reader, which is already decoding from the start.
/// </summary>
internal sealed class FfmpegLoopVideoReader : IAsyncDisposable
{
    private readonly Func<TimeSpan, CancellationToken, FfmpegFileVideoReader> open;
    private readonly CancellationToken token;
    private FfmpegFileVideoReader current;
    private Task<FfmpegFileVideoReader>? next;

    internal FfmpegLoopVideoReader(Func<TimeSpan, CancellationToken, FfmpegFileVideoReader> open, TimeSpan start, CancellationToken token)
    {
        this.open = open;
        this.token = token;
        current = open(start, token);
    }

    internal int DecodeThreads => current.DecodeThreads;

    internal Task<VideoFrame?> ReadAsync(long sequence, TimeSpan position) => current.ReadAsync(sequence, position);

    /// <summary>Starts the next pass once; later calls before the rewind do nothing.</summary>
    internal void PrepareLoop() => next ??= Task.Run(() => open(TimeSpan.Zero, token), token);

    internal async Task RewindAsync()
    {
        var prepared = next ?? Task.Run(() => open(TimeSpan.Zero, token), token);
        next = null;
        var replacement = await prepared.ConfigureAwait(false);
        current.Dispose();
        current = replacement;
    }

    public async ValueTask DisposeAsync()
    {
        current.Dispose();
        if (next is not null)
            try { (await next.ConfigureAwait(false)).Dispose(); }
            catch (Exception) { }
    }
}
