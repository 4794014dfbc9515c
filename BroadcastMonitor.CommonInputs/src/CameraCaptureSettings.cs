/*
 * Models camera capture formats. A request record holds a resolution, frame rate and pixel format,
 * or marks automatic or driver-default selection. It builds a stable id and a label, pushes its
 * values through a caller-supplied property setter, and checks what the device delivered. A
 * catalogue builds the selectable list from advertised formats or fixed presets, resolves "auto"
 * to a concrete entry, and exposes the list as an input setting. A settings record pairs a capture
 * method with one request per method and round-trips through a pipe-separated string.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

internal sealed record CameraCaptureRequest(
    int Width = 0, int Height = 0, double FramesPerSecond = 0, int FourCC = 0,
    bool UseDriverDefault = false, Guid NativeSubtype = default, ulong NativeRate = 0)
{
    /// <summary>
    /// Id is the lookup key used by Find. A width of zero always yields "auto". For example,
    /// 1920×1080 at 30 fps with FourCC 0 gives "1920x1080@30:0". The native subtype and rate are
    /// appended only when the subtype is non-empty.
    /// </summary>
    public string Id => UseDriverDefault ? "driver-default" : Width == 0 ? "auto"
        : FormattableString.Invariant($"{Width}x{Height}@{FramesPerSecond:R}:{FourCC}") + (NativeSubtype == Guid.Empty ? "" : FormattableString.Invariant($":{NativeSubtype:N}:{NativeRate}"));
    public string DisplayName => UseDriverDefault ? "Driver default (do not request a format)"
        : Width == 0 ? "Automatic (recommended format)" : $"{Width} × {Height}" + (FramesPerSecond > 0 ? " · " + FramesPerSecond.ToString("0.###", CultureInfo.InvariantCulture) + " fps" : "") + (FourCC == 0 ? "" : " · " + DescribePixelFormat(FourCC));

    internal static string DescribePixelFormat(int fourCC)
    {
        if (fourCC == 0) return "driver default / not reported";
        if (fourCC == 20) return "RGB24";
        if (fourCC == 21) return "ARGB32";
        if (fourCC == 22) return "RGB32";
        // Takes the four bytes from least to most significant, so the low byte becomes the first
        // character. If any byte is outside printable ASCII, the code falls back to eight hex
        // digits.
        char[] characters = Enumerable.Range(0, 4).Select(i => (char)((fourCC >> (8 * i)) & 0xff)).ToArray();
        return characters.All(character => character is >= ' ' and <= '~') ? new string(characters) : $"0x{fourCC:X8}";
    }

    internal void Apply(Func<VideoCaptureProperties, double, bool> set)
    {
        if (UseDriverDefault) return;
        // Properties are set in the order width, height, rate, pixel format, and the first
        // rejection throws. Short-circuiting skips height if width fails, and later properties are
        // never attempted.
        if (Width > 0 && (!set(VideoCaptureProperties.FrameWidth, Width) || !set(VideoCaptureProperties.FrameHeight, Height)))
            throw new InvalidOperationException($"The camera rejected the requested resolution {Width} × {Height}.");
        if (FramesPerSecond > 0 && !set(VideoCaptureProperties.Fps, FramesPerSecond)) throw new InvalidOperationException($"The camera rejected the requested frame rate {FramesPerSecond} fps.");
        if (FourCC != 0 && !set(VideoCaptureProperties.FourCC, FourCC)) throw new InvalidOperationException($"The camera rejected pixel format {DescribePixelFormat(FourCC)}.");
    }

    /// <summary>
    /// Only resolution and pixel format are compared, not frame rate. A caller that omits fourCC
    /// fails whenever the request names a non-zero pixel format.
    /// </summary>
    internal void ValidateResult(int width, int height, int fourCC = 0)
    {
        if (UseDriverDefault) return;
        if (Width > 0 && (width != Width || height != Height)) throw new InvalidOperationException($"Requested {Width} × {Height}, but the camera delivered {width} × {height}.");
        if (FourCC != 0 && fourCC != FourCC) throw new InvalidOperationException($"Requested pixel format {DescribePixelFormat(FourCC)}, but the camera reported {DescribePixelFormat(fourCC)}.");
    }
}

internal sealed class CameraCaptureFormats
{
    private readonly IReadOnlyList<CameraCaptureRequest> formats;
    /// <summary>
    /// True only when a non-null, non-empty list was supplied. It switches AutomaticRequest and the
    /// help text away from the preset behaviour.
    /// </summary>
    private readonly bool advertised;
    public CameraCaptureFormats(IReadOnlyList<CameraCaptureRequest>? supported = null, bool allowPresets = true)
    {
        advertised = supported is { Count: > 0 };
        // Groups keep first-appearance order. Distinct drops records equal in every field, and the
        // stable sort puts NV12 first among encodings of the same size and rate.
        IEnumerable<CameraCaptureRequest> choices = advertised
            ? supported!.GroupBy(x => (x.Width, x.Height, x.FramesPerSecond)).SelectMany(group => group.Distinct().OrderBy(x => x.FourCC == VideoWriter.FourCC("NV12") ? 0 : 1))
            : allowPresets ? Presets() : [];
        // These two entries always lead the list: a record with width 0 (id "auto") and the
        // driver-default marker.
        var all = new List<CameraCaptureRequest> { new(FourCC: 0), new(UseDriverDefault: true) };
        all.AddRange(choices);
        formats = all;
    }

    /// <summary>
    /// Picks the advertised entry whose pixel count is nearest 1,280×720 = 921,600, then the rate
    /// nearest 30, then a named encoding over FourCC 0. For example, 640×480 (off by 614,400) beats
    /// 1920×1080 (off by 1,152,000). The long casts keep the products from overflowing int. Without
    /// advertised formats it returns a width-0 request, for which Apply sets nothing.
    /// </summary>
    public CameraCaptureRequest AutomaticRequest => advertised
        ? formats.Where(x => x.Width > 0).OrderBy(x => Math.Abs((long)x.Width * x.Height - 1_280L * 720)).ThenBy(x => Math.Abs(x.FramesPerSecond - 30)).ThenBy(x => x.FourCC == 0 ? 1 : 0).First()
        : new();

    // "Auto" is merely a marker for the recommended format. Resolve it without mutating
    // the retained request.
    internal CameraCaptureRequest ResolveRequest(CameraCaptureRequest selected) => selected.Id == "auto" ? AutomaticRequest : selected;

    /// <summary>
    /// Uses the same ordering as AutomaticRequest but without the encoding tiebreak, and excludes
    /// the auto and driver-default entries. The result is a fresh list.
    /// </summary>
    internal IReadOnlyList<CameraCaptureRequest> DiagnosticCandidates => new List<CameraCaptureRequest>(formats
        .Where(format => format.Width > 0).OrderBy(format => Math.Abs((long)format.Width * format.Height - 1_280L * 720))
        .ThenBy(format => Math.Abs(format.FramesPerSecond - 30)));

    public IReadOnlyList<InputSetting> GetSettings(CameraCaptureRequest selected, string? sourceName = null, bool mediaFoundation = false) =>
        [new((mediaFoundation ? "mf-format" : "format"), mediaFoundation ? "Media Foundation format" : "Capture format", selected.Id,
            formats.Select(x => new InputSettingChoice(x.Id, x.DisplayName)).ToList(),
            (advertised ? "Formats reported by this camera. Automatic selects a supported format near 720p30." : mediaFoundation
                ? "This camera did not report its formats." : "Common presets: this camera did not report its formats; some presets may be unsupported.") +
                (mediaFoundation ? " Media Foundation requests the advertised frame rate." : " DirectShow requests fractional rates at the nearest whole FPS. Check received FPS above.")
                + " If a format is rejected, try Driver default to leave format selection to the driver, or another listed encoding, resolution or frame rate."
                + (CameraSourceGuidance.IsLikelyBlackmagic(sourceName) ? "\n\nThis appears to be a Blackmagic device opened as a webcam. For DeckLink or UltraStudio, select its native Blackmagic source under Capture devices, then choose Automatic signal detection. Windows camera methods and formats may differ from the card's native input modes. An automatic camera format does not detect the incoming signal. Native Blackmagic capture requires Desktop Video 14.4 or newer. If the native source is missing, check the installed version, update Desktop Video if needed, and use Rescan inputs." : ""))];

    public CameraCaptureRequest Parse(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The dictionary must hold exactly one entry, keyed "format". Extra keys are rejected
        // rather than ignored.
        if (settings.Count != 1 || !settings.TryGetValue("format", out string? id)) throw new ArgumentException("Select a capture format.");
        return Find(id) ?? throw new ArgumentException("This capture format is no longer available.");
    }
    /// <summary>
    /// Returns the first entry with a matching id, or null if there is none.
    /// </summary>
    internal CameraCaptureRequest? Find(string id) => formats.FirstOrDefault(x => x.Id == id);

    private static IEnumerable<CameraCaptureRequest> Presets()
    {
        // Produces 4 resolutions × 6 rates = 24 requests, resolution-major with rates descending,
        // all with FourCC 0.
        int[] frameRates = [60, 50, 30, 25, 24, 15];
        (int Width, int Height)[] resolutions = [(3840, 2160), (1920, 1080), (1280, 720), (640, 480)];
        foreach ((int width, int height) in resolutions)
            foreach (int fps in frameRates) yield return new CameraCaptureRequest(width, height, fps);
    }
}

internal sealed record CameraCaptureSettings(CameraCaptureMethod Method, CameraCaptureRequest DirectShow, CameraCaptureRequest MediaFoundation)
{
    internal CameraCaptureRequest Format(CameraCaptureMethod method) => method == CameraCaptureMethod.DirectShow ? DirectShow : MediaFoundation;
    internal static string Name(CameraCaptureMethod method) => method == CameraCaptureMethod.MediaFoundation ? "Media Foundation" : method.ToString();
    internal static string Key(CameraCaptureMethod method) => method == CameraCaptureMethod.DirectShow ? "format" : "mf-format";
    /// <summary>
    /// None of the id formats contain '|', so Load can split the saved string back into exactly
    /// three parts.
    /// </summary>
    internal string Save() => $"{Method}|{DirectShow.Id}|{MediaFoundation.Id}";
    internal static CameraCaptureSettings Load(string? saved, CameraCaptureFormats directShow, CameraCaptureFormats mediaFoundation)
    {
        string[] parts = saved?.Split('|') ?? [];
        // Enum.IsDefined rejects numeric strings such as "99" that TryParse accepts. Anything
        // malformed falls back to Automatic, treats the whole string as a single DirectShow id,
        // and resets Media Foundation to auto.
        if (parts.Length != 3 || !Enum.TryParse(parts[0], out CameraCaptureMethod method) || !Enum.IsDefined(method))
            return new CameraCaptureSettings(CameraCaptureMethod.Automatic, directShow.Find(saved!) ?? new(), new());
        // Ids no longer present in a catalogue quietly become the width-0 auto request.
        return new CameraCaptureSettings(method, directShow.Find(parts[1]) ?? new(), mediaFoundation.Find(parts[2]) ?? new());
    }
    /// <summary>
    /// Automatic tries every available method in the order given. Any other choice is attempted
    /// alone.
    /// </summary>
    internal static IReadOnlyList<CameraCaptureMethod> Attempts(CameraCaptureMethod selected, IReadOnlyList<CameraCaptureMethod> available) =>
        selected == CameraCaptureMethod.Automatic ? available : [selected];
}
