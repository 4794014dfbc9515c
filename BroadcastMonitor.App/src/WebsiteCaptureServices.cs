using System.IO;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Segmentation;

namespace BroadcastMonitor.App;

/// <summary>
/// The scope modules and shared services of one website capture run. Speech phrases live in the
/// run's fixtures folder, so a capture never reads or changes the user's phrase library; the
/// object-selection model is loaded from the installed download only when a recipe selects an
/// object. Disposing restores both.
/// </summary>
internal sealed class WebsiteCaptureServices : IDisposable
{
    private readonly Func<SpeechPhraseLibrary>? savedPhrases = TextToSpeechServices.CreatePhraseLibrary;
    private MobileSamSegmenter? segmenter;

    internal WebsiteCaptureServices(string output)
    {
        var phrases = Path.Combine(output, "fixtures", "speech", "Phrases.json");
        TextToSpeechServices.CreatePhraseLibrary = () => new SpeechPhraseLibrary(phrases);
    }

    internal IReadOnlyList<IScopeModule> Modules => BuiltInScopes.All;

    /// <summary>The model profile and folder that the object selections of this run used.</summary>
    internal object? SelectionEvidence { get; private set; }

    internal async Task PrepareSelectionAsync(CancellationToken token)
    {
        var folder = Path.Combine(ObjectSelectionModelDownload.DefaultRoot, ObjectSelectionModelDownload.Profile);
        if (!Directory.Exists(folder))
            throw new InvalidOperationException("Download the object-selection models in App settings before capturing object selection.");
        var profile = await MobileSamSegmenter.InspectAsync(folder, token);
        segmenter = await MobileSamSegmenter.LoadAsync(folder, -1, token);
        ObjectSelectionServices.Segmenter = segmenter;
        SelectionEvidence = new { profile, model = Path.GetFileName(folder) };
    }

    public void Dispose()
    {
        TextToSpeechServices.CreatePhraseLibrary = savedPhrases;
        if (segmenter is null) return;
        ObjectSelectionServices.Segmenter = null;
        // As at program exit, the native sessions close before the run returns.
        segmenter.DisposeAsync().AsTask().GetAwaiter().GetResult();
        segmenter = null;
    }
}
