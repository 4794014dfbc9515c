/*
 * Measures how far the GPU lags behind draws by ending an event query after each draw in a fixed
 * ring of 64 slots. Each Draw first retires finished queries from the head, then marks the new
 * draw at the tail, or counts it as unmarked when the ring is full. Counters are published as an
 * immutable snapshot via a volatile write so other threads can read Statistics without locks. A
 * query failure records the error and disposes the probe, after which Draw and Upload do nothing.
 */
using Vortice.Direct3D11;

namespace BroadcastMonitor.Scopes;

public sealed record GpuQueueStatistics(
    long Draws, long CompletedMarkers, int PendingMarkers, int PeakPendingMarkers,
    long UnmarkedDraws, long SubmittedSourceBytes, string? Error);

internal sealed class GpuQueueProbe : IDisposable
{
    internal const int Capacity = 64;
    private readonly ID3D11Query[] queries = new ID3D11Query[Capacity];
    private readonly Action<int> submit;
    private readonly Func<int, bool> ready;
    private int head, count, peak;
    private long draws, completed, unmarked, uploads;
    private bool disposed;
    private string? error;
    private GpuQueueStatistics statistics = new(0, 0, 0, 0, 0, 0, null);
    internal GpuQueueStatistics Statistics => Volatile.Read(in statistics);

    internal GpuQueueProbe(ID3D11Device device, ID3D11DeviceContext context)
    {
        submit = index =>
        {
            // Queries are created lazily per slot and reused on later passes round the ring.
            queries[index] ??= device.CreateQuery(new(QueryType.Event, QueryFlags.None));
            context.End(queries[index]);
        };
        ready = index =>
        {
            // DoNotFlush polls without pushing queued commands; code 0 means the event is reached,
            // and CheckError turns failures into exceptions that Draw catches.
            var result = context.GetData(queries[index], nint.Zero, 0, AsyncGetDataFlags.DoNotFlush);
            result.CheckError();
            return result.Code == 0;
        };
    }

    internal GpuQueueProbe(Action<int> submit, Func<int, bool> ready)
    {
        this.submit = submit;
        this.ready = ready;
    }

    internal void Upload(long bytes)
    {
        if (!disposed) uploads += bytes;
    }

    internal void Draw()
    {
        if (disposed) return;
        draws++;
        try
        {
            // Retirement stops at the first unfinished slot, so completions count in submission
            // order.
            while (count > 0 && ready(head)) { head = (head + 1) % Capacity; count--; completed++; }
            if (count == Capacity) unmarked++;
            else
            {
                // Head 62 with 3 pending gives slot (62+3)%64 = 1.
                int index = (head + count) % Capacity;
                submit(index);
                count++;
                peak = Math.Max(peak, count);
            }
        }
        catch (Exception exception)
        {
            error = exception.ToString();
            Dispose();
        }
        Volatile.Write(ref statistics,
            new(draws, completed, count, peak, unmarked, uploads, error));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var query in queries)
        {
            try { query?.Dispose(); }
            catch (Exception exception) { error ??= exception.ToString(); }
        }
    }
}
