/*
 * Probes a video file with ffprobe into a ConversionMedia record, checks requested conversion
 * settings against it, builds ffmpeg argument lists and runs the conversion. ConvertAsync drives
 * the flow: edition gate, Validate, a half-second preflight encode into a temporary work folder, a
 * probe of that preview to confirm pixel format and audio channel counts, then the full encode
 * with progress parsing and a move to the destination. RunAsync is the one process runner for both
 * probing and encoding. It keeps stdout whole for probe JSON or streams it line by line for
 * progress, and keeps a bounded tail of stderr for error messages.
 */
namespace BroadcastMonitor.CommonInputs;

using BroadcastMonitor.Core;
using System.Globalization;
using System.Text.Json;

/// <summary>FFmpeg media probing and preflighted conversion. The original file is never replaced.</summary>
public static class FileConversion
{
    /// <summary>
    /// Parsing and formatting with the invariant culture keeps '.' as the decimal separator in
    /// ffprobe numbers and fps values whatever the user's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Finds ffprobe from the selected FFmpeg tool or a complete FFmpeg installation.</summary>
    public static string FindProbe(string executable)
    {
        // Normalizing first lets a relative tool path resolve against the current directory before
        // its folder is searched.
        string executablePath = Path.GetFullPath(executable);
        string sibling = Path.Combine(Path.GetDirectoryName(executablePath)!, "ffprobe.exe");
        if (File.Exists(sibling))
            return sibling;
        // A symbolic link is followed to its final target so ffprobe is also sought beside the
        // real ffmpeg; for a non-link this returns null.
        FileSystemInfo? target = new FileInfo(executablePath).ResolveLinkTarget(true);
        if (target is not null)
            sibling = Path.Combine(Path.GetDirectoryName(target.FullName)!, "ffprobe.exe");
        // With no link target, sibling still holds the first path that already failed, so this
        // throws.
        if (!File.Exists(sibling))
            throw new IOException("This FFmpeg installation needs its companion ffprobe.exe. Choose a complete FFmpeg installation in FFmpeg setup.");
        return sibling;
    }

