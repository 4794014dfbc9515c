using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// Decodes one audio track of a file through the external FFmpeg program, which writes 32-bit
/// float WAV to a pipe. Seeking restarts FFmpeg at the new time.
/// </summary>
internal sealed partial class FfmpegFileAudioReader : IMediaFileAudioReader
{
    private const int BufferFrames = 4096;
    private readonly string executable, path;
    private readonly int track;
    private readonly CancellationToken cancellation;
    private Process? process;
    private Stream? output;
    private uint channelMask;
    private long position;

    private FfmpegFileAudioReader(string executable, string path, int track, TimeSpan duration, CancellationToken cancellation)
    {
        this.executable = executable;
        this.path = path;
        this.track = track;
        this.cancellation = cancellation;
        Duration = duration;
        Start(TimeSpan.Zero);
    }

    public int Channels { get; private set; }
    public int SampleRate { get; private set; }
    public TimeSpan Duration { get; }

    /// <summary>Returns null when FFmpeg is not installed, the file has no such track or it does not decode.</summary>
    public static IMediaFileAudioReader? TryOpen(string path, CancellationToken cancellationToken = default, int track = 0)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (FfmpegRuntime.FindExecutable(FfmpegRuntime.PreferredExecutable) is not { } executable) return null;
        try
        {
            var (tracks, duration) = Probe(executable, path, cancellationToken);
            return track < 0 || track >= tracks ? null : new FfmpegFileAudioReader(executable, path, track, duration, cancellationToken);
        }
        catch (Exception error) when (MediaFileAudioReader.IsDecoderFailure(error)) { return null; }
    }

    public static int CountAudioTracks(string path, CancellationToken cancellationToken = default) =>
        FfmpegRuntime.FindExecutable(FfmpegRuntime.PreferredExecutable) is { } executable ? Probe(executable, path, cancellationToken).Tracks : 0;

    /// <summary>Reads an FFmpeg diagnostic stream line by line until it ends, so the process never blocks on a full pipe.</summary>
    internal static async Task DrainDiagnosticsAsync(StreamReader reader, Action<string> line, CancellationToken token)
    {
        try
        {
            while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } text) line(text);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (IOException) { }
    }

    /// <summary>
    /// FFmpeg prints the inputs it opened to its diagnostics: one "Stream #0:N…: Audio:" line per
    /// audio track and "Duration: hh:mm:ss.cc".
    /// </summary>
    private static (int Tracks, TimeSpan Duration) Probe(string executable, string path, CancellationToken token)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The media file does not exist.", path);
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string argument in new[] { "-hide_banner", "-nostdin", "-i", path }) start.ArgumentList.Add(argument);
        using var probe = Process.Start(start) ?? throw new IOException("FFmpeg did not start.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        using var kill = deadline.Token.Register(() => { try { probe.Kill(true); } catch (InvalidOperationException) { } });
        int tracks = 0;
        TimeSpan duration = TimeSpan.Zero;
        DrainDiagnosticsAsync(probe.StandardError, line =>
        {
            if (StreamLine().IsMatch(line)) tracks++;
            else if (DurationLine().Match(line) is { Success: true } match &&
                TimeSpan.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var parsed)) duration = parsed;
        }, deadline.Token).GetAwaiter().GetResult();
        probe.WaitForExit();
        token.ThrowIfCancellationRequested();
        return (tracks, duration);
    }

    [GeneratedRegex(@"^\s*Stream #0:\d+.*: Audio: ")]
    private static partial Regex StreamLine();

    [GeneratedRegex(@"^\s*Duration: (\d+:\d\d:\d\d(?:\.\d+)?)")]
    private static partial Regex DurationLine();

    private void Start(TimeSpan at)
    {
        Stop();
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { "-hide_banner", "-nostdin", "-v", "error", "-ss", at.TotalSeconds.ToString("R", CultureInfo.InvariantCulture),
            "-i", path, "-map", "0:a:" + track, "-vn", "-sn", "-dn", "-c:a", "pcm_f32le", "-f", "wav", "pipe:1" })
            start.ArgumentList.Add(argument);
        process = Process.Start(start) ?? throw new IOException("FFmpeg did not start.");
        _ = DrainDiagnosticsAsync(process.StandardError, _ => { }, cancellation);
        output = process.StandardOutput.BaseStream;
        ReadHeader(output);
        position = (long)Math.Round(at.TotalSeconds * SampleRate);
    }

    /// <summary>
    /// Reads the RIFF chunks up to "data". The fmt chunk gives channels and rate, and, in its
    /// extensible form, the speaker mask. FFmpeg writes unknown sizes on a pipe, so data is read to
    /// the end.
    /// </summary>
    private void ReadHeader(Stream stream)
    {
        Span<byte> header = stackalloc byte[12];
        stream.ReadExactly(header);
        if (!header[..4].SequenceEqual("RIFF"u8) || !header[8..].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("FFmpeg did not produce WAV audio.");
        Span<byte> chunk = stackalloc byte[8];
        while (true)
        {
            stream.ReadExactly(chunk);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            if (chunk[..4].SequenceEqual("data"u8)) break;
            if (size > 65536) throw new InvalidDataException("FFmpeg wrote an invalid WAV header.");
            byte[] body = new byte[size + (size & 1)];
            stream.ReadExactly(body);
            if (!chunk[..4].SequenceEqual("fmt "u8)) continue;
            Channels = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2));
            SampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(4));
            channelMask = size >= 24 ? BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(20)) : 0;
        }
        if (Channels is < 1 or > 64 || SampleRate is < 8000 or > 384000)
            throw new NotSupportedException("The file audio format is not supported.");
    }

    public void PublishUntil(TimeSpan fileTime, Action<AudioPacket> publish)
    {
        long target = Math.Max(0, (long)Math.Round(fileTime.TotalSeconds * SampleRate));
        byte[] bytes = new byte[BufferFrames * Channels * sizeof(float)];
        while (position < target && output is not null)
        {
            int frames = (int)Math.Min(BufferFrames, target - position);
            int wanted = frames * Channels * sizeof(float);
            int read = output.ReadAtLeast(bytes.AsSpan(0, wanted), wanted, throwOnEndOfStream: false);
            // A partial frame at the end of the stream is dropped; zero whole frames is the end.
            int samples = read / (Channels * sizeof(float)) * Channels;
            if (samples == 0) break;
            double[] decoded = new double[samples];
            for (int index = 0; index < samples; index++)
            {
                float sample = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(index * sizeof(float)));
                decoded[index] = float.IsFinite(sample) ? sample : 0;
            }
            publish(AudioPacket.FromOwnedSamples(decoded, Channels, SampleRate,
                channelMask, TimeSpan.FromSeconds((double)position / SampleRate)));
            position += samples / Channels;
        }
    }

    public void Rewind() => Seek(TimeSpan.Zero);

    public void Seek(TimeSpan fileTime) => Start(fileTime < TimeSpan.Zero ? TimeSpan.Zero : fileTime);

    private void Stop()
    {
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        process.Dispose();
        process = null;
        output = null;
    }

    public void Dispose() => Stop();
}
