/*
 * A phase reading pairs an array of X/Y points with one correlation value.
 */
namespace BroadcastMonitor.Scopes;

public readonly record struct AudioPhasePoint(double X, double Y);

public sealed record AudioPhaseReading(AudioPhasePoint[] Points, double Correlation);
