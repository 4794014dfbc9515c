/*
 * Accumulates compliance readings from several streams and reports them as a snapshot with an
 * overall status, all under one lock. Observe records the latest reading per stream. For each
 * (stream, code) pair it keeps counts, the worst excursion and up to twelve recent time ranges. A
 * range is extended while the code keeps appearing on consecutive readings of that stream. Reset
 * clears everything and, by default, stamps a cutoff so readings received before it are dropped.
 * Read derives the status from what has been gathered since the last reset and copies the
 * histories out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BroadcastMonitor.Scopes;

public sealed record SignalComplianceSummary(string Stream, string Description, long Observations, long Ranges,
    TimeSpan First, TimeSpan Last, SignalComplianceIssue Worst, SignalComplianceRange[] Recent);

public sealed record SignalComplianceSnapshot(SignalComplianceStatus Status, string[] Profiles, SignalComplianceSummary[] Issues,
    long Observations, string Coverage);

public sealed class SignalComplianceHistory
{
    private readonly Lock sync = new();
    private readonly Dictionary<(string Stream, string Code), IssueHistory> issues = new();
    private readonly Dictionary<string, SignalComplianceObservation> latest = new();
    private readonly Dictionary<string, HashSet<string>> active = new();
    /// <summary>
    /// resetAt holds a Stopwatch timestamp; Reset(false) sets it to 0, which lets every
    /// non-negative ReceivedAt through.
    /// </summary>
    private long observations, resetAt;
    private bool incomplete;

    public void Reset(bool discardInFlight = true)
    {
        lock (sync)
        {
            issues.Clear(); latest.Clear(); active.Clear();
            observations = 0;
            incomplete = false;
            resetAt = discardInFlight ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        }
    }

    public void Observe(SignalComplianceObservation reading)
    {
        lock (sync)
        {
            // A ReceivedAt of 0 is exempt from the cutoff, so such readings are always accepted.
            if (reading.ReceivedAt != 0 && reading.ReceivedAt < resetAt) return;
            latest.TryGetValue(reading.Stream, out var previous);
            latest[reading.Stream] = reading;
            observations++;
            // Once any incomplete reading arrives, the flag stays set until the next Reset.
            incomplete |= !reading.Complete;
            // These are the codes seen on this stream's previous reading, null if this is its
            // first.
            active.TryGetValue(reading.Stream, out var previousCodes);
            var currentCodes = new HashSet<string>();
            foreach (var issue in reading.Issues)
            {
                currentCodes.Add(issue.Code);
                if (!issues.TryGetValue((reading.Stream, issue.Code), out var history))
                    issues[(reading.Stream, issue.Code)] = history = new(reading.Stream, issue, reading.Start);
                history.Count++;
                history.Last = reading.End;
                if (issue.Excursion > history.Worst.Excursion) history.Worst = issue;
                var tail = history.Recent.LastOrDefault();
                // The open range is extended only if the code was also on the previous reading and
                // time has not moved backwards against the tail or the previous reading. For
                // example, code X on readings starting at 1s and 2s gives one range; if X is
                // absent at 3s and back at 4s, a second range opens and RangeCount becomes 2.
                if (previousCodes?.Contains(issue.Code) == true && tail is not null && reading.Start >= tail.Start &&
                    !(previous is not null && reading.Start < previous.Start))
                {
                    // Ranges are records, so the tail is replaced with an updated copy rather than
                    // mutated.
                    history.Recent[^1] = tail with
                    {
                        End = reading.End, Observations = tail.Observations + 1,
                        Worst = issue.Excursion > tail.Worst.Excursion ? issue : tail.Worst
                    };
                }
                else
                {
                    history.RangeCount++;
                    // Only the twelve newest ranges are kept, but RangeCount still counts every
                    // range ever opened.
                    if (history.Recent.Count == 12) history.Recent.RemoveAt(0);
                    history.Recent.Add(new(reading.Start, reading.End, 1, issue));
                }
            }
            // This is replaced even when empty, so a reading without a code breaks that code's
            // range.
            active[reading.Stream] = currentCodes;
        }
    }

    public SignalComplianceSnapshot Read(int expectedStreams)
    {
        lock (sync)
        {
            // Any recorded issue outranks everything; Pass needs every expected stream seen,
            // no incomplete reading since reset, and evidence from each stream's latest reading.
            var status = issues.Count > 0 ? SignalComplianceStatus.Fail :
                latest.Count < expectedStreams || latest.Count == 0 ? SignalComplianceStatus.Waiting :
                !incomplete && latest.Values.All(value => value.HasEvidence) ? SignalComplianceStatus.Pass :
                SignalComplianceStatus.Unknown;
            // Profiles and Issues follow dictionary enumeration order, and each Recent list is
            // copied into a new array.
            return new(status,
                latest.Values.Select(value => $"{value.Stream}: {value.Profile}").ToArray(),
                issues.Values.Select(value => new SignalComplianceSummary(value.Stream, value.Worst.Description,
                    value.Count, value.RangeCount, value.First, value.Last, value.Worst, [.. value.Recent])).ToArray(),
                observations, incomplete
                    ? "Coverage interrupted since reset; unobserved signal cannot be certified."
                    : "Checks cover observed input samples before LUTs and analysis regions; not full delivery certification.");
        }
    }

    /// <summary>
    /// The hh specifier shows only the hours component, so whole days are not shown.
    /// </summary>
    public static string FormatTime(TimeSpan time) => time.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Mutable per-(stream, code) state, touched only while the owning lock is held.
    /// </summary>
    private sealed class IssueHistory(string stream, SignalComplianceIssue issue, TimeSpan time)
    {
        public readonly string Stream = stream;
        public readonly TimeSpan First = time;
        public SignalComplianceIssue Worst = issue;
        /// <summary>
        /// Last is the End of the most recent reading that carried the code.
        /// </summary>
        public TimeSpan Last;
        public long Count, RangeCount;
        public readonly List<SignalComplianceRange> Recent = [];
    }
}
