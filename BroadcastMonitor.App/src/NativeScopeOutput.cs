using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// One output tile's scope drawn offscreen from its pane's module, sources, settings and view
/// state, at the tile's content size, or at a shared higher-resolution raster that outputs of the
/// same shape can reuse.
/// </summary>
internal sealed class NativeScopeOutput : IDisposable
{
    private const int SharedRasterWidth = 1920;
    private readonly ScopePane pane;
    private readonly OffscreenScopeRenderer renderer;
    private readonly int width, height, rasterWidth, rasterHeight;
    private (SharedFrameSource?, SharedFrameSource?, SharedFrameSource?, IVideoPlayback?) sources;

    internal bool SharesRaster { get; }
    internal IReadOnlyDictionary<string, string> Settings { get; private set; }
    internal string? Error => renderer.Error;
    internal long RenderedImages => renderer.Revision;
    /// <summary>Trace scale of this output against the pane's own view.</summary>
    internal double TraceScale => OutputTraceSettings.Scale(rasterWidth, rasterHeight, pane.OutputView.Element.ActualWidth, pane.OutputView.Element.ActualHeight);

    private NativeScopeOutput(ScopePane pane, int width, int height, bool shareRaster)
    {
        (this.pane, this.width, this.height, SharesRaster) = (pane, Math.Max(1, width), Math.Max(1, height), shareRaster);
        // A shared raster keeps the tile's shape at a fixed 1920-pixel width.
        (rasterWidth, rasterHeight) = shareRaster
            ? (SharedRasterWidth, Math.Max(1, (int)Math.Round(SharedRasterWidth * (double)this.height / this.width)))
            : (this.width, this.height);
        Settings = pane.OutputView.CaptureSettings();
        sources = Sources();
        renderer = new OffscreenScopeRenderer(pane.CreateOutputView, Configuration(), waitForContent: true);
    }

    internal static NativeScopeOutput Acquire(ScopePane pane, int width, int height, bool shareRaster) => new(pane, width, height, shareRaster);

    internal bool HasSize(int width, int height) => this.width == Math.Max(1, width) && this.height == Math.Max(1, height);

    /// <summary>Follows the pane: a changed source, setting or view state reconfigures the renderer.</summary>
    internal void Synchronize()
    {
        var settings = pane.OutputView.CaptureSettings();
        var current = Sources();
        if (current == sources && settings.Count == Settings.Count && settings.All(pair => Settings.TryGetValue(pair.Key, out var value) && value == pair.Value)) return;
        (Settings, sources) = (settings, current);
        renderer.Update(Configuration());
    }

    internal ScopeFrame? Capture(out GpuScopeFrame? gpu) => renderer.Capture(out gpu);
    internal ScopeFrame? Capture(out GpuScopeFrame? gpu, out ScopeFrame? overlay) => renderer.Capture(out gpu, out overlay);
    internal ScopeFrame? CaptureOverlay(int width, int height) => renderer.CaptureOverlay();
    internal void Reset() => renderer.Reset();
    public void Dispose() => renderer.Dispose();

    private (SharedFrameSource?, SharedFrameSource?, SharedFrameSource?, IVideoPlayback?) Sources() =>
        (pane.OutputSource, pane.OutputSecondSource, pane.OutputAudioSource, pane.OutputPlayback);

    private OffscreenScopeRenderer.Configuration Configuration() => new(rasterWidth, rasterHeight,
        ScopeGpuSelection.GetAdapter(pane.OutputView.Element), sources.Item1, sources.Item2, sources.Item3, sources.Item4,
        Settings, pane.OutputView.CaptureOutputState(), Suspended: false);
}
