/*
 * Registers the picture preview; each CreateView call builds a new VideoPreviewView with audio
 * preview on and configures it for the edition, Professional by default.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class VideoPreviewModule : IScopeModule
{
    public string Id => "video";
    public string DisplayName => "Picture";
    public string Description => "Video output preview";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        ScopeReferenceSupport.Configure(new VideoPreviewView(edition, previewAudio: true), edition);
    public override string ToString() => DisplayName;
}
