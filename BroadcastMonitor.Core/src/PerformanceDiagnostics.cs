/*
 * Times operations into bounded aggregates keyed by workload and power state, starting at most one
 * sample per group per second. SetPowerState publishes an immutable context, and a null context
 * turns collection off. Begin captures the current context and returns a Sample whose Complete or
 * Dispose feeds the elapsed milliseconds back. Those milliseconds update a running mean, M2 and a
 * log-scale histogram under the lock. Snapshot copies only the groups that hold at least one
 * recorded sample.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
namespace BroadcastMonitor.Core;
/// <summary>Non-identifying power state attached to an aggregate backend-timing bucket.</summary>
public sealed record PerformancePowerState(
string Source,
string Mode,
bool EnergySaver
);
/// <summary>Workload dimensions, rounded media dimensions, and one explicit stage.</summary>
public readonly record struct PerformanceWorkload(
string Operation,
string Backend,
int Width = 0,
int Height = 0,
string Format = "",
string Mode = "",
int TargetWidth = 0,
int TargetHeight = 0,
int SampleRate = 0
)
{
public PerformanceStage Stage { get; init; } = PerformanceStage.Unspecified;

/// <summary>
/// An empty string is stored as null, so a default workload and one given an empty Resource compare
/// equal and share a group.
/// </summary>
readonly string? resource;
public string Resource {
get => resource ?? "";
init => resource = string.IsNullOrEmpty(value) ? null : value;
}
}
/// <summary>One aggregate only: no per-frame/event records are retained.</summary>
public sealed record PerformanceSummary(
PerformanceWorkload Workload,
PerformancePowerState Power,
long Count,
double MeanMilliseconds,
double M2,
long[] Histogram,
DateTime LastSeenUtc
);
/// <summary>Bounded, lock-protected collector.</summary>
public sealed class OperationPerformanceCollector
{
public const int MaximumGroups = 256;

/// <summary>
/// Null means observation is off. Each power change swaps in a new instance, and that identity is
/// what invalidates in-flight samples.
/// </summary>
OperationPerformanceCollector.Context? context;
readonly Lock sync = new();
readonly Dictionary<(PerformanceWorkload Workload, PerformancePowerState Power), Group> groups = new();

sealed class Group
{
public PerformanceSummary Summary = default!;
/// <summary>
/// A stopwatch timestamp of the last sample that was started; zero means no sample has started yet.
/// </summary>
public long LastSample;
}

/// <summary>Current power context.</summary>
public PerformancePowerState? PowerState => Volatile.Read(in context)?.Power;

/// <summary>Whether observation is enabled.</summary>
public bool IsEnabled => Volatile.Read(in context) is not null;

/// <summary>Switches the next sample and aggregate bucket to a new power context.</summary>
public void SetPowerState(PerformancePowerState? power) {
// Power states compare by record value, so setting an equal state keeps the current context and
// pending samples stay valid.
if (Volatile.Read(in context)?.Power != power) Volatile.Write(ref context, power is null ? null : new Context(power));
}

/// <summary>Starts a timed, sub-sampled span.</summary>
public Sample Begin(PerformanceWorkload workload) {
var observed = Volatile.Read(in context);
if (observed is null) return default;
var started = Stopwatch.GetTimestamp();
using (sync.EnterScope()) {
var key = (workload, observed.Power);
if (!groups.TryGetValue(key, out var group)) {
// When the table holds 256 groups, the group with the oldest LastSeenUtc is evicted, which is its
// creation time or its last completion.
if (groups.Count == MaximumGroups)
groups.Remove(groups.MinBy(pair => pair.Value.Summary.LastSeenUtc).Key);
group = new Group { Summary = new(
workload, observed.Power, 0, 0, 0, new long[20], DateTime.UtcNow)
};
groups.Add(key, group);
}
// Sub-sampling: if the last sample for this group started under one second ago, an inactive
// default Sample is returned.
if (group.LastSample != 0 && Stopwatch.GetElapsedTime(group.LastSample, started).TotalSeconds < 1) return default;
group.LastSample = started;
return new Sample(this, observed, workload, started);
}
}

void Complete(object observedContext, PerformanceWorkload workload, double milliseconds) {
var observed = Volatile.Read(in context);
// A sample begun under an earlier power context is dropped. The check repeats inside the lock
// because the context can change meanwhile.
if (!ReferenceEquals(observed, observedContext)) return;
if (!double.IsFinite(milliseconds) || milliseconds <= 0) return;
using (sync.EnterScope()) {
if (!ReferenceEquals(observed, Volatile.Read(in context)) ||
!groups.TryGetValue((workload, observed!.Power), out var group)) return;
var summary = group.Summary;
var count = summary.Count + 1;
// Welford's update: mean moves by delta/count, and M2 accumulates the squared deviations, so
// variance is M2/(Count-1).
var delta = milliseconds - summary.MeanMilliseconds;
var mean = summary.MeanMilliseconds + delta / count;
// Buckets double from 0.125 ms. For example, 1 ms gives 8, then log2 gives 3, so bucket 3; 100 ms
// gives 800, about 9.64, so bucket 10. Anything under 0.125 ms lands in 0, and anything over 32768
// ms lands in 19.
var bucket = Math.Clamp((int)Math.Ceiling(Math.Log2(milliseconds / .125)), 0, 19);
// The histogram array is mutated in place and shared by the new record below, which is why
// Snapshot clones it.
summary.Histogram[bucket]++;
group.Summary = summary with {
Count = count,
MeanMilliseconds = mean,
M2 = summary.M2 + delta * (milliseconds - mean),
LastSeenUtc = DateTime.UtcNow
};
}
}

/// <summary>Immutable aggregates for optional local diagnostics; no per-sample data is returned.</summary>
public PerformanceSummary[] Snapshot() {
// Groups created by Begin that never completed have Count 0 and are skipped.
using (sync.EnterScope())
return groups.Values.Where(group => group.Summary.Count > 0)
.Select(group => group.Summary with { Histogram = (long[])group.Summary.Histogram.Clone() })
.ToArray();
}

/// <summary>Timed segment. An inactive sample performs no timing work.</summary>
public readonly struct Sample : IDisposable
{
readonly OperationPerformanceCollector? owner;
readonly object context;
readonly PerformanceWorkload workload;
readonly long started;

internal Sample(OperationPerformanceCollector owner, object context, PerformanceWorkload workload, long started) {
this.owner = owner;
this.context = context;
this.workload = workload;
this.started = started;
}

/// <summary>
/// A default Sample has no owner, so Complete and Dispose do nothing.
/// </summary>
public bool IsActive => owner is not null;
public void Complete() {
if (owner is not null) owner.Complete(context, workload, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
}
/// <summary>Completes using elapsed time supplied by the caller.</summary>
public void CompleteMilliseconds(double milliseconds) => owner?.Complete(context, workload, milliseconds);
/// <summary>Completes the span where it is scoped by <c>using</c>.</summary>
public void Dispose() => Complete();
}

public static OperationPerformanceCollector Shared { get; } = new();
sealed record Context(PerformancePowerState Power);
}
