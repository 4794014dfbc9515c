/*
 * Registers three engineering scopes: HDR luminance, level and gamut violations, and a line
 * inspector. Each gives an id, display name and description, and builds its view through
 * EngineeringScopeFactory with its own VideoInspectionDisplay mode. The factory asks EditionPolicy
 * whether the edition may use the id and throws InvalidOperationException if not, so a view is
 * only built for an allowed edition.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class HdrLuminanceModule : IScopeModule
{
    public string Id => "hdr-luminance";
    public string DisplayName => "HDR Luminance";
    public string Description => "PQ/HLG luminance waveform in nits and highlight limits";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        EngineeringScopeFactory.Create(edition, Id, VideoInspectionDisplay.Hdr);
    public override string ToString() => DisplayName;
}

public sealed class VideoViolationsModule : IScopeModule
{
    public string Id => "video-violations";
    public string DisplayName => "Video Level / Gamut";
    public string Description => "Native code, RGB excursion and target gamut violation map";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        EngineeringScopeFactory.Create(edition, Id, VideoInspectionDisplay.Violations);
    public override string ToString() => DisplayName;
}

public sealed class LineInspectorModule : IScopeModule
{
    public string Id => "line-inspector";
    public string DisplayName => "Line / Pixel Inspector";
    public string Description => "Selected native scanline waveform and exact pixel code values";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        EngineeringScopeFactory.Create(edition, Id, VideoInspectionDisplay.Line);
    public override string ToString() => DisplayName;
}

internal static class EngineeringScopeFactory
{
    /// <summary>
    /// The id passed here is the module's Id, so the policy check is keyed per scope; callers that
    /// omit the edition ask for Professional.
    /// </summary>
    public static IScopeView Create(ProductEdition edition, string id, VideoInspectionDisplay display)
    {
        if (!EditionPolicy.AllowsScope(edition, id))
            throw new InvalidOperationException("This scope requires Professional edition.");
        return new VideoInspectionView(display);
    }
}
