using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// Receives an RTMP publish, an SRT stream or an RTSP camera through the external FFmpeg program,
/// which writes each decoded picture as a BMP to a pipe. FFmpeg is restarted after the stream ends
/// or fails, so a listener waits for the next publisher.
/// </summary>
internal sealed class FfmpegReceiveInputSource(VideoInputDescriptor descriptor, string location, string rtspTransport, string? ffmpeg)
    : IVideoInputSource
{
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private CancellationTokenSource? stop;
    private Task? worker;

    public VideoInputDescriptor Descriptor => descriptor;
    public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");
    public event Action<VideoFrame>? FrameArrived;
    public event Action<VideoInputStatus>? StatusChanged;

    /// <summary>
    /// An RTMP receive address listens on a local IPv4 address (0.0.0.0 for all) and names an
    /// application and a stream key, such as rtmp://0.0.0.0:1935/live/camera1.
    /// </summary>
    public static void ValidateLocation(string location)
    {
        if (!Uri.TryCreate(location, UriKind.Absolute, out var uri) || uri.Scheme != "rtmp" ||
            uri.HostNameType != UriHostNameType.IPv4 || !IPAddress.TryParse(uri.Host, out _) ||
            uri.Port is < 1 or > 65535 || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Length < 2)
            throw new ArgumentException("Enter an RTMP receive address such as rtmp://0.0.0.0:1935/live/streamkey, listening on a local IPv4 address.");
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (worker is not null) return;
            string executable = FfmpegRuntime.FindExecutable(ffmpeg)
                ?? throw new InvalidOperationException("FFmpeg is required to receive this stream. Choose an FFmpeg installation in FFmpeg setup.");
            stop = new CancellationTokenSource();
            SetStatus(VideoInputState.Starting, "Starting FFmpeg receiver…");
            worker = Task.Run(() => ReceiveLoop(executable, stop.Token), CancellationToken.None);
        }
        finally { lifecycle.Release(); }
    }

    private List<string> Arguments()
    {
        // Info lines describe the streams (their pixel aspect ratio), and the level tag tells errors from them; -nostats leaves out the progress lines.
        List<string> arguments = ["-hide_banner", "-nostdin", "-nostats", "-v", "level+info"];
        if (NetworkStreamOptions.IsRtsp(location)) arguments.AddRange(["-rtsp_transport", rtspTransport]);
        else if (location.StartsWith("rtmp:", StringComparison.Ordinal)) arguments.AddRange(["-listen", "1"]);
        arguments.AddRange(["-i", SrtReceiveOptions.IsSrt(location) ? SrtReceiveOptions.Normalize(location) : location,
            "-map", "0:v:0", "-an", "-sn", "-dn", "-c:v", "bmp", "-pix_fmt", "bgra", "-f", "image2pipe", "pipe:1"]);
        return arguments;
    }

    private async Task ReceiveLoop(string executable, CancellationToken token)
    {
        long sequence = 0, started = Stopwatch.GetTimestamp();
        while (!token.IsCancellationRequested)
        {
            string diagnostics = "";
            double aspect = 1;
            try
            {
                var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (string argument in Arguments()) start.ArgumentList.Add(argument);
                using var process = Process.Start(start) ?? throw new IOException("FFmpeg did not start.");
                using var kill = token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
                // A stream line gives the pixel aspect ratio ("720x576 [SAR 16:15 DAR 4:3]"); errors give the diagnostics.
                var errors = FfmpegFileAudioReader.DrainDiagnosticsAsync(process.StandardError, line =>
                {
                    if (Regex.Match(line, @"\[SAR (\d+):(\d+) ") is { Success: true } sar)
                        aspect = double.Parse(sar.Groups[1].Value, CultureInfo.InvariantCulture) / double.Parse(sar.Groups[2].Value, CultureInfo.InvariantCulture);
                    else if (Regex.Match(line, @"^(.*?)\[(?:error|fatal|panic)\] (.*)") is { Success: true } error) diagnostics = error.Groups[1].Value + error.Groups[2].Value;
                }, token);
                SetStatus(VideoInputState.Starting, "Waiting for the stream…");
                Stream output = process.StandardOutput.BaseStream;
                byte[] header = new byte[6];
                // Each picture is a BMP whose file size is stored after its two-byte signature.
                while (await output.ReadAtLeastAsync(header, header.Length, false, token).ConfigureAwait(false) == header.Length)
                {
                    int size = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(2));
                    if (header[0] != 'B' || header[1] != 'M' || size is < 54 or > 512 * 1024 * 1024)
                        throw new InvalidDataException("FFmpeg wrote an invalid picture.");
                    byte[] picture = new byte[size];
                    header.CopyTo(picture, 0);
                    await output.ReadExactlyAsync(picture.AsMemory(header.Length), token).ConfigureAwait(false);
                    using Mat decoded = Cv2.ImDecode(picture, ImreadModes.Unchanged);
                    if (decoded.Empty()) throw new InvalidDataException("FFmpeg wrote a picture that could not be decoded.");
                    using Mat bgra = new();
                    OpenCvInputSource.ConvertToBgra(decoded, bgra);
                    var frame = OpenCvInputSource.CopyFrame(bgra, ++sequence, Stopwatch.GetElapsedTime(started), aspect, 0);
                    SetStatus(VideoInputState.Running, $"Receiving video · {frame.Width} × {frame.Height}");
                    if (FrameArrived is { } arrived) arrived(frame); else frame.Dispose();
                }
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                await errors.ConfigureAwait(false);
                SetStatus(VideoInputState.Connected, "The stream ended. " + diagnostics + " Waiting for it to resume…");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                SetStatus(VideoInputState.Connected, error.Message + " " + diagnostics + " Retrying…");
            }
            try { await Task.Delay(1000, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (worker is null) return;
            await stop!.CancelAsync().ConfigureAwait(false);
            await worker.ConfigureAwait(false);
            worker = null;
            stop.Dispose();
            stop = null;
            SetStatus(VideoInputState.Stopped, "Stopped");
        }
        finally { lifecycle.Release(); }
    }

    private void SetStatus(VideoInputState state, string message)
    {
        if (Status.State == state && Status.Message == message) return;
        Status = new(state, message);
        StatusChanged?.Invoke(Status);
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
