/*
 * Pairs per-consumer evaluator counts with per-resource face cache counts.
 */
namespace BroadcastMonitor.Scopes;

internal sealed record EvaluatorActivitySnapshot(
    EvaluatorCounts[] Evaluators,
    FaceCacheCounts[] FaceCache);
