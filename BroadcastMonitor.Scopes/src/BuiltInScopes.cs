/*
 * Holds the fixed catalogue of scope modules as one set of instances, created when the class is
 * first used, plus a filtered copy of it for selection lists.
 */
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;
using System.Buffers.Binary;
using System.Windows;

namespace BroadcastMonitor.Scopes;

public static class BuiltInScopes
{
    /// <summary>
    /// Callers see the modules in this order, and each module is created once and shared by every
    /// user of the list.
    /// </summary>
    public static IReadOnlyList<IScopeModule> All { get; } =
    [
        new VideoPreviewModule(),
        new WaveformModule(),
        new VectorscopeModule(),
        new ColorInspectorModule(),
        new HistogramModule(),
        new AudioScopeModule(),
        new ToneGeneratorModule(),
        new TextToSpeechModule(),
        new ClockModule(),
        new ChannelPlotModule(),
        new ChannelVsChannelModule(),
        new QuadBalanceModule(),
        new ChromaticityScopeModule(),
        new HdrLuminanceModule(),
        new ThreeDimensionalPictureModule(),
        new ThreeDimensionalWaveformModule(),
        new ThreeDimensionalHistogramModule(),
        new ThreeDimensionalScopeModule(),
        new FacesScopeModule(),
        new ShotEvaluatorModule(),
        new AvSyncModule(),
        new VideoViolationsModule(),
        new LineInspectorModule(),
        new AncillaryScopeModule(),
        new CaptionScopeModule(),
        new DiagnosticsScopeModule(),
        new RecorderModule(),
        new ComparisonScopeModule()
    ];

    /// <summary>
    /// Built from All during static initialization, so it must stay declared after All. It reuses
    /// the same instances in the same order and drops any module whose Id is "faces".
    /// </summary>
    public static IReadOnlyList<IScopeModule> Selectable { get; } =
        [.. All.Where(static module => module.Id != "faces")];
}
