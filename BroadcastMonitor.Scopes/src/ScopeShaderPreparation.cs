/*
 * Compiles the HLSL shaders each scope module needs ahead of first use and caches the bytecode.
 * PrepareForScopeAsync keeps one task per module id. A fixed set of ids gets an already-completed
 * task, and every other id runs PrepareScope on the thread pool, which calls Get for that scope's
 * entry points. Get compiles each (path, entry, profile) once, so later requests reuse the stored
 * bytes. PrepareAsync warms every built-in scope in turn.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Vortice.D3DCompiler;
namespace BroadcastMonitor.Scopes;
public static class ScopeShaderPreparation
{
    /// <summary>
    /// Repeated or concurrent calls for one id return the same task. GetOrAdd may build several
    /// Lazy wrappers in a race, but only the stored one's Value is read. A faulted preparation
    /// stays in the dictionary, so later calls see the same fault.
    /// </summary>
    public static Task PrepareForScopeAsync(string moduleId)
    {
        return ScopePreparations.GetOrAdd(
            moduleId,
            id => new Lazy<Task>(() => id is "clock" or "ancillary" or "captions" or "diagnostics" or "recorder" or "av-sync" ? Task.CompletedTask : Task.Run(() => PrepareScope(id)))
        ).Value;
    }
    /// <summary>
    /// Keyed by resolved path, so a relative name and its full path share one entry. Lazy makes
    /// each key compile once even when threads race, and a compile exception is cached and rethrown
    /// for that key.
    /// </summary>
    private static readonly ConcurrentDictionary<(string File, string Entry, string Profile), Lazy<ReadOnlyMemory<byte>>> Code = new();
    /// <summary>
    /// Modules are prepared one after another, not in parallel. The Lazy defers this body until
    /// PrepareAsync reads Value, by which time ScopePreparations, declared later, is initialised.
    /// </summary>
    private static readonly Lazy<Task> Preparation = new(async () =>
    {
        foreach (var module in BuiltInScopes.All)
            await PrepareForScopeAsync(module.Id).ConfigureAwait(false);
    });
    private static readonly ConcurrentDictionary<string, Lazy<Task>> ScopePreparations = new();
    private static void PrepareScope(string id)
    {
        // Every id that reaches PrepareScope gets these four base presenter shaders.
        Get("BitmapPresenter.hlsl", "VSPictureViewport", "vs_4_0");
        Get("BitmapPresenter.hlsl", "PSMain", "ps_4_0");
        Get("BitmapPresenter.hlsl", "PSOutputOverlay", "ps_4_0");
        Get("ScopeColorEffect.hlsl", "Main", "ps_2_0");
        if (id is "video" or "comparison")
        {
            Get("PictureProcess.hlsl", "CSMain", "cs_5_0");
            Get("BitmapPresenter.hlsl", "PSPictureGradeSplit", "ps_4_0");
            Get("BitmapPresenter.hlsl", "PSInspection", "ps_4_0");
        }
        // Ids outside this list stop here. For example, "video" ends with the base four plus the
        // three picture shaders above, while listed ids go on to the ScopeTrace.hlsl set.
        if (id is not ("waveform" or "3d-scope" or "vectorscope" or "3d-waveform" or "histogram" or "channel-plot" or "quad-balance" or "chromaticity" or "3d-histogram" or "channel-vs-channel" or "audio" or "tone-generator" or "comparison" or "3d-picture")) return;
        foreach (var entry in new[] { "TraceVS", "ScreenVS" }) Trace(entry, "vs_5_0");
        foreach (var entry in new[] { "TracePS", "CompositePS", "DensityPS", "TracePresentPS" }) Trace(entry, "ps_5_0");
        if (id is "vectorscope" or "comparison")
        {
            Trace("ScalarTracePS", "ps_5_0");
            Trace("ScalarCompositePS", "ps_5_0");
        }
        Trace("AccumulateCS", "cs_5_0");
        Trace("PeakCS", "cs_5_0");
        if (id is "audio" or "tone-generator")
        {
            Trace("PhaseVS", "vs_5_0"); Trace("PhaseHistoryPS", "ps_5_0"); Trace("PhasePresentPS", "ps_5_0");
            Get("AudioRta.hlsl", "ScreenVS", "vs_5_0"); Get("AudioRta.hlsl", "RtaPS", "ps_5_0");
            Get("AudioHistory.hlsl", "FilterCS", "cs_5_0"); Get("AudioHistory.hlsl", "LineVS", "vs_5_0"); Get("AudioHistory.hlsl", "LinePS", "ps_5_0");
        }
        if (id is "quad-balance" or "comparison") { Trace("QuadVS", "vs_5_0"); Trace("QuadGS", "gs_5_0"); }
        // "3d-scope" takes the full volume set. The other 3d- ids take the shared composite and
        // background, then either the temporal history pair or, for "3d-picture", the picture
        // history pair.
        if (id.StartsWith("3d-", StringComparison.Ordinal))
        {
            if (id == "3d-scope")
            {
                foreach (var entry in new[] { "VolumeTraceVS", "VolumeMeshVS" }) Get("VolumeScope.hlsl", entry, "vs_5_0");
                foreach (var entry in new[] { "VolumeTracePS", "VolumeMeshPS", "VolumeCompositePS" }) Get("VolumeScope.hlsl", entry, "ps_5_0");
            }
            else
            {
                Get("VolumeScope.hlsl", "VolumeCompositePS", "ps_5_0");
                Get("PictureHistory.hlsl", "BackgroundPS", "ps_5_0");
                if (id != "3d-picture") { Get("TemporalHistory.hlsl", "TemporalVS", "vs_5_0"); Get("TemporalHistory.hlsl", "TemporalPS", "ps_5_0"); }
                if (id == "3d-picture") { Get("PictureHistory.hlsl", "PictureVS", "vs_5_0"); Get("PictureHistory.hlsl", "PicturePS", "ps_5_0"); }
            }
        }
        if (id is "comparison")
        {
            Get("BitmapPresenter.hlsl", "VSMain", "vs_4_0"); Get("PictureProcess.hlsl", "CSComparison", "cs_5_0");
            // Some entries, such as PSMain, repeat earlier calls for this id and resolve to the
            // cached bytes.
            foreach (var entry in new[] { "PSMain", "PSOutputOverlay", "PSInspection", "PSComparison", "PSComparisonMix", "PSComparisonBlueYellow", "PSComparisonRedCyan", "PSComparisonSideBySide", "PSPictureComparisonSideBySide", "PSComparisonAmberBlue", "PSComparisonRoseTeal", "PSPictureComparisonAmberBlue", "PSPictureComparisonRoseTeal", "PSComparisonGreenMagentaChannels", "PSPictureComparisonGreenMagentaChannels", "PSComparisonBlueYellowChannels", "PSPictureComparisonBlueYellowChannels", "PSComparisonRedCyanChannels", "PSPictureComparisonRedCyanChannels", "PSComparisonSource1", "PSPictureComparisonSource1", "PSComparisonSource2", "PSPictureComparisonSource2", "PSComparisonDifference", "PSComparisonSplit", "PSPictureComparisonDifference", "PSPictureComparisonSplit", "PSPictureComparison", "PSPictureComparisonMix", "PSPictureComparisonBlueYellow", "PSPictureComparisonRedCyan" })
                Get("BitmapPresenter.hlsl", entry, "ps_4_0");
        }
    }
    public static Task PrepareAsync() => Preparation.Value;
    internal static ReadOnlyMemory<byte> Trace(string entry, string profile) => Get("ScopeTrace.hlsl", entry, profile);
    internal static ReadOnlyMemory<byte> Get(string file, string entry, string profile)
    {
        // Names that are not fully qualified resolve to a Shaders folder under the application
        // base directory.
        var path = Path.IsPathFullyQualified(file) ? file : Path.Combine(AppContext.BaseDirectory, "Shaders", file);
        return Code.GetOrAdd((path, entry, profile), key => new Lazy<ReadOnlyMemory<byte>>(() => NativeShaderCompiler.CompileFromFile(key.File, key.Entry, key.Profile, ShaderFlags.None).Span.ToArray())).Value;
    }
}
