namespace BroadcastMonitor.Scopes;

/// <summary>
/// What the visible scope benchmark measured. Rates are per second, losses are fractions, and the
/// timing figures are 95th percentiles across the measured views, the worst view counting.
/// </summary>
internal sealed record PresentationMetrics(
    double Elapsed,
    double WorstPublishRate,
    double PublicationLoss,
    double CadenceIntervalMilliseconds95,
    double PublicationAgeMilliseconds95,
    double DispatcherLagMilliseconds95,
    double GpuMilliseconds95,
    int PublishedTotal,
    int GpuCompletionTotal,
    string PublicationPath)
{
    /// <summary>Each view's rendering method, with evaluators only.</summary>
    internal string[]? RenderingMethods { get; init; }
    internal EvaluatorActivitySnapshot? Activity { get; init; }
}
