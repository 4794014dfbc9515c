/*
 * Renderer, display and split must all match before a held frame is reused.
 */
namespace BroadcastMonitor.Scopes;

readonly record struct ComparisonScopeHoldKey(
    object Renderer,
    ComparisonDisplay Display,
    ComparisonSplit Split) : IEquatable<ComparisonScopeHoldKey>;
