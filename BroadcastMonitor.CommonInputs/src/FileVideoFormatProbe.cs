/*
 * Reads a video file's pixel format, alpha, bit depth, colour primaries, transfer, matrix and code
 * range by running ffprobe beside the given ffmpeg and parsing its JSON. TryProbeAsync finds
 * ffprobe, runs it under a deadline, reads its output within a size limit, and hands the text to
 * Parse. Results, including null ones, are kept in a shared locked cache. A file is probed again
 * only when its size or last-write time changes.
 */
using BroadcastMonitor.Core;
using System.Text.Json;

namespace BroadcastMonitor.CommonInputs;

internal sealed record FileVideoFormatInfo(
    string PixelFormat,
    bool HasAlpha,
    int BitDepth,
    VideoColorSpace ColorSpace,
    VideoTransferFunction Transfer,
    string Codec = null,
    VideoCodeRange CodeRange = VideoCodeRange.Unknown,
    VideoColorSpace YuvColorSpace = VideoColorSpace.Unknown)
{
    /// <summary>
    /// Native YUV needs an even, positive width, no alpha, 10 bits and a planar 10-bit 4:2:2 or
    /// 4:2:0 format. ColorSpace comes from the primaries and YuvColorSpace from the matrix, and
    /// they must agree: bt2020 primaries with a bt709 matrix give Rec2020 against Rec709, so that
    /// file is rejected.
    /// </summary>
    internal bool CanDecodeNativeYuv(int width) => width > 0 && (width & 1) == 0 &&
        !HasAlpha && BitDepth == 10 &&
        PixelFormat is "yuv422p10le" or "yuv420p10le" &&
        YuvColorSpace != VideoColorSpace.Unknown && ColorSpace == YuvColorSpace;
}

internal static class FileVideoFormatProbe
{
    private static readonly Lock sync = new();
    /// <summary>
    /// Keys are full paths compared case-insensitively. Length and write-time ticks are stored so
    /// that an edited file misses the cache.
    /// </summary>
    private static readonly Dictionary<string, (long Length, long Modified, FileVideoFormatInfo Value)> cache =
        new(StringComparer.OrdinalIgnoreCase);

