using System.Diagnostics;

namespace BroadcastMonitor.CommonInputs;

/// <summary>Result of checking an FFmpeg executable for one input protocol.</summary>
public sealed record FfmpegAvailability(bool IsCompatible, string? Executable, string Version, string Message);

/// <summary>Finds the external FFmpeg program and checks which input protocols it supports.</summary>
public static class FfmpegRuntime
{
    private static readonly string ProgramName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
    private static string? preferred;

    /// <summary>The FFmpeg chosen in FFmpeg setup when it still exists, otherwise the one found on the PATH.</summary>
    public static string? PreferredExecutable
    {
        get => FindExecutable(Volatile.Read(ref preferred));
        set => Volatile.Write(ref preferred, value);
    }

    /// <summary>
    /// An existing preferred file wins; then FFmpeg beside the application; then the first one on the
    /// PATH. Returns null when none is installed.
    /// </summary>
    public static string? FindExecutable(string? preferredExecutable = null)
    {
        if (!string.IsNullOrWhiteSpace(preferredExecutable) && File.Exists(preferredExecutable))
            return Path.GetFullPath(preferredExecutable);
        IEnumerable<string> folders = [AppContext.BaseDirectory,
            .. (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)];
        return folders.Select(folder => Path.Combine(folder.Trim('"'), ProgramName)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Reads the version and input protocols (for RTSP, demuxers) of the executable. A missing protocol is compatible only
    /// when the caller does not need FFmpeg to receive it.
    /// </summary>
    public static async Task<FfmpegAvailability> CheckAsync(string protocol, string? executable, bool requireReceiver, CancellationToken token)
    {
        string? found = FindExecutable(executable);
        if (found is null)
            return new(false, null, "", "FFmpeg is not installed. Choose an FFmpeg installation in FFmpeg setup.");
        string version, protocols, demuxers = "";
        try
        {
            version = (await RunAsync(found, ["-hide_banner", "-version"], token).ConfigureAwait(false))
                .Split('\n', 2)[0].Trim();
            protocols = await RunAsync(found, ["-hide_banner", "-protocols"], token).ConfigureAwait(false);
            // RTSP is not a protocol but a demuxer (" D  rtsp  RTSP input"); RTSPS is that demuxer over TLS.
            if (protocol is "rtsp" or "rtsps") demuxers = await RunAsync(found, ["-hide_banner", "-demuxers"], token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return new(false, found, "", "FFmpeg could not be started: " + error.Message);
        }
        // The listing has an "Input:" section followed by an "Output:" section, one protocol per line.
        var input = protocols.Split('\n').Select(line => line.Trim())
            .SkipWhile(line => line != "Input:").Skip(1).TakeWhile(line => line != "Output:").ToHashSet(StringComparer.Ordinal);
        bool supported = string.IsNullOrEmpty(protocol) || (protocol is "rtsp" or "rtsps"
            ? demuxers.Split('\n').Any(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [_, "rtsp", ..]) && (protocol == "rtsp" || input.Contains("tls"))
            : input.Contains(protocol));
        return new(supported || !requireReceiver, found, version, supported
            ? version
            : $"{version} cannot receive {protocol.ToUpperInvariant()}. Choose an FFmpeg build with {protocol} input support.");
    }

    /// <summary>Returns the executable to use for the protocol, or throws with the reason it cannot be used.</summary>
    public static async Task<string> RequireProtocolAsync(string protocol, string? executable, CancellationToken token)
    {
        var availability = await CheckAsync(protocol, executable, true, token).ConfigureAwait(false);
        return availability.IsCompatible ? availability.Executable! : throw new InvalidOperationException(availability.Message);
    }

    private static async Task<string> RunAsync(string executable, IEnumerable<string> arguments, CancellationToken token)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("FFmpeg did not start.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        using var kill = deadline.Token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        var errors = FfmpegFileAudioReader.DrainDiagnosticsAsync(process.StandardError, _ => { }, deadline.Token);
        string output = await process.StandardOutput.ReadToEndAsync(deadline.Token).ConfigureAwait(false);
        await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        await errors.ConfigureAwait(false);
        if (process.ExitCode != 0) throw new IOException($"FFmpeg exited with code {process.ExitCode}.");
        return output;
    }
}
