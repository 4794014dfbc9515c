/*
 * Holds the output tile records and scales a workspace rectangle into output pixels, and decides
 * from provider, size, rate and audio whether readback uses the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Windows;
namespace BroadcastMonitor.App
{
internal sealed record OutputTile(
    string ScopeId, string InputId, double Left, double Top, double Width, double Height, int ZIndex);
internal sealed record OutputWorkspaceSnapshot(
    double Width, double Height, IReadOnlyList<ScopePane> Panes, IReadOnlyList<OutputTile> Layout);
internal static class OutputLayout {
    internal static Rect Map(Rect bounds,double workspaceWidth,double workspaceHeight,
        int outputWidth,int outputHeight) {
        // Each axis scales on its own: 1280x720 to 1920x1080 gives 1.5, so a tile 2 wide becomes
        // 3, then rises to the 4-pixel minimum.
        double sx=outputWidth/workspaceWidth,sy=outputHeight/workspaceHeight;
        return new(Math.Round(bounds.Left*sx),Math.Round(bounds.Top*sy),
            Math.Max(4,Math.Round(bounds.Width*sx)),Math.Max(4,Math.Round(bounds.Height*sy)));
    }
}
internal static class OutputReadbackPolicy {
    /// <summary>
    /// The fps window admits both 29.97 and 30.
    /// </summary>
    internal static bool UsePipeline(string provider,int width,int height,double fps,bool audio)
        => provider=="decklink"&&width==3840&&height==2160&&fps>=29.9&&fps<=30.01&&!audio;
}
}
