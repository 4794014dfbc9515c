/*
 * Records each worker's elapsed Stopwatch ticks and row count in arrays indexed by worker. Reset
 * sizes or clears the arrays and must come before Complete, which needs an index below the worker
 * count.
 */
using System.Diagnostics;

namespace BroadcastMonitor.Scopes;

/// <summary>Worker timing retained only while adaptive profiling is collecting evidence.</summary>
internal sealed class HsvWorkerProfile {
    internal long[] Ticks { get; private set; } = [];
    internal int[] Rows { get; private set; } = [];

    internal void Reset(int workers) {
        if (Ticks.Length != workers) {
            Ticks = new long[workers];
            Rows = new int[workers];
        } else {
            Array.Clear(Ticks);
            Array.Clear(Rows);
        }
    }

    internal void Complete(int worker, long start, int rows) {
        Ticks[worker] = Stopwatch.GetTimestamp() - start;
        Rows[worker] = rows;
    }
}
