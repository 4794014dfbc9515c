/*
 * Caps parallel scope loops at half the cores beyond two, clamped 1–4, so 8 cores give 3.
 */
namespace BroadcastMonitor.Scopes;

internal static class ScopeParallel
{
    public static int MaxDegree { get; } = Math.Clamp((Environment.ProcessorCount - 2) / 2, 1, 4);

    public static ParallelOptions Options { get; } = new()
    {
        MaxDegreeOfParallelism = MaxDegree
    };
}