    /// <summary>Reads container and stream technical metadata.</summary>
    public static async Task<ConversionMedia> ProbeAsync(string executable, string path, CancellationToken token)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
            throw new FileNotFoundException("Choose an existing local video file.", path);
        // The linked source stops ffprobe on either caller cancellation or the 15-second deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // Only the fields Parse reads are requested, as JSON; attached_pic disposition lets Parse
        // drop cover art. Passing no progress callback makes RunAsync return the whole stdout,
        // capped at 1 MiB.
        string output = await RunAsync(FindProbe(executable), new[] { "-v", "error", "-show_entries", "format=format_name,duration:stream=index,codec_type,codec_name,pix_fmt,width,height,avg_frame_rate,channel_layout,channels,field_order,color_transfer,color_range:stream_tags=language:stream_disposition=attached_pic", "-of", "json", path }, workingDirectory: null, progress: null, token: deadline.Token).ConfigureAwait(false);
        return Parse(path, output);
    }

    /// <summary>
    /// Missing per-stream keys become "" or 0, but "streams", "format" and "format_name" are
    /// required, and GetProperty throws when one is absent.
    /// </summary>
    internal static ConversionMedia Parse(string path, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        List<ConversionStream> streams = [];
        foreach (JsonElement stream in root.GetProperty("streams").EnumerateArray())
        {
            // Embedded pictures are reported as video streams, so skipping them keeps artwork from
            // being chosen as the video track.
            if (stream.TryGetProperty("disposition", out JsonElement disposition) && disposition.TryGetProperty("attached_pic", out JsonElement attached) && attached.GetInt32() != 0)
                continue;
            // ToString returns numeric JSON values such as index or width as text, so N can parse
            // them; absent or non-integer values give 0.
            string S(string key) => stream.TryGetProperty(key, out JsonElement value) ? value.ToString() : "";
            int N(string key) => int.TryParse(S(key), out int value) ? value : 0;
            streams.Add(new(N("index"), S("codec_type"), S("codec_name"), S("pix_fmt"), N("width"), N("height"), S("avg_frame_rate"), S("channel_layout"), N("channels"), stream.TryGetProperty("tags", out JsonElement tags) && tags.TryGetProperty("language", out JsonElement language) ? language.GetString()! : "", S("field_order"), S("color_transfer"), S("color_range")));
        }
        // The first video stream with positive dimensions is used; only audio streams are kept
        // besides it, so subtitles and data streams are dropped here.
        ConversionStream video = streams.FirstOrDefault(stream => stream.Type == "video" && stream.Width > 0 && stream.Height > 0) ?? throw new InvalidDataException("The file has no usable video stream.");
        JsonElement format = root.GetProperty("format");
        // Duration arrives as text such as "12.345000"; absent, unparsable, NaN or infinite values
        // become 0, which ConvertAsync treats as unknown and then reports no fractional progress.
        double duration = format.TryGetProperty("duration", out JsonElement durationValue) && double.TryParse(durationValue.ToString(), NumberStyles.Float, Invariant, out double parsed) && double.IsFinite(parsed) ? parsed : 0;
        return new(path, format.GetProperty("format_name").GetString(), duration, video, streams.Where(stream => stream.Type == "audio").ToArray());
    }

    /// <summary>Parses decimal or NTSC ratio text into frames per second.</summary>
    public static double ParseFrameRate(string text)
    {
        // "30000/1001" splits into two parts giving about 29.97; "25" has one part and keeps
        // denominator 1; "1/2/3" is rejected.
        string[] parts = text.Trim().Split('/');
        if (parts.Length > 2 || !double.TryParse(parts[0], NumberStyles.Float, Invariant, out double numerator) || !double.IsFinite(numerator))
            throw new ArgumentException("Use a frame rate such as 25, 29.97 or 30000/1001.");
        double denominator = 1;
        if (parts.Length == 2 && (!double.TryParse(parts[1], NumberStyles.Float, Invariant, out denominator) || !double.IsFinite(denominator)))
            throw new ArgumentException("Invalid frame rate denominator.");
        double value = numerator / denominator;
        // The range is checked after division: "480/2" gives 240 and passes, "0.5" is rejected,
        // and zero or negative parts are refused.
        if (numerator <= 0 || denominator <= 0 || !double.IsFinite(value) || value is < 1 or > 240)
            throw new ArgumentException("Choose a frame rate from 1 to 240 fps.");
        return value;
    }

    /// <summary>
    /// Container, codec and pixel-format names are limited to ASCII letters, digits, '-' and '_',
    /// so they cannot add spaces, commas or other filter syntax to the ffmpeg arguments.
    /// </summary>
    private static bool Identifier(string value) => !string.IsNullOrWhiteSpace(value) && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Runs before any process starts; each rule throws with a message meant for the user.
    /// </summary>
    internal static void Validate(ConversionMedia media, FileConversionSettings settings)
    {
        if (Path.GetFullPath(media.Path).Equals(Path.GetFullPath(settings.Destination), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a different output file; the source is never replaced.");
        if (File.Exists(settings.Destination) || Directory.Exists(settings.Destination))
            throw new IOException("The output already exists. Choose a new filename.");
        if (!Identifier(settings.Container) || !Identifier(settings.VideoCodec) || !Identifier(settings.PixelFormat))
            throw new ArgumentException("Choose a container, video encoder and pixel format.");
        // The first test is an exclusive-or: width and height are both zero (keep source size) or
        // both even and at most 16384. For example 1920x0 and 1921x1080 are rejected.
        if (settings.Width == 0 != (settings.Height == 0) || settings.Width < 0 || settings.Height < 0 || settings.Width > 16384 || settings.Height > 16384 || settings.Width % 2 != 0 || settings.Height % 2 != 0)
            throw new ArgumentException("Enter even width and height up to 16384, or leave both zero to keep source size.");
        if (settings.VideoBitrateKbps != 0 && settings.VideoBitrateKbps is < 100 or > 500000)
            throw new ArgumentException("Video bitrate must be zero (encoder default), or 100–500000 kb/s.");
        bool changesRate = !string.IsNullOrWhiteSpace(settings.FrameRate);
        if (changesRate)
        {
            // Called only for its exceptions; the parsed value is computed again in Arguments.
            ParseFrameRate(settings.FrameRate);
            if (media.Video.FieldOrder is not ("" or "unknown" or "progressive"))
                throw new ArgumentException("Frame-rate conversion of interlaced video is not supported in this version.");
        }
        // Stream copy cannot scale, change fps, apply a LUT, set pixel format or bitrate; testing
        // Width alone suffices because the size rule ties Height to it.
        if (settings.VideoCodec == "copy" && (settings.Width != 0 || changesRate || settings.Lut is not null || settings.PixelFormat != "source" || settings.VideoBitrateKbps != 0))
            throw new ArgumentException("Choose a video encoder to apply video changes.");
        // smpte2084 is PQ and arib-std-b67 is HLG.
        if (settings.Lut is not null && media.Video.Transfer is "smpte2084" or "arib-std-b67")
            throw new ArgumentException("LUT conversion of PQ/HLG video is not supported in this version. HDR can be copied or converted without a LUT.");
        // seen rejects a source audio track selected twice.
        HashSet<int> seen = [];
        foreach (ConversionAudio audio in settings.Audio ?? [])
        {
            ConversionStream stream = media.Audio.SingleOrDefault(stream => stream.Index == audio.StreamIndex) ?? throw new ArgumentException("Selected audio track is missing.");
            if (!seen.Add(audio.StreamIndex) || !Identifier(audio.Codec) || audio.Mode is not ("Keep channels" or "Select channels" or "Stereo downmix"))
                throw new ArgumentException("Invalid audio selection.");
            if (audio.Mode != "Keep channels" && audio.Codec == "copy")
                throw new ArgumentException("Choose an audio encoder to change audio channels.");
            // Channels are one-based, distinct, at most 64, and within the source count: on a
            // 6-channel track [1,2] passes while [0] or [7] fails.
            if (audio.Mode == "Select channels" && (audio.Channels is not { Length: > 0 } || audio.Channels.Length > 64 || audio.Channels.Distinct().Count() != audio.Channels.Length || audio.Channels.Any(channel => channel < 1 || channel > stream.Channels)))
                throw new ArgumentException("Select distinct, one-based channel numbers from the audio track.");
            // Mono and stereo need no layout; wider tracks must have a layout that AudioFilter has
            // a downmix matrix for.
            if (audio.Mode == "Stereo downmix" && stream.Channels > 2 && stream.Layout is not ("5.1" or "5.0" or "7.1" or "3.0" or "4.0" or "5.1(side)" or "5.0(side)" or "3.0(back)" or "quad" or "quad(side)"))
                throw new ArgumentException("Stereo downmix requires a recognized speaker layout. Select channels explicitly for this track.");
        }
    }

    /// <summary>
    /// Depends on Validate having passed: it assumes paired dimensions, a parseable frame rate and
    /// existing audio indices, since Single throws otherwise. preview selects a half-second encode;
    /// otherwise progress is written to stdout.
    /// </summary>
    internal static List<string> Arguments(ConversionMedia media, FileConversionSettings settings, string output, bool preview)
    {
        // -n refuses to overwrite, -nostdin stops console reads, and -guess_layout_max 0 keeps
        // ffmpeg from inventing layouts for unlabeled audio. Only the chosen video stream is
        // mapped; metadata and chapters come from input 0.
        List<string> args = ["-hide_banner", "-nostdin", "-v", "error", "-n", "-guess_layout_max", "0", "-i", media.Path, "-map", "0:" + media.Video.Index, "-map_metadata", "0", "-map_chapters", "0", "-c:v", settings.VideoCodec];
        List<string> video = [];
        // grade.cube is a relative name resolved against the work folder that ConvertAsync writes
        // it to and uses as working directory; the LUT is applied to 32-bit float planar RGB.
        if (settings.Lut is not null)
            video.Add("format=gbrpf32le,lut3d=file=grade.cube:interp=trilinear");
        // Fits inside the box keeping the display aspect ratio, rounding each side down to even
        // (at least 2), pads centered and sets square pixels. For a 4:3 source into 1920x1080: w =
        // min(1920, 1080*1.333) = 1440, h = 1080, with 240 pixels of padding each side.
        if (settings.Width > 0)
            video.Add("scale=w='max(2,trunc(min(" + settings.Width + "," + settings.Height + "*dar)/2)*2)':h='max(2,trunc(min(" + settings.Height + "," + settings.Width + "/dar)/2)*2)',pad=" + settings.Width + ":" + settings.Height + ":(ow-iw)/2:(oh-ih)/2,setsar=1");
        if (!string.IsNullOrWhiteSpace(settings.FrameRate))
            video.Add("fps=" + ParseFrameRate(settings.FrameRate).ToString("R", Invariant));
        // When the LUT yields Rec.709, the matrix is converted with a range derived from the
        // target pixel format and the output is tagged with bt709 primaries, transfer and
        // colorspace.
        if (settings.Lut is not null && settings.LutOutputsRec709)
        {
            string range = Rec709Range(settings.PixelFormat == "source" ? media.Video.PixelFormat : settings.PixelFormat);
            video.Add("scale=out_color_matrix=bt709:out_range=" + range);
            args.AddRange(["-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709"]);
            if (range is not "auto") args.AddRange(["-color_range", range]);
        }
        if (settings.VideoCodec != "copy")
        {
            string pixel = settings.PixelFormat == "source" ? media.Video.PixelFormat : settings.PixelFormat;
            if (pixel != "auto")
            {
                // The format filter follows the other filters so the chain ends in the requested
                // format, and -pix_fmt tells the encoder the same.
                video.Add("format=" + pixel);
                args.AddRange(["-pix_fmt", pixel]);
            }
            if (settings.VideoBitrateKbps > 0)
                args.AddRange(["-b:v", settings.VideoBitrateKbps + "k"]);
            // Passthrough keeps each frame's timestamp instead of duplicating or dropping frames
            // toward a constant rate.
            args.AddRange(["-fps_mode", "passthrough"]);
        }
        if (video.Count > 0)
            args.AddRange(["-vf", string.Join(',', video)]);
        // outputAudio numbers output tracks in settings order, so -c:a:N and -filter:a:N address
        // the right one: selecting source streams 3 then 1 makes a:0 from 3 and a:1 from 1.
        int outputAudio = 0;
        foreach (ConversionAudio audio in settings.Audio ?? [])
        {
            args.AddRange(["-map", "0:" + audio.StreamIndex, "-c:a:" + outputAudio, audio.Codec]);
            if (AudioFilter(media.Audio.Single(stream => stream.Index == audio.StreamIndex), audio) is { } filter)
                args.AddRange(["-filter:a:" + outputAudio, filter]);
            outputAudio++;
        }
        if (outputAudio == 0) args.Add("-an");
        // The full run writes key=value progress lines to stdout every half second for
        // ConvertAsync's callback.
        if (preview) args.AddRange(["-t", "0.5"]); else args.AddRange(["-progress", "pipe:1", "-stats_period", "0.5"]);
        // The format is given explicitly because the work file names carry no extension to infer
        // it from.
        args.AddRange(["-f", settings.Container, output]);
        return args;
    }

    /// <summary>
    /// yuvj formats are full range ("pc"), the listed YUV families limited ("tv"), and every other
    /// format, such as RGB, full range.
    /// </summary>
    private static string Rec709Range(string pixel) => pixel == "auto" ? "auto"
        : pixel.StartsWith("yuvj", StringComparison.Ordinal) ? "pc"
        : pixel.StartsWith("yuv", StringComparison.Ordinal) || pixel.StartsWith("nv", StringComparison.Ordinal)
            || pixel.StartsWith("p0", StringComparison.Ordinal) || pixel.StartsWith("p2", StringComparison.Ordinal)
            || pixel.StartsWith("p4", StringComparison.Ordinal) || pixel.StartsWith("y21", StringComparison.Ordinal)
            || pixel is "uyvy422" or "yuyv422" or "yvyu422" or "ayuv64le" or "ayuv64be" or "vuya" or "vuyx"
            ? "tv" : "pc";

    /// <summary>
    /// Returns a pan filter, or null when the track keeps its channels.
    /// </summary>
    private static string? AudioFilter(ConversionStream stream, ConversionAudio audio)
    {
        if (audio.Mode == "Select channels")
            return "pan=" + audio.Channels.Length + "c|" + string.Join('|', audio.Channels.Select((channel, index) => $"c{index}=c{channel - 1}"));
        if (audio.Mode != "Stereo downmix")
            return null;
        // Mono is copied to both sides.
        if (stream.Channels == 1)
            return "pan=stereo|c0=c0|c1=c0";
        if (stream.Channels == 2)
            return "pan=stereo|c0=c0|c1=c1";

        // Each side starts from its front channel; centre is added at 0.707 except in layouts
        // without one, side pairs for "(side)" layouts and 7.1, back pairs for 5.1, 5.0, 7.1 and
        // quad, and back centre at 0.5 for 3.0(back) and 4.0. LFE is never included.
        string left = "FL", right = "FR";
        if (stream.Layout is not ("quad" or "quad(side)" or "3.0(back)"))
        {
            left += "+0.707*FC";
            right += "+0.707*FC";
        }
        if (stream.Layout.Contains("(side)") || stream.Layout == "7.1")
        {
            left += "+0.707*SL";
            right += "+0.707*SR";
        }
        if (stream.Layout is "5.1" or "5.0" or "7.1" or "quad")
        {
            left += "+0.707*BL";
            right += "+0.707*BR";
        }
        if (stream.Layout is "3.0(back)" or "4.0")
        {
            left += "+0.5*BC";
            right += "+0.5*BC";
        }
        // '<' asks pan to renormalize the gains; for 5.1 this gives FL<FL+0.707*FC+0.707*BL.
        return "pan=stereo|FL<" + left + "|FR<" + right;
    }

    /// <summary>Runs a short preflight, converts into a private work file, then moves it into place.</summary>
    public static async Task ConvertAsync(string executable, ConversionMedia media, FileConversionSettings settings, ProductEdition edition, IProgress<double>? progress, CancellationToken token, IProgress<TimeSpan>? sourcePosition = null)
    {
        if (!EditionPolicy.AllowsFileConversion(edition))
            throw new InvalidOperationException("Video conversion requires Professional edition.");
        Validate(media, settings);
        // Creating the work folder inside the destination folder keeps the final move within one
        // volume.
        if (Path.GetDirectoryName(Path.GetFullPath(settings.Destination)) is not { } destinationDirectory || !Directory.Exists(destinationDirectory))
            throw new DirectoryNotFoundException("Choose an existing output folder.");
        // A GUID suffix gives each run its own work folder.
        string work = Path.Combine(destinationDirectory, ".bm-convert-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // Written before any ffmpeg run because the video filter names grade.cube relative to
            // the work folder.
            if (settings.Lut is not null)
                await File.WriteAllTextAsync(Path.Combine(work, "grade.cube"), settings.Lut.CubeText, token).ConfigureAwait(false);
            string test = Path.Combine(work, "preflight");
            string partial = Path.Combine(work, "output");
            // The preflight encode and its probe share one 30-second deadline.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(30));
                await RunAsync(executable, Arguments(media, settings, test, true), work, null, deadline.Token).ConfigureAwait(false);
                ConversionMedia check = await ProbeAsync(executable, test, deadline.Token).ConfigureAwait(false);
                string expectedPixel = settings.PixelFormat == "source" ? media.Video.PixelFormat : settings.PixelFormat;
                if (settings.VideoCodec != "copy" && expectedPixel != "auto" && check.Video.PixelFormat != expectedPixel)
                    throw new IOException($"The encoder produced {check.Video.PixelFormat} instead of {expectedPixel}. Choose a supported pixel format, or Auto to permit conversion.");
                ConversionAudio[] selected = settings.Audio ?? [];
                // check.Audio is compared by position because Arguments maps tracks in settings
                // order.
                if (check.Audio.Length != selected.Length)
                    throw new IOException("The selected container did not retain every included audio track.");
                for (int index = 0; index < selected.Length; index++)
                {
                    ConversionAudio audio = selected[index];
                    // Expected counts: 2 for downmix, the number chosen for selection, and the
                    // source count for keep.
                    int expected = audio.Mode == "Stereo downmix" ? 2
                        : audio.Mode == "Select channels" ? audio.Channels.Length
                        : media.Audio.Single(stream => stream.Index == audio.StreamIndex).Channels;
                    if (check.Audio[index].Channels != expected)
                        throw new IOException($"The audio encoder produced {check.Audio[index].Channels} channels instead of {expected}. Choose a compatible encoder or explicitly select/downmix channels.");
                }
            }
            // The preflight output is removed before the real encode starts.
            File.Delete(test);
            await RunAsync(executable, Arguments(media, settings, partial, false), work, line =>
            {
                // "out_time_us=" is 12 characters; microseconds become ticks by ×10, clamped
                // against negatives and overflow. 30 s into a 60 s source reports 0.5, and the cap
                // at 0.999 leaves 1 for after the move.
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), out long microseconds))
                {
                    sourcePosition?.Report(TimeSpan.FromTicks(Math.Clamp(microseconds, 0, long.MaxValue / 10) * 10));
                    if (media.Duration > 0) progress?.Report(Math.Clamp(microseconds / 1_000_000d / media.Duration, 0, .999));
                }
            }, token).ConfigureAwait(false);
            // A cancellation that arrives after ffmpeg finished still prevents the move.
            token.ThrowIfCancellationRequested();
            // With overwrite false, a destination that appeared meanwhile makes this throw, and
            // the finished file is removed with the work folder.
            File.Move(partial, settings.Destination, false);
            progress?.Report(1);
        }
        finally { Directory.Delete(work, true); }
    }

    /// <summary>
    /// Arguments go through ArgumentList, so no shell quoting is involved. Both pipes are read
    /// concurrently; stderr keeps its last 16,384 characters for the error message.
    /// </summary>
    private static async Task<string> RunAsync(string executable, IEnumerable<string> arguments, string? workingDirectory, Action<string>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var startInfo = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        if (workingDirectory is not null) startInfo.WorkingDirectory = workingDirectory;
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new IOException("Could not start FFmpeg.");
        // Cancellation kills the whole process tree; errors from a process that has already exited
        // are ignored.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } });
        var output = new System.Text.StringBuilder();
        var errors = new System.Text.StringBuilder();
        async Task ReadAsync(StreamReader reader, bool stdout)
        {
            char[] buffer = new char[4096];
            var lines = new System.Text.StringBuilder();
            int count;
            while ((count = await reader.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false)) > 0)
            {
                var target = stdout ? output : errors;
                // Without a progress callback stdout is kept whole, so it is capped at 1 MiB.
                if (stdout && progress is null && target.Length + count > 1_048_576)
                    throw new IOException("Media metadata exceeded its size limit.");
                target.Append(buffer, 0, count);
                if (!stdout || progress is not null)
                {
                    // Only the last 16,384 characters are kept.
                    if (target.Length > 16_384) target.Remove(0, target.Length - 16_384);
                }
                if (stdout && progress is not null)
                {
                    lines.Append(buffer, 0, count);
                    // Complete lines go to the callback; the unfinished remainder carries into the
                    // next read, and a remainder reaching 16,384 characters is dropped.
                    string text = lines.ToString();
                    int newline;
                    while ((newline = text.IndexOf('\n')) >= 0)
                    {
                        progress(text[..newline].Trim());
                        text = text[(newline + 1)..];
                    }
                    lines.Clear();
                    if (text.Length < 16_384) lines.Append(text);
                }
            }
        }
        Task read = ReadAsync(process.StandardOutput, true), readErrors = ReadAsync(process.StandardError, false);
        // If a reader faults, for example at the size limit, the process is killed so the wait
        // below returns instead of stalling on output nobody drains.
        foreach (Task pipeTask in new[] { read, readErrors })
            pipeTask.ContinueWith(_ =>
            {
                try { if (!process.HasExited) process.Kill(true); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        Task pipes = Task.WhenAll(read, readErrors);
        // Surface reader errors while the process is still bounded by the deadline/token. Then stop the process before draining.
        Exception? failure = null;
        // The exit code is checked after the pipes finish so the message carries the complete
        // stderr tail.
        try { await process.WaitForExitAsync(token).ConfigureAwait(false); await pipes.ConfigureAwait(false); if (process.ExitCode != 0) throw new IOException("FFmpeg could not convert this combination: " + errors); }
        catch (Exception exception) { failure = exception; }
        finally
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            // Waiting without a token ensures the process is gone before the pipes are awaited and
            // before ConvertAsync deletes the work folder.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // Reader cancellations are ignored only when the token was cancelled; the earlier
            // failure is rethrown below.
            try { await pipes.ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return output.ToString();
    }
}
