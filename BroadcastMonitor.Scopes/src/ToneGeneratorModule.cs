/*
 * Presents the tone generator as a scope module under the provider's id, creating its view only
 * when EditionPolicy allows this module for the requested edition and throwing
 * InvalidOperationException otherwise.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class ToneGeneratorModule : IScopeModule
{
    public string Id => ToneGeneratorInputProvider.ProviderId;
    public string DisplayName => "Tone Generator";
    public string Description => "Generate test tones, frequency sweeps, and noise on a Windows audio output";

    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
            throw new InvalidOperationException("Tone Generator requires a paid edition.");
        return new ToneGeneratorView();
    }
}
