/*
 * Runs an external FFmpeg executable to list its encoders, muxers, pixel formats and extensions,
 * and records live video and audio from a shared frame source into a file. Each discovery method
 * starts a short probe process through Probe and parses the text it prints, and Identifier screens
 * every name that is later passed back as an argument. RecordAsync validates the settings, checks
 * the container against ContainersAsync, and reads the first frame and the latest audio packet. It
 * then builds an FFmpeg command that reads raw video and f64le audio from two named pipes, and
 * runs a Preflight encode into a temporary folder before the real encoder starts. A video loop and
 * a background audio task feed the pipes, paced against one stopwatch and sharing the frame count,
 * and a fixed shutdown order closes the pipes, waits for the encoder and reports the first
 * failure.
 */
using System.Diagnostics;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using BroadcastMonitor.Core;
using System.IO;

namespace BroadcastMonitor.Scopes;

public static class RecorderEncoding
{
    public static Func<string?> FindExecutable { get; set; } = () => "ffmpeg.exe";

    /// <summary>
    /// Returns the video encoders, with hardware ones test-initialised, and the audio encoder ids.
    /// Audio ids start with the synthetic "pcm" entry when it applies; Distinct removes a repeated
    /// id. Passing includeVideo false skips video parsing and every hardware probe.
    /// </summary>
    public static async Task<(RecorderCodec[] VideoCodecs, string[] AudioCodecs)> DiscoverAsync(
        string executable,
        CancellationToken token,
        bool includeVideo = true)
    {
        string listing = await Probe(executable, ["-hide_banner", "-encoders"], token);

        // Encoder rows begin with a six-character flag column, so header and separator lines fall
        // out here.
        IEnumerable<string[]> rows = listing.Split('\n')
            .Select(line => line.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length > 1 && parts[0].Length == 6);

        HashSet<string> installed = rows.Select(parts => parts[1]).ToHashSet(StringComparer.Ordinal);
        // "pcm" is offered only when all three little-endian PCM encoders exist, because
        // RecordAsync maps the bit depth 16, 24 or 32 onto pcm_s16le, pcm_s24le or pcm_s32le.
        string[] pcm = new[] { "pcm_s16le", "pcm_s24le", "pcm_s32le" }.All(installed.Contains)
            ? ["pcm"] : [];

        // Each hardware encoder is tried by encoding a single 1920x1080 lavfi colour frame to the
        // null muxer; a non-zero exit from Probe marks it unavailable.
        RecorderCodec[] video = await CheckHardwareAsync(includeVideo ? ParseEncoders(listing, 'V') : [],
            codec => Probe(executable,
            ["-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=size=1920x1080:rate=30",
                "-frames:v", "1", "-an", "-c:v", codec, "-f", "null", "-"], token),
            token);

        return (video,
            pcm.Concat(ParseEncoders(listing, 'A').Select(codec => codec.Id)).Distinct().ToArray());
    }

