/*
 * Registers the YCbCr vectorscope; each CreateView call builds a new VectorscopeView and
 * configures it for the requested edition, Professional by default.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class VectorscopeModule : IScopeModule
{
    public string Id => "vectorscope";
    public string DisplayName => "Vectorscope";
    public string Description => "YCbCr vectorscope";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        ScopeReferenceSupport.Configure(new VectorscopeView(), edition);
    public override string ToString() => DisplayName;
}
