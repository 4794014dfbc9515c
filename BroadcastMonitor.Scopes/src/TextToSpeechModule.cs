using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using NAudio.Wave;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Plays announcement text through either the installed Windows voices or linked AI voices
/// on a selected audio output.
/// </summary>
public sealed class TextToSpeechModule : IScopeModule
{
    public string Id => "text-to-speech";
    public string DisplayName => "Text to Speech";
    public string Description =>
        "Speak announcements using Windows or linked AI voices on a selected audio output";

    public IScopeView CreateView(ProductEdition edition = ProductEdition.Syrono)
    {
        // The edition check runs before any view is built, so a disallowed edition gets an
        // exception and never a partly constructed view.
        if (!EditionPolicy.AllowsScope(edition, Id))
            throw new InvalidOperationException($"{DisplayName} requires a paid edition.");
        // The default argument is Lifetime, so callers that omit the edition pass the check
        // whenever the policy allows that edition.
        return new TextToSpeechView(null, null, false);
    }
}