    /// <summary>
    /// Splits each line into at most three fields: the flag column, the id and the free-text
    /// description. The first flag character must equal type ('V' or 'A'). Legend lines such as "
    /// V..... = Video" are rejected because "=" fails Identifier. A codec counts as hardware when
    /// its id contains any listed marker, compared without case. Results are ordered by
    /// CodecPriority and then by display name.
    /// </summary>
    internal static RecorderCodec[] ParseEncoders(string listing, char type)
    {
        return listing.Split('\n').Select(line => line.Split(default(char[]), 3,
                StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 3 && parts[0].Length == 6 &&
                parts[0][0] == type && Identifier(parts[1]))
            .Select(parts => new RecorderCodec(parts[1], parts[2].Trim() + " [" + parts[1] + "]",
                new[] { "nvenc", "qsv", "amf", "vaapi", "videotoolbox", "v4l2m2m", "omx",
                    "rkmpp", "vulkan", "d3d12", "mediafoundation", "_mf" }.Any(marker =>
                    parts[1].Contains(marker, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(codec => CodecPriority(codec.Id)).ThenBy(codec => codec.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Ranks well-known encoder ids by their position in the family list. Unknown ids get
    /// families.Length and so sort after every listed family.
    /// </summary>
    internal static int CodecPriority(string id)
    {
        string[] families = ["libx264", "h264", "libx265", "hevc", "libsvtav1", "libaom-av1",
            "av1", "prores_ks", "prores", "ffv1", "dnxhd", "libvpx-vp9", "mpeg4", "mpeg2video",
            "mjpeg", "pcm", "aac", "flac", "libopus", "libmp3lame", "ac3", "eac3"];
        int index = Array.IndexOf(families, id);
        // An id with an underscore falls back to the text before its first underscore. For example
        // "h264_nvenc" is not listed, so it takes the rank of "h264" (1).
        if (index < 0 && id.Contains('_')) index = Array.IndexOf(families, id.Split('_')[0]);
        return index >= 0 ? index : families.Length;
    }

    /// <summary>
    /// Walks the codecs in order and returns a new array of the same length. Software codecs pass
    /// through unchanged. A hardware codec whose probe throws is copied with Available false and
    /// the error text. When the token is cancelled, the exception filter lets the failure propagate
    /// instead of marking the codec.
    /// </summary>
    internal static async Task<RecorderCodec[]> CheckHardwareAsync(RecorderCodec[] codecs,
        Func<string, Task> probe, CancellationToken token)
    {
        List<RecorderCodec> checkedCodecs = new();
        foreach (RecorderCodec codec in codecs)
        {
            // Checked before each probe so a cancelled discovery stops between processes.
            token.ThrowIfCancellationRequested();
            RecorderCodec result = codec;
            if (codec.Hardware)
            {
                try { await probe(codec.Id); }
                catch (Exception exception) when (!token.IsCancellationRequested)
                {
                    result = codec with { Available = false, AvailabilityDetail =
                        "Hardware encoder could not initialize on this computer: " + exception.Message };
                }
            }
            checkedCodecs.Add(result);
        }
        return checkedCodecs.ToArray();
    }

    /// <summary>
    /// Accepts non-empty ASCII text that starts with a letter or digit and otherwise holds only
    /// letters, digits, '-' and '_'. The first-character rule means a value can never start with
    /// '-' and be read as an FFmpeg option.
    /// </summary>
    internal static bool Identifier(string text) =>
        !string.IsNullOrWhiteSpace(text) &&
        char.IsAsciiLetterOrDigit(text[0]) &&
        text.All(character => char.IsAsciiLetterOrDigit(character) ||
            character == '-' || character == '_');

    /// <summary>
    /// Rejects the named muxer ids outright on top of the Identifier check.
    /// </summary>
    internal static bool FileContainer(string id)
    {
        return Identifier(id) && id is not ("null" or "fifo" or "dash" or "rtsp" or "whip" or "hash" or "tee" or
            "hls" or "rtp" or "sap" or "md5" or "crc" or "segment" or "stream_segment" or
            "ssegment" or "framemd5" or "framecrc" or "image2" or "image2pipe" or "webm_chunk" or
            "rtp_mpegts" or "ffmetadata" or "framehash" or "uncodedframecrc");
    }

    /// <summary>
    /// Keeps muxer rows whose flag column contains 'E' and no 'd'; in FFmpeg's legend 'd' marks a
    /// device. The legend line ".E = Muxing supported" drops out because "=" fails Identifier.
    /// Common containers come first in a fixed order starting with matroska, then rows are ordered
    /// by description and finally by id.
    /// </summary>
    public static async Task<RecorderContainer[]> ContainersAsync(string executable, CancellationToken token)
    {
        string listing = await Probe(executable, ["-hide_banner", "-muxers"], token);
        return listing.Split('\n')
            .Select(line => line.Split(default(char[]), 3, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 3 && parts[0].Contains('E') && !parts[0].Contains('d') &&
                FileContainer(parts[1]))
            .Select(parts => new RecorderContainer(parts[1], parts[2].Trim()))
            .OrderBy(format => format.Id switch { "matroska" => 0, "mp4" => 1, "mov" => 2,
                "webm" => 3, "avi" => 4, "mpegts" => 5, "mxf" => 6, _ => 7 })
            .ThenBy(format => format.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(format => format.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The result always starts with "auto". An id that fails Identifier returns only "auto"
    /// without running FFmpeg. When the encoder help has no "Supported pixel formats:" line, "auto"
    /// is the only entry.
    /// </summary>
    public static async Task<string[]> PixelFormatsAsync(string executable, string codec, CancellationToken token)
    {
        if (!Identifier(codec)) return ["auto"];
        string? supported = (await Probe(executable, ["-hide_banner", "-h", "encoder=" + codec],
                token))
            .Split('\n').FirstOrDefault(line =>
                line.TrimStart().StartsWith("Supported pixel formats:", StringComparison.Ordinal));
        return new[] { "auto" }.Concat((supported
                ?.Split(':', 2)[1].Split(default(char[]), StringSplitOptions.RemoveEmptyEntries) ?? [])
            .Where(Identifier)).Distinct().ToArray();
    }

    /// <summary>
    /// Reads the "Common extensions:" line of the muxer help. For a value of "mkv." the trailing
    /// period is trimmed and the comma split yields ["mkv"]. With no such line the result is empty.
    /// </summary>
    public static async Task<string[]> ExtensionsAsync(string executable, string container, CancellationToken token)
    {
        if (!Identifier(container)) throw new ArgumentException("Choose an output format.");
        string info = await Probe(executable,
            ["-hide_banner", "-h", "muxer=" + container], token);
        return (info.Split('\n').FirstOrDefault(value => value.TrimStart()
                .StartsWith("Common extensions:", StringComparison.Ordinal))
            ?.Split(':', 2)[1].Trim().TrimEnd('.') ?? "").Split(',',
            StringSplitOptions.RemoveEmptyEntries).Where(Identifier).ToArray();
    }

    /// <summary>
    /// Runs FFmpeg once and returns its standard output. A non-zero exit throws
    /// InvalidOperationException carrying standard error. The linked source adds an eight-second
    /// limit to the caller's token.
    /// </summary>
    private static async Task<string> Probe(string executable, string[] arguments, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using Process process = new() { StartInfo = StartInfo(executable, arguments) };
        process.Start();
        // On timeout or caller cancellation the whole process tree is killed, so the waits below
        // finish. The catch covers a process that has already exited.
        using var _ = timeout.Token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        // Both streams are read concurrently while waiting for exit, so a process that fills one
        // redirected pipe cannot stall on it.
        Task<string> output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        Task<string> error = process.StandardError.ReadToEndAsync(timeout.Token);
        // Timeout and caller cancellation both surface here as OperationCanceledException.
        // Preflight uses the caller's token to tell the two apart.
        await process.WaitForExitAsync(timeout.Token);
        string result = await output;
        string diagnostics = await error;
        if (process.ExitCode != 0) throw new InvalidOperationException(diagnostics);
        return result;
    }

    /// <summary>
    /// Each argument goes into ArgumentList separately, so no quoting has to be built by hand; no
    /// shell or console window is used.
    /// </summary>
    private static ProcessStartInfo StartInfo(string executable, IEnumerable<string> arguments)
    {
        ProcessStartInfo start = new(executable) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Every field must pass in a single expression. Width and height must be both zero (keep the
    /// source size) or both non-zero, and each must stay within 7680 × 4320. The sample rate is
    /// either 0 (inherit from the source) or 8000–384000. The bit depth must be 16, 24 or 32, and
    /// FLAC cannot take 32.
    /// </summary>
    public static void Validate(RecorderSettings settings)
    {
        bool ok = Identifier(settings.VideoCodec) && FileContainer(settings.Container) &&
            Identifier(settings.PixelFormat) &&
            settings.Mode is "Encoder default" or "Average bitrate" or "Constrained bitrate" &&
            settings.BitRate is >= 100 and <= 500_000 &&
            settings.Width is >= 0 and <= 7680 && settings.Height is >= 0 and <= 4320 &&
            settings.Width == 0 == (settings.Height == 0) &&
            Identifier(settings.AudioCodec) &&
            (settings.SampleRate == 0 || settings.SampleRate is >= 8000 and <= 384000) &&
            settings.BitDepth is 16 or 24 or 32 &&
            !(settings.AudioCodec == "flac" && settings.BitDepth == 32);
        if (!ok)
            throw new ArgumentException("Choose an available codec, 100–500000 kb/s, even " +
                "dimensions up to 7680 × 4320 (both zero for source size), and a supported audio " +
                "format. FLAC supports 16/24-bit.");
    }

    /// <summary>
    /// The order is fixed: validate, confirm the container, inspect the first frame and audio,
    /// build arguments, run the preflight test encode, then start the encoder and stream until stop
    /// is cancelled. The first failure is rethrown only after the encoder has exited.
    /// </summary>
    public static async Task RecordAsync(
        string executable,
        string path,
        RecorderSettings settings,
        SharedFrameSource source,
        CancellationToken stop,
        SharedFrameSource? audioSource = null,
        bool useSeparateAudio = false,
        Action? firstFrameWritten = null)
    {
        Validate(settings);
        if (!(await ContainersAsync(executable, stop))
                .Any(format => format.Id == settings.Container))
            throw new InvalidOperationException("Choose an installed single-file recording container.");

        using VideoFrame? first = source.AcquireInterpretedInput();
        // The first frame fixes the raw input size, pixel format, frame rate and colour tags for
        // the whole recording. Later frames that differ stop the recording.
        if (first is not { HasSignal: true }) throw new InvalidOperationException("Wait for a video signal before recording.");
        RecorderVideoInput captured = new(first);
        string[] pixelFormats = await PixelFormatsAsync(executable, settings.VideoCodec, stop);
        // With "auto", a concrete output pixel format is chosen from the encoder's list, taking
        // the captured format and any alpha channel into account.
        if (settings.PixelFormat == "auto")
            settings = settings with { PixelFormat = RecorderVideoInput.ChooseOutput(captured.Format,
                pixelFormats, first.AlphaMode != VideoAlphaMode.Opaque) };
        int width = first.Width;
        int height = first.Height;

        // Audio comes from the video source itself unless a separate source is requested. Without
        // any hub the recording still gets a silent track when an audio codec is chosen.
        AudioFrameHub? inputAudio = (useSeparateAudio ? audioSource : source)?.Audio;
        // Only the newest packet already held is looked at, to learn the incoming rate, channel
        // count and mask. Without one, the defaults are 48000 Hz and two channels.
        AudioRead? audio = inputAudio?.ReadAfter(0).LastOrDefault();
        int inputRate = audio?.Packet.SampleRate ?? 48000;
        if (settings.SampleRate == 0) settings = settings with { SampleRate = inputRate };
        int inputChannels = settings.PreserveChannels ? audio?.Packet.Channels ?? 2 : 2;
        // Without PreserveChannels the input is forced to two channels with mask 3, the left and
        // right bits. With it, a missing packet gives mask 0, which later selects
        // -guess_layout_max instead of an explicit layout.
        uint inputMask = settings.PreserveChannels ? audio is not null ? audio.Packet.ChannelMask : 0 : 3;
        // Bytes per interleaved sample frame of doubles; for stereo that is 2 × 8 = 16.
        int audioBlock = inputChannels * sizeof(double);
        if (settings.AudioCodec == "flac" && inputChannels > 8)
            throw new InvalidOperationException("FLAC supports up to eight channels. Choose PCM to preserve this source's channels.");
        long inheritedAudioSequence = audio?.Sequence ?? 0;

        // A zero or negative rate falls back to 30 frames per second. Non-finite rates and rates
        // above 240 are refused.
        double fps = first.FramesPerSecond > 0 ? first.FramesPerSecond : 30;
        if (!double.IsFinite(fps) || fps > 240) throw new InvalidOperationException("Unsupported source frame rate.");

        // A random suffix keeps concurrent recordings from colliding on pipe names. Each pipe
        // accepts one client, the encoder.
        string endpoint = "BroadcastMonitor-record-" + Guid.NewGuid().ToString("N");
        string audioEndpoint = endpoint + "-audio";
        using NamedPipeServerStream video = new(endpoint, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using NamedPipeServerStream auxiliary = new(audioEndpoint, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // -n refuses to overwrite an existing file. The tiny probe and analyse limits let FFmpeg
        // start reading the raw pipe at once, since its format is fully declared here. "R"
        // formatting keeps the exact frame rate.
        List<string> args = ["-hide_banner", "-loglevel",
            SignalPathTrace.Enabled ? "verbose" : "error",
            "-nostdin",
            "-n", "-thread_queue_size", "8",
            "-probesize", "32", "-analyzeduration", "1", "-nofind_stream_info", "-fpsprobesize", "0",
            "-f", "rawvideo", "-pixel_format", captured.Format,
            "-video_size", $"{width}x{height}", "-framerate",
            fps.ToString("R", CultureInfo.InvariantCulture)];
        bool inputYuv = RecorderEncoding.IsYuv(captured.Format);
        string inputRange = RecorderEncoding.RangeArgument(first.CodeRange, inputYuv);
        args.AddRange(RecorderEncoding.ColorArguments(first, inputYuv, inputRange));
        args.AddRange(["-i", @"\\.\pipe\" + endpoint]);
        bool hasAudio = settings.AudioCodec != "None";
        if (hasAudio) args.AddRange(["-thread_queue_size", "64", "-probesize", "32", "-analyzeduration", "1", "-nofind_stream_info",
            "-f", "f64le", "-ar", inputRate.ToString(CultureInfo.InvariantCulture), "-ac", inputChannels.ToString(CultureInfo.InvariantCulture)]);
        // An explicit hex mask tells FFmpeg the speaker layout, for example 0x3 for stereo. With
        // no known mask, layout guessing is switched off.
        if (hasAudio && inputMask != 0) args.AddRange(["-channel_layout", "0x" + inputMask.ToString("X", CultureInfo.InvariantCulture)]);
        else if (hasAudio) args.AddRange(["-guess_layout_max", "0"]);
        if (hasAudio) args.AddRange(["-i", @"\\.\pipe\" + audioEndpoint]);

        args.AddRange(["-map", "0:v:0", "-c:v", settings.VideoCodec]);
        if (settings.PixelFormat != "auto") args.AddRange(["-pix_fmt", settings.PixelFormat]);
        if (settings.VideoCodec == "ffv1" && settings.PixelFormat.Contains("f32", StringComparison.Ordinal))
            args.AddRange(["-level", "4", "-strict", "-2"]);
        // Bit rates are in kb/s. Constrained mode also caps the peak at the same rate with a
        // buffer of twice that size; 8000 gives -maxrate 8000k and -bufsize 16000k.
        if (settings.Mode != "Encoder default") args.AddRange(["-b:v", settings.BitRate + "k"]);
        if (settings.VideoCodec is "libx264" or "libx265") args.AddRange(["-preset", "veryfast", "-tune", "zerolatency"]);
        if (settings.Mode == "Constrained bitrate")
            args.AddRange(["-maxrate", settings.BitRate + "k", "-bufsize", settings.BitRate * 2 + "k"]);

        bool requestedYuv = settings.PixelFormat != "auto";
        bool outputYuv = requestedYuv && RecorderEncoding.IsYuv(settings.PixelFormat);
        // No range is forced when the pixel format is "auto". yuvj formats are full range. Staying
        // in the same YUV or RGB family keeps the input range. Crossing families uses the default
        // range of the output family: tv for YUV, pc for RGB.
        string? outputRange = !requestedYuv ? null :
            settings.PixelFormat.StartsWith("yuvj", StringComparison.Ordinal) ? "pc" :
            inputYuv == outputYuv ? inputRange : RecorderEncoding.RangeArgument(VideoCodeRange.Unknown, outputYuv);
        // Scaling to an explicit size writes square pixels. Otherwise the source pixel aspect
        // ratio is carried over.
        string filter = "setsar=" + (settings.Width > 0 ? "1" :
            first.PixelAspectRatio.ToString("R", CultureInfo.InvariantCulture));
        // With "auto", only a resize is added. A chosen pixel format adds a scale filter when
        // resizing, when crossing YUV/RGB, or when the range must change.
        if (!requestedYuv && settings.Width > 0)
            filter = $"scale={settings.Width}:{settings.Height},{filter}";
        else if (requestedYuv && (settings.Width > 0 || inputYuv != outputYuv || inputRange != outputRange))
        {
            // FFmpeg's software pipeline performs YUV/RGB matrix, transfer and range work in 32-bit float.
            // High-bit-depth RGB can quantise within 0.5 LSB at the limited range endpoints; 16-bit
            // integer math falsely crushes legal black to code 3 before a limited-range YUV conversion
            // clips it back to 4.
            string scaleWidth = settings.Width <= 0 ? "iw" : settings.Width.ToString(CultureInfo.InvariantCulture);
            string scaleHeight = settings.Height <= 0 ? "ih" : settings.Height.ToString(CultureInfo.InvariantCulture);
            // A colour matrix is passed only when the conversion crosses YUV/RGB and the colour
            // space is known. It is applied to the YUV side: the input when the input is YUV,
            // otherwise the output.
            string matrix = first.ColorSpace == VideoColorSpace.Unknown || inputYuv == outputYuv ? "" :
                (inputYuv ? ":in_color_matrix=" : ":out_color_matrix=") + RecorderEncoding.Matrix(first.ColorSpace);
            // Legal-range RGB going to YUV is first expanded to full range with lutrgb, and the
            // scaler is then told the input is already pc.
            bool direct10BitLegalRange = !inputYuv && outputYuv && inputRange == "tv";
            string scaleInputRange = direct10BitLegalRange ? "pc" : inputRange;
            filter = $"scale={scaleWidth}:{scaleHeight}:in_range={scaleInputRange}:out_range={outputRange}{matrix}," + filter;
            if (direct10BitLegalRange)
            {
                // This exact finite expression performs FFmpeg's linear 10-bit TV/PC code conversion
                // in 32-bit float rather than performing a second range transition.
                string alpha = first.AlphaMode == VideoAlphaMode.Opaque ? "gbrp16le" : "gbrap16le";
                // Maps 16-bit codes 4096 (10-bit 64) to 0 and 60160 (10-bit 940) to 65535, since
                // (60160 − 4096) × 65535 / 56064 = 65535.
                const string expression = "(val-4096)*65535/56064";
                filter = $"format={alpha},lutrgb=r={expression}:g={expression}:b={expression}," + filter;
            }
        }
        args.AddRange(["-vf", filter]);
        // Output colour tags use the final range. With "auto", yuv is null, so no -colorspace is
        // written.
        args.AddRange(RecorderEncoding.ColorArguments(first, requestedYuv ?
            RecorderEncoding.IsYuv(settings.PixelFormat) : null, outputRange));

        if (hasAudio)
        {
            // "pcm" becomes a concrete encoder from the bit depth, for example 24 gives pcm_s24le.
            args.AddRange(["-map", "1:a:0", "-c:a", settings.AudioCodec == "pcm"
                    ? "pcm_s" + settings.BitDepth + "le" : settings.AudioCodec,
                "-ar", settings.SampleRate.ToString(CultureInfo.InvariantCulture)]);
            // 24-bit audio is carried in s32 samples. FLAC then records the real depth through
            // -bits_per_raw_sample.
            if (settings.AudioCodec is "pcm" or "flac")
                args.AddRange(["-sample_fmt", settings.BitDepth == 16 ? "s16" : "s32"]);
            if (settings.AudioCodec == "flac")
                args.AddRange(["-bits_per_raw_sample", settings.BitDepth.ToString(CultureInfo.InvariantCulture)]);
        }
        args.AddRange(["-f", settings.Container, path]);
        // Only the output section from the first "-map" onward is reused; the spread creates a new
        // array, so the preflight can change its final path without touching args.
        await Preflight(executable, [.. args.Skip(args.IndexOf("-map"))], width, height, fps,
            inputRate, inputChannels, inputMask, hasAudio, stop);

        // Re-read after the preflight so the buffer receives the newest sequence present just
        // before the encoder starts.
        inheritedAudioSequence = inputAudio?.ReadAfter(0).LastOrDefault()?.Sequence ?? 0;
        using AudioFrameHub? silentAudio = hasAudio && inputAudio is null ? new AudioFrameHub() : null;
        await using RecorderAudioBuffer? audioBuffer = hasAudio ? new RecorderAudioBuffer(
            inputAudio ?? silentAudio!, inheritedAudioSequence, stop) : null;
        using Process encoder = new() { StartInfo = StartInfo(executable, args) };
        encoder.Start();
        string error = "";
        // Drains standard error so the encoder never blocks on it. The text is forwarded to the
        // trace, and only the last 8192 characters are kept for the failure message.
        Task errors = Task.Run(async () =>
        {
            char[] buffer = new char[2048];
            int count;
            while ((count = await encoder.StandardError.ReadAsync(buffer.AsMemory(), default)) > 0)
            {
                string text = new(buffer, 0, count);
                error += text;
                SignalPathTrace.Write("recorder-encoder", text);
                if (error.Length > 8192) error = error[^8192..];
            }
        });
        Task output = encoder.StandardOutput.ReadToEndAsync();
        using CancellationTokenSource abort = new();
        using CancellationTokenSource startup = CancellationTokenSource.CreateLinkedTokenSource(stop, abort.Token);
        // Both pipes must connect within 15 seconds. Stop or abort also cancel the wait.
        startup.CancelAfter(TimeSpan.FromSeconds(15));
        long start = Stopwatch.GetTimestamp();
        long frames = 0;
        bool cancelled = false;
        Exception? audioException = null;
        // Audio is timed on the same stopwatch as the video. Gaps are filled with zero samples and
        // overlaps are trimmed, so the audio stays aligned with wall-clock time.
        Task audioTask = hasAudio ? Task.Run(async () =>
        {
            await auxiliary.WaitForConnectionAsync(startup.Token);
            SignalPathTrace.Write("recorder-audio", "pipe connected");
            long written = 0;

            while (!stop.IsCancellationRequested && !abort.IsCancellationRequested)
            {
                foreach (AudioRead read in audioBuffer!.Drain())
                {
                    AudioPacket packet = read.Packet;
                    if (settings.DownmixAudio && !settings.PreserveChannels)
                        packet = RecorderStereoMix.Mix(packet);
                    if (packet.SampleRate != inputRate)
                        throw new IOException("Audio format changed; recording stopped.");
                    if (settings.PreserveChannels &&
                        (packet.Channels != inputChannels || packet.ChannelMask != inputMask))
                        throw new IOException("Audio channel format changed; recording stopped.");
                    // Sample position of the packet's first frame: receive time minus packet
                    // duration, times the rate. A 480-frame packet at 48000 Hz received at 1.010 s
                    // gives 1.000 × 48000 = 48000.
                    long target = Math.Max(0, (long)((Stopwatch.GetElapsedTime(start, read.ReceivedAt).TotalSeconds -
                        packet.FrameCount / (double)packet.SampleRate) * inputRate));
                    // A jump of more than two seconds of samples ends the recording instead of
                    // writing a long silence.
                    if (target - written > inputRate * 2)
                        throw new IOException("Audio timing gap exceeded two seconds.");
                    while (written < target)
                    {
                        // Silence is written in chunks of at most 480 frames.
                        int silence = (int)Math.Min(480, target - written);
                        await auxiliary.WriteAsync(new byte[silence * audioBlock], abort.Token);
                        written += silence;
                    }
                    // When more has been written than the target, the overlapping leading frames
                    // are dropped. With written 48100 and target 48000, skip is 100.
                    int count = packet.FrameCount, skip = (int)Math.Min(count, Math.Max(0, written - target));
                    OperationPerformanceCollector.Sample packing = OperationPerformanceCollector.Shared.IsEnabled
                        ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Recorder audio packing",
                            "CPU", count - skip, inputChannels, inputRate.ToString(CultureInfo.InvariantCulture), ""))
                        : default;
                    byte[] bytes = new byte[(count - skip) * audioBlock];
                    // The channel index is clamped to the packet's last channel, so a mono packet
                    // fills both stereo channels. Channels beyond inputChannels are not copied.
                    for (int frame = skip; frame < count; frame++) for (int channel = 0; channel < inputChannels; channel++)
                        BitConverter.TryWriteBytes(bytes.AsSpan(((frame - skip) * inputChannels + channel) * 8),
                            packet.Samples[frame * packet.Channels + Math.Min(channel, packet.Channels - 1)]);
                    packing.Complete();
                    OperationPerformanceCollector.Sample audioSubmission = OperationPerformanceCollector.Shared.IsEnabled
                        ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                            "Recorder audio pipe submission", "FFmpeg pipe wall", count - skip,
                            inputChannels, inputRate.ToString(CultureInfo.InvariantCulture),
                            settings.AudioCodec)) : default;
                    await auxiliary.WriteAsync(bytes, abort.Token);
                    audioSubmission.Complete();
                    written += count - skip;
                }

                // With no new packets, silence keeps the stream within 100 ms of wall-clock time,
                // so FFmpeg's inputs keep advancing.
                long silenceUntil = Math.Max(0, (long)((Stopwatch.GetElapsedTime(start).TotalSeconds - .100) * inputRate));
                while (written < silenceUntil)
                {
                    int silence = (int)Math.Min(480, silenceUntil - written);
                    await auxiliary.WriteAsync(new byte[silence * audioBlock], abort.Token);
                    written += silence;
                }
                // This short poll sets the audio loop's cadence. Abort ends it with an exception
                // that is collected later.
                await Task.Delay(5, abort.Token);
            }

            // After stop, the audio is padded to the video's length. 300 frames at 30 fps and
            // 48000 Hz give 480000 samples.
            long finalSamples = (long)Math.Round(Interlocked.Read(ref frames) / fps * inputRate);
            while (!abort.IsCancellationRequested && written < finalSamples)
            {
                int silence = (int)Math.Min(480, finalSamples - written);
                await auxiliary.WriteAsync(new byte[silence * audioBlock], abort.Token);
                written += silence;
            }
        }, abort.Token) : Task.CompletedTask;
        Exception? exception = null;
        try
        {
            await video.WaitForConnectionAsync(startup.Token);
            SignalPathTrace.Write("recorder-video", "pipe connected");
            // One buffer of captured.Length bytes is reused for every frame.
            byte[] data = new byte[captured.Length];

            while (!stop.IsCancellationRequested)
            {
                // Awaiting a faulted audio task rethrows its error here and ends the video loop.
                if (audioTask.IsFaulted) await audioTask;
                using VideoFrame? frame = source.AcquireInterpretedInput();
                if (frame is not { HasSignal: true } || frame.Width != width || frame.Height != height)
                    throw new IOException("Video signal lost or format changed; recording stopped.");
                // Colour space, transfer, alpha and effective range must stay as they were on the
                // first frame, because they were fixed in the encoder arguments.
                if (frame.ColorSpace != first.ColorSpace || frame.TransferFunction != first.TransferFunction ||
                    frame.AlphaMode != first.AlphaMode ||
                    RecorderEncoding.RangeArgument(frame.CodeRange, inputYuv) != inputRange)
                    throw new IOException("Video color format changed; recording stopped.");
                captured.Pack(frame, data);
                using CancellationTokenSource writeLimit = new(TimeSpan.FromSeconds(10));
                OperationPerformanceCollector.Sample videoSubmission = OperationPerformanceCollector.Shared.IsEnabled
                    ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                        "Recorder video pipe submission", "FFmpeg pipe wall", width, height,
                        captured.Format, settings.VideoCodec)) : default;
                await video.WriteAsync(data, writeLimit.Token);
                videoSubmission.Complete();
                // Interlocked because the audio task reads frames to size its final padding.
                long frameNumber = Interlocked.Increment(ref frames);
                if (frameNumber == 1) firstFrameWritten?.Invoke();
                if (frameNumber <= 3 || frameNumber % 24 == 0)
                    SignalPathTrace.Write("recorder-video",
                        $"frames={frameNumber} elapsed={Stopwatch.GetElapsedTime(start).TotalSeconds:F3}s");
                // Seconds by which written video is ahead of wall-clock time. More than one second
                // behind aborts. When ahead, the loop sleeps, and a stop during the sleep simply
                // ends the loop.
                double target = frames / fps - Stopwatch.GetElapsedTime(start).TotalSeconds;
                if (target < -1) throw new IOException("Encoder cannot keep up; recording stopped.");
                if (target > 0) try { await Task.Delay(TimeSpan.FromSeconds(target), stop); } catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            }
            // Reached only when stop ends the loop normally. This is what grants the audio task
            // its grace period below.
            cancelled = true;
        }
        catch (Exception failure)
        {
            exception = failure;
        }
        // Closing the video pipe ends FFmpeg's video input.
        video.Dispose();

        if (cancelled)
        {
            // After a normal stop, audio gets up to three seconds to pad to the video length
            // before it is aborted.
            try { await audioTask.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        }
        abort.Cancel();
        try { await audioTask; } catch (Exception failure) { audioException = failure; }
        video.Dispose();
        auxiliary.Dispose();
        using CancellationTokenSource finishLimit = new(TimeSpan.FromSeconds(15));
        // The encoder gets 15 seconds to finish writing the file after both pipes close, and is
        // killed after that.
        try { await encoder.WaitForExitAsync(finishLimit.Token); }
        catch (OperationCanceledException)
        {
            encoder.Kill(true);
            await encoder.WaitForExitAsync();
        }
        await errors;
        await output;
        // Failures are reported in order of precedence: the video loop's error with its original
        // stack, then the encoder exit code with its stderr tail, then audio, then a recording
        // with no frames.
        if (exception is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        if (encoder.ExitCode != 0) throw new IOException("Encoding failed: " + error);
        if (audioException is not null) throw new IOException("Audio encoding did not finish cleanly.", audioException);
        if (frames == 0) throw new IOException("Recording stopped before any video was written.");
    }

    /// <summary>
    /// Rec601 maps to smpte170m, Rec2020 to bt2020, and every other value to bt709.
    /// </summary>
    private static string Matrix(VideoColorSpace color) =>
        color == VideoColorSpace.Rec601 ? "smpte170m" :
        color == VideoColorSpace.Rec2020 ? "bt2020" : "bt709";

    /// <summary>
    /// Decided by name: the yuv, nv and planar p0/p2/p4 prefixes, y21, and the listed packed
    /// formats count as YUV. "p010le" and "nv12" are YUV; "gbrp10le" is not.
    /// </summary>
    private static bool IsYuv(string format) =>
        format.StartsWith("yuv", StringComparison.Ordinal) ||
        format.StartsWith("nv", StringComparison.Ordinal) ||
        format.StartsWith("p0", StringComparison.Ordinal) ||
        format.StartsWith("p2", StringComparison.Ordinal) ||
        format.StartsWith("p4", StringComparison.Ordinal) ||
        format.StartsWith("y21", StringComparison.Ordinal) ||
        format is "uyvy422" or "yuyv422" or "yvyu422" or "ayuv64le" or "ayuv64be" or "vuya" or "vuyx";

    /// <summary>
    /// A known range is used as given. An unknown range defaults to tv for YUV and pc for RGB.
    /// </summary>
    private static string RangeArgument(VideoCodeRange range, bool yuv) =>
        range == VideoCodeRange.Limited ? "tv" :
        range == VideoCodeRange.Full ? "pc" :
        yuv ? "tv" : "pc";

    /// <summary>
    /// Builds FFmpeg colour tags. Range is written only when given, and primaries only for a known
    /// colour space. -colorspace also needs yuv to be set: Rec2020 YUV uses bt2020nc and RGB uses
    /// rgb. Transfer is written only when known.
    /// </summary>
    private static IEnumerable<string> ColorArguments(VideoFrame frame,
        bool? yuv, string? range)
    {
        List<string> arguments = range is null ? [] : ["-color_range", range];
        if (frame.ColorSpace != VideoColorSpace.Unknown)
        {
            arguments.AddRange(["-color_primaries", frame.ColorSpace switch
            {
                VideoColorSpace.Rec2020 => "bt2020",
                VideoColorSpace.Rec601 => "smpte170m",
                VideoColorSpace.DisplayP3 => "smpte432",
                _ => "bt709"
            }]);
            if (yuv != null) arguments.AddRange(["-colorspace", yuv.Value
                ? frame.ColorSpace == VideoColorSpace.Rec2020 ? "bt2020nc" : Matrix(frame.ColorSpace)
                : "rgb"]);
        }
        if (frame.TransferFunction != VideoTransferFunction.Unknown) arguments.AddRange(["-color_trc",
            frame.TransferFunction switch
            {
                VideoTransferFunction.Pq => "smpte2084",
                VideoTransferFunction.Hlg => "arib-std-b67",
                VideoTransferFunction.Srgb => "iec61966-2-1",
                _ => "bt709"
            }]);
        return arguments;
    }

    /// <summary>
    /// Encodes a short synthetic clip with the real output arguments, to show that the combination
    /// works before the pipes are opened. The clip is a lavfi colour source at the source size and
    /// rate, plus silent audio with the same rate and layout when sound is requested.
    /// </summary>
    private static async Task Preflight(string executable, string[] output, int width, int height, double fps,
        int rate, int channels, uint mask, bool sound, CancellationToken token)
    {
        string directory = Path.Combine(Path.GetTempPath(), "BroadcastMonitor-encode-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            List<string> args =
            [
                "-hide_banner", "-loglevel", "error", "-nostdin", "-n",
                "-f", "lavfi", "-i", FormattableString.Invariant($"color=size={width}x{height}:rate={fps:R},format=bgra"),
            ];
            if (sound) args.AddRange(["-f", "lavfi", "-i", $"anullsrc=r={rate}:cl=" +
                (mask != 0 ? "0x" + mask.ToString("X", CultureInfo.InvariantCulture) : channels + "C")]);
            // At most 0.1 s and two video frames are encoded, to keep the test within Probe's
            // eight-second limit.
            args.AddRange(["-t", "0.1", "-frames:v", "2"]);
            // Only the file name is kept, redirected into the fresh temporary folder. Combined
            // with -n, the user's target path is never touched.
            output[^1] = Path.Combine(directory, Path.GetFileName(output[^1]));
            args.AddRange(output);
            try
            {
                await Probe(executable, [.. args], token);
            }
            catch (InvalidOperationException error)
            {
                throw new InvalidOperationException("The selected encoder, container, pixel format or audio " +
                    "settings are incompatible or unavailable: " + error.Message, error);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new InvalidOperationException("Format validation exceeded eight seconds. Choose a faster encoder or smaller output size.");
            }
        }
        finally
        {
            // The folder is deleted recursively only when its full path lies inside the temp
            // directory and its name carries the test prefix.
            string full = Path.GetFullPath(directory), root = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                Path.GetFileName(full).StartsWith("BroadcastMonitor-encode-test-", StringComparison.Ordinal))
                Directory.Delete(full, true);
        }
    }
}
