/*
 * Registers the luma waveform; each CreateView call builds a new WaveformView with its own
 * LumaWaveformMode and configures it for the edition, Professional by default.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class WaveformModule : IScopeModule
{
    public string Id => "waveform";
    public string DisplayName => "Waveform";
    public string Description => "Luma waveform monitor";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        ScopeReferenceSupport.Configure(new WaveformView(new LumaWaveformMode(), edition), edition);
    public override string ToString() => DisplayName;
}