    internal static async Task<FileVideoFormatInfo> TryProbeAsync(
        string path, string ffmpeg, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (ffmpeg == null) return null;
        var file = new FileInfo(Path.GetFullPath(path));
        long length = file.Length, modified = file.LastWriteTimeUtc.Ticks;
        lock (sync) if (cache.TryGetValue(file.FullName, out var cached) && cached.Length == length &&
            cached.Modified == modified) return cached.Value;
        FileVideoFormatInfo result = null;
        // ffprobe is first looked for beside ffmpeg; if it is not there, the ffmpeg link target is
        // resolved and its directory is tried.
        string ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");
        if (!File.Exists(ffprobe))
        {
            var fileInfo = new FileInfo(ffmpeg).ResolveLinkTarget(true);
            if (fileInfo != null) ffprobe = Path.Combine(Path.GetDirectoryName(fileInfo.FullName), "ffprobe.exe");
        }
        if (File.Exists(ffprobe))
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source fires on caller cancellation or after eight seconds, whichever
            // comes first.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                var info = new System.Diagnostics.ProcessStartInfo(ffprobe)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                foreach (string argument in new[] { "-v", "error", "-select_streams", "v:0",
                    "-show_pixel_formats", "-show_entries",
                    "stream=codec_name,pix_fmt,color_range,color_space,color_transfer,color_primaries:stream_tags=alpha_mode:pixel_format",
                    "-of", "json", path }) info.ArgumentList.Add(argument);
                using var process = System.Diagnostics.Process.Start(info) ??
                    throw new IOException("Video format probe did not start.");
                // When either token fires, the process tree is killed so that pending reads and
                // the wait can finish.
                using var registration = deadline.Token.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(true); }
                    catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                });
                // Both redirected streams are read while the process runs, so a full pipe cannot
                // stall it before it exits.
                var output = ReadBoundedAsync(process.StandardOutput, deadline.Token);
                var errors = FfmpegFileAudioReader.DrainDiagnosticsAsync(process.StandardError, _ => { }, deadline.Token);
                try
                {
                    await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
                    string json = await output.ConfigureAwait(false);
                    await errors.ConfigureAwait(false);
                    // A non-zero exit code leaves result null, and that null is still cached.
                    if (process.ExitCode == 0) result = Parse(json);
                }
                catch { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { } throw; }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        token.ThrowIfCancellationRequested();
        // At 64 entries the whole cache is dropped instead of evicting single entries.
        lock (sync) { if (cache.Count >= 64) cache.Clear(); cache[file.FullName] = (length, modified, result); }
        return result;
    }

    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken token)
    {
        // The limit is 1,048,576 characters. Going over it throws an IOException, which
        // TryProbeAsync turns into a null result.
        const int limit = 1 << 20;
        var output = new System.Text.StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false)) != 0)
        {
            if (output.Length + read > limit) throw new IOException("Video format metadata exceeded its bound.");
            output.Append(buffer, 0, read);
        }
        return output.ToString();
    }

    internal static FileVideoFormatInfo Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Only the first selected video stream (v:0) is examined.
        if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0) return null;
        var stream = streams[0];
        if (!stream.TryGetProperty("pix_fmt", out var pf)) return null;
        string format = pf.GetString();
        if (!root.TryGetProperty("pixel_formats", out var formats)) return null;
        foreach (var entry in formats.EnumerateArray())
        {
            if (entry.GetProperty("name").GetString() != format) continue;
            // The pixel-format descriptor must carry flags.alpha, or the format counts as unknown.
            if (!entry.TryGetProperty("flags", out var flags) || !flags.TryGetProperty("alpha", out var alpha)) return null;
            bool hasAlpha = alpha.GetInt32() != 0;
            // A stream tag alpha_mode of "1" forces alpha even when the pixel format has none.
            if (stream.TryGetProperty("tags", out var tags))
                foreach (var tag in tags.EnumerateObject())
                    if (tag.Name.Equals("alpha_mode", StringComparison.OrdinalIgnoreCase) &&
                        tag.Value.ToString() == "1") hasAlpha = true;
            // Depth is the largest component depth. For yuv422p10le every component is 10 bits, so
            // depth is 10.
            int depth = entry.TryGetProperty("components", out var components) && components.GetArrayLength() > 0
                ? components.EnumerateArray().Max(component => component.GetProperty("bit_depth").GetInt32()) : 0;
            if (depth <= 0) return null;
            string color = stream.TryGetProperty("color_space", out var c) ? c.GetString() : null;
            string transfer = stream.TryGetProperty("color_transfer", out var t) ? t.GetString() : null;
            string primaries = stream.TryGetProperty("color_primaries", out var p) ? p.GetString() : null;
            // Primaries decide chromaticity. When they are missing, "unknown" or "unspecified",
            // color_space is used instead.
            string chromaticity = primaries is null or "unknown" or "unspecified" ? color : primaries;
            var chromaColor = chromaticity switch { "bt709" => VideoColorSpace.Rec709,
                "bt2020" or "bt2020nc" or "bt2020c" => VideoColorSpace.Rec2020,
                "bt470bg" or "smpte170m" => VideoColorSpace.Rec601,
                "smpte432" => VideoColorSpace.DisplayP3,
                _ => VideoColorSpace.Unknown };
            var transferFunction = transfer switch { "smpte2084" => VideoTransferFunction.Pq,
                "arib-std-b67" => VideoTransferFunction.Hlg,
                "iec61966-2-1" => VideoTransferFunction.Srgb,
                "smpte170m" or "smpte240m" or "bt2020-10" or "bt2020-12" or "bt709" => VideoTransferFunction.Sdr,
                _ => VideoTransferFunction.Unknown };
            VideoColorSpace yuvColor;
            string codec = stream.TryGetProperty("codec_name", out var cn) ? cn.GetString() : null;
            var range = stream.TryGetProperty("color_range", out var rangeElement)
                ? rangeElement.GetString() switch { "tv" => VideoCodeRange.Limited,
                    "pc" => VideoCodeRange.Full,
                    _ => VideoCodeRange.Unknown } : VideoCodeRange.Unknown;
            // The matrix comes from color_space alone, and bt2020c is deliberately left Unknown
            // here.
            switch (color)
            {
                case "bt709":
                    yuvColor = VideoColorSpace.Rec709;
                    break;
                case "bt2020nc":
                    yuvColor = VideoColorSpace.Rec2020;
                    break;
                case "smpte170m" or "bt470bg":
                    yuvColor = VideoColorSpace.Rec601;
                    break;
                default:
                    yuvColor = VideoColorSpace.Unknown;
                    break;
            }
            return new FileVideoFormatInfo(format, hasAlpha, depth, chromaColor, transferFunction,
                codec, range, yuvColor);
        }
        // Without a descriptor matching pix_fmt, the format is reported as unknown.
        return null;
    }
}
