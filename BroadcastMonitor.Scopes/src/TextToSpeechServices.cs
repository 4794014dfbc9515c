/*
 * Turns text into speech audio. Enabled Windows voices are listed as SpeechVoice entries with ids
 * of the form "local:" plus the voice name, and GenerateLocalAsync renders a SpeechRequest for
 * such a voice to WAV bytes through System.Speech. Settable static hooks hold an optional cloud
 * service and a loader for saved defaults. The records carry request and delivery settings, and
 * ICloudSpeechService defines cloud voice listing and generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;

namespace BroadcastMonitor.Scopes;

public static class TextToSpeechServices {
    internal static Func<SpeechPhraseLibrary>? CreatePhraseLibrary { get; set; }

    public static ICloudSpeechService? Cloud { get; set; }
    public static Func<IReadOnlyDictionary<string, string>>? LoadSavedDefaults { get; set; }

    internal static IReadOnlyList<SpeechVoice> LocalVoices() {
        using var synthesizer = new SpeechSynthesizer();
        return synthesizer.GetInstalledVoices()
            .Where(voice => voice.Enabled)
            .Select(voice => new SpeechVoice(
                "local:" + voice.VoiceInfo.Name,
                voice.VoiceInfo.Name + " (Windows)",
                true,
                true,
                false,
                0.25,
                4,
                true,
                false,
                false,
                false,
                voice.VoiceInfo.Culture.Name))
            .ToArray();
    }

    internal static async Task<byte[]> GenerateLocalAsync(SpeechRequest request, CancellationToken token) {
        using var synthesizer = new SpeechSynthesizer();
        using var stream = new MemoryStream();
        // Drops the six-character "local:" prefix that LocalVoices adds, so only ids built there
        // select a voice.
        synthesizer.SelectVoice(request.Voice.Id[6..]);
        // Maps speed onto the synthesizer's -10 to 10 rate scale logarithmically: speed 2 gives
        // log2 1 × 5 = 5, speed 0.5 gives -5, and speed 8 gives 15, which is clamped to 10.
        synthesizer.Rate = Math.Clamp((int)Math.Round(Math.Log2(request.Speed) * 5), -10, 10);
        synthesizer.Volume = request.Volume;
        synthesizer.SetOutputToWaveStream(stream);
        // Runs awaiting code asynchronously rather than inside the synthesizer's completion event
        // handler.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        synthesizer.SpeakCompleted += (_, args) => {
            if (args.Error is not null)
                completion.TrySetException(args.Error);
            else if (args.Cancelled)
                completion.TrySetCanceled();
            else
                completion.TrySetResult();
        };
        token.ThrowIfCancellationRequested();
        // Formats pitch with an explicit sign in invariant culture: 3 becomes "+3", -2 stays "-2",
        // 2.6 rounds to "+3".
        string pitch = request.Pitch.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture);
        // Escapes the text so XML characters in it cannot break the SSML, and takes the language
        // from the selected voice.
        synthesizer.SpeakSsmlAsync("<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"" + synthesizer.Voice.Culture.Name + "\"><prosody pitch=\"" + pitch + "%\">" + System.Security.SecurityElement.Escape(request.Text) + "</prosody></speak>");
        using var cancellation = token.Register(synthesizer.SpeakAsyncCancelAll);
        await completion.Task.ConfigureAwait(false);
        // Checked again because cancellation can arrive just as speech completes normally.
        token.ThrowIfCancellationRequested();
        synthesizer.SetOutputToNull();
        return stream.ToArray();
    }
}

public sealed record SpeechDeliverySettings(
    double Stability = 0.5,
    double Similarity = 0.75,
    double StyleExaggeration = 0,
    bool SpeakerBoost = true,
    string AzureStyle = "",
    double StyleDegree = 1,
    string AzureRole = "");
public sealed record SpeechRequest(
    SpeechVoice Voice,
    string Text,
    double Speed,
    string Style,
    double Pitch = 0,
    int Volume = 100,
    SpeechDeliverySettings? Delivery = null,
    string? PreviewUrl = null);
public interface ICloudSpeechService {
    IReadOnlyList<SpeechVoice> GetVoices();
    /// <summary>
    /// Default members let a provider skip refresh support, change events and previews.
    /// </summary>
    bool NeedsVoiceRefresh => false;
    event Action? VoicesChanged { add { } remove { } }
    Task<byte[]> GenerateAsync(SpeechRequest request, CancellationToken cancellationToken);
    Task RefreshVoicesAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    Task<byte[]> LoadPreviewAsync(SpeechVoice voice, CancellationToken cancellationToken)
        => throw new NotSupportedException("This voice has no provider preview.");
}
