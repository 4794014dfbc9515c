using System;
using BroadcastMonitor.Core;
using Vortice.Direct3D11;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Carries a sampled frame through preparation and GPU execution.
/// </summary>
readonly record struct ScopeRenderTiming(
    double StartedAt,
    double PreparationSeconds,
    double FrameInterval,
    int Generation,
    int Revision,
    double RenderSeconds = 0);

/// <summary>
/// One in-flight frame's GPU timing queries. Persistent queries are reused to
/// avoid per-frame device creation.
/// </summary>
sealed class GpuScopeTimer : IDisposable
{
    readonly ID3D11DeviceContext context;
    readonly ID3D11Query disjoint;
    readonly ID3D11Query start;
    readonly ID3D11Query end;
    bool pending;
    bool valid;
    ScopeRenderTiming timing;
    double submissionSeconds;
    OperationPerformanceCollector.Sample observation;
    OperationPerformanceCollector.Sample cpuObservation;

    public GpuScopeTimer(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.context = context;
        try
        {
            disjoint = device.CreateQuery(new(QueryType.TimestampDisjoint));
            start = device.CreateQuery(new(QueryType.Timestamp));
            end = device.CreateQuery(new(QueryType.Timestamp));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Starts one GPU interval; rejects a second frame while queries are pending.
    /// </summary>
    public bool Begin(
        ScopeRenderTiming sample = default,
        OperationPerformanceCollector.Sample observation = default,
        OperationPerformanceCollector.Sample cpuObservation = default)
    {
        // Only one query set is in flight; a new frame is refused until TryTake has drained the
        // previous results.
        if (pending)
            return false;
        timing = sample;
        this.observation = observation;
        this.cpuObservation = cpuObservation;
        // The disjoint query brackets both timestamps so a clock change during the interval
        // invalidates the measurement.
        context.Begin(disjoint);
        context.End(start);
        pending = valid = true;
        return true;
    }

    /// <summary>
    /// Closes timestamps after the frame's draw submission.
    /// </summary>
    public void End(double cpuSeconds = 0)
    {
        context.End(end);
        context.End(disjoint);
        submissionSeconds = cpuSeconds;
        // A discarded frame still closes its queries but records no CPU observation.
        if (valid)
            cpuObservation.CompleteMilliseconds(cpuSeconds * 1000);
    }

    /// <summary>
    /// Makes future TryTake calls drain and reject a superseded frame.
    /// </summary>
    public void Discard() => valid = false;

    /// <summary>
    /// Completes at most one query set without blocking.
    /// </summary>
    public bool TryTake(out ScopeRenderTiming sample)
    {
        sample = default;
        // Returns false without changing state until all three query results are available, so
        // callers can poll each frame.
        if (!pending ||
            !TryRead(disjoint, out QueryDataTimestampDisjoint timestamps) ||
            !TryRead(start, out ulong first) ||
            !TryRead(end, out ulong last))
        {
            return false;
        }

        // Pending clears once the results are read, even for a discarded frame, freeing the timer
        // for the next Begin.
        pending = false;
        if (!valid)
            return false;
        // Ticks become milliseconds through the frequency; e.g. 2,000,000 ticks at 1 GHz gives 2
        // ms. Disjoint, zero-frequency or reversed readings produce NaN.
        double gpuMilliseconds =
            !timestamps.Disjoint && timestamps.Frequency > 0 && last >= first
                ? (last - first) * 1000.0 / timestamps.Frequency
                : double.NaN;
        observation.CompleteMilliseconds(gpuMilliseconds);
        // Render time is preparation plus the longer of CPU submission and GPU execution; e.g. 1
        // ms prep, 3 ms submission, 2 ms GPU gives 4 ms.
        double gpu = !timestamps.Disjoint && timestamps.Frequency > 0 && last >= first
            ? timing.PreparationSeconds + Math.Max(
                submissionSeconds, (last - first) / (double)timestamps.Frequency)
            : double.NaN;
        sample = timing with { RenderSeconds = gpu };
        return true;
    }

    unsafe bool TryRead<T>(ID3D11Query query, out T value)
        where T : unmanaged
    {
        T data = default;
        // DoNotFlush keeps polling from forcing command submission; a not-ready result returns a
        // success code other than zero, and only real errors throw.
        SharpGen.Runtime.Result result = context.GetData(
            query, (nint)(&data), (uint)sizeof(T),
            AsyncGetDataFlags.DoNotFlush);
        result.CheckError();
        value = data;
        return result.Code == 0;
    }

    public void Dispose()
    {
        end?.Dispose();
        start?.Dispose();
        disjoint?.Dispose();
    }
}
