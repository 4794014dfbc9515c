using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Sony;
using BroadcastMonitor.Transport;

namespace BroadcastMonitor.App;

/// <summary>
/// The program's input and output providers. Each gated provider reads the licensed edition
/// through the check its own code expects (reference frames, cropped sources and OMT), so a change
/// of licence applies at once; outputs are further refused by OutputSession without output rights.
/// AJA and DeckLink are optional adapters, loaded only where their assemblies are installed.
/// </summary>
internal sealed class ProgramProviders
{
    /// <summary>The optional adapters: assembly file and provider type.</summary>
    internal static readonly (string Assembly, string Type)[] OptionalAdapters =
    [
        ("BroadcastMonitor.Aja.dll", "BroadcastMonitor.Aja.AjaInputProvider"),
        ("BroadcastMonitor.DeckLink.dll", "BroadcastMonitor.DeckLink.DeckLinkInputProvider")
    ];

    private readonly Func<ProductEdition> edition;
    private readonly List<string> optionalFailures = [];

    internal ProgramProviders(Func<ProductEdition> edition, IReadOnlyList<SonyCameraInfo> sonyCameras,
        Func<SonyCameraInfo, SonyConnectionSettings?> sonySettings, IEnumerable<(string Assembly, string Type)> optional)
    {
        this.edition = edition;
        References = new ReferenceFrameInputProvider(() => EditionPolicy.AllowsReferenceFrames(edition()));
        Cropped = new CroppedInputProvider(() => EditionPolicy.AllowsCroppedSources(edition()));
        Media = new MediaInputProvider(() => EditionPolicy.AllowsOmt(edition()));
        Omt = new OmtInputProvider(() => EditionPolicy.AllowsOmt(edition()));
        Sony = new SonyInputProvider(sonyCameras, sonySettings);
        List<IVideoInputProvider> loaded = [];
        foreach (var (assembly, type) in optional)
        {
            // A missing or failing adapter leaves its inputs out and says why in the status line.
            if (OptionalInputProviderLoader.TryLoad(assembly, type, out var provider, out var failure)) loaded.Add(provider!);
            else optionalFailures.Add(failure!);
        }
        Optional = loaded;
    }

    internal TestPatternInputProvider TestPatterns { get; } = new();
    internal ReferenceFrameInputProvider References { get; }
    internal CroppedInputProvider Cropped { get; }
    internal ToneGeneratorInputProvider Tones { get; } = new();
    internal MediaInputProvider Media { get; }
    internal NdiInputProvider Ndi { get; } = new();
    internal OmtInputProvider Omt { get; }
    internal ZenvarexInputProvider Zenvarex { get; } = new();
    internal SonyInputProvider Sony { get; }
    internal IReadOnlyList<IVideoInputProvider> Optional { get; }
    internal IReadOnlyList<string> OptionalFailures => optionalFailures;

    /// <summary>Every input provider, in the order the catalog lists them.</summary>
    internal IReadOnlyList<IVideoInputProvider> Inputs =>
        [TestPatterns, References, Cropped, Tones, Media, Ndi, Omt, Zenvarex, Sony, .. Optional];

    /// <summary>
    /// The output provider for a configured destination ("ndi:", "omt:", "zenvarex:", "aja:",
    /// "decklink:"); ZENVAREX lists the outputs that are configured by name.
    /// </summary>
    internal IVideoOutputProvider OutputFor(string destinationId, Func<IEnumerable<(string, string)>> zenvarexOutputs) =>
        destinationId.Split(':')[0] switch
        {
            "ndi" => new NdiOutputProvider(),
            "omt" => new OmtOutputProvider(() => EditionPolicy.AllowsOmt(edition())),
            "zenvarex" => new ZenvarexOutputProvider(zenvarexOutputs),
            "aja" => new BroadcastMonitor.Aja.AjaOutputProvider(),
            "decklink" => new BroadcastMonitor.DeckLink.DeckLinkOutputProvider(),
            _ => throw new ArgumentException($"Unknown output destination {destinationId}.")
        };

    /// <summary>The AJA and DeckLink outputs found now, as their providers describe them; a card without its runtime lists none.</summary>
    internal IReadOnlyList<VideoOutputDescriptor> OutputCards() => [.. new[] { "aja:", "decklink:" }.SelectMany(kind =>
    {
        try { return OutputFor(kind, () => []).Discover(); }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Output", "Listing " + kind + " outputs", ex);
            return [];
        }
    })];
}
