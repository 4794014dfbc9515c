/*
 * Measures the GPU time of a D3D11 operation through a GpuScopeTimer and reports it to the shared
 * performance collector, with a separate CPU sample for the submission. Callers call Begin, submit
 * work, then End, and Poll later to collect the result. Begin polls first and refuses to start
 * while an earlier measurement is still pending. Any exception from the timer disables the
 * instance for good.
 */
using BroadcastMonitor.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

internal sealed class GpuOperationPerformance : IDisposable
{
    private readonly ID3D11Device? device;
    private readonly ID3D11DeviceContext? context;
    private readonly string backend;
    private GpuScopeTimer? timer;
    private OperationPerformanceCollector.Sample observation;
    private OperationPerformanceCollector.Sample cpuObservation;
    private bool pending;
    private bool disabled;
    public string Backend => backend;
    /// <summary>
    /// Fallback used when the adapter cannot be queried; it starts disabled, so Begin always
    /// returns false.
    /// </summary>
    private GpuOperationPerformance() { disabled = true; backend = "D3D11 GPU unknown"; }

    public GpuOperationPerformance(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        using IDXGIDevice dxgi = device.QueryInterface<IDXGIDevice>();
        using IDXGIAdapter adapter = dxgi.GetAdapter();
        AdapterDescription description = adapter.Description;
        // Identifies the adapter by hex vendor, device, subsystem and revision IDs plus its
        // description; Begin stamps it on every workload.
        backend = $"D3D11 GPU {description.VendorId:X4}:{description.DeviceId:X4}:{description.SubsystemId:X8}:{description.Revision:X8}:{description.Description}";
    }

    /// <summary>
    /// An adapter query failure yields a disabled instance instead of an exception.
    /// </summary>
    public static GpuOperationPerformance Create(ID3D11Device device, ID3D11DeviceContext context)
    {
        try { return new GpuOperationPerformance(device, context); }
        catch (Exception) { return new GpuOperationPerformance(); }
    }

    public bool Begin(PerformanceWorkload workload)
    {
        Poll();
        // Only one measurement can be in flight; a pending one must be collected by Poll first.
        if (pending || disabled) return false;
        observation = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(workload with { Backend = backend })
            : default;
        if (!observation.IsActive) return false;
        try
        {
            timer ??= new GpuScopeTimer(device!, context!);
            // The CPU submission sample starts only when the timer's query actually began.
            pending = timer.Begin();
            if (pending) cpuObservation = OperationPerformanceCollector.Shared.IsEnabled
                ? OperationPerformanceCollector.Shared.Begin(workload with
                {
                    Operation = workload.Operation + " submission", Backend = "CPU submission for " + backend
                })
                : default;
            return pending;
        }
        catch (Exception error) { Disable(error); return false; }
    }

    public void End(bool success)
    {
        try
        {
            // On failure the CPU sample is left uncompleted and the GPU sample is reset to
            // default.
            if (success) cpuObservation.Complete();
            timer!.End();
            if (!success) observation = default;
        }
        catch (Exception error) { Disable(error); }
    }

    public void Poll()
    {
        if (!pending || disabled) return;
        try
        {
            // TryTake returns false until the GPU result is ready; pending stays true, so a later
            // Poll retries.
            if (!timer!.TryTake(out ScopeRenderTiming timing)) return;
            pending = false;
            // The timer reports seconds; the collector receives milliseconds.
            observation.CompleteMilliseconds(timing.RenderSeconds * 1000d);
        }
        catch (Exception error) { Disable(error); }
    }

    private void Disable(Exception error)
    {
        // Nothing clears disabled, so after one timer error every later Begin returns false.
        disabled = true; pending = false;
        timer?.Dispose(); timer = null;
    }

    public void Dispose()
    {
        timer?.Dispose(); timer = null; pending = false;
    }
}

/// <summary>Counts D3D11 output readbacks and captures their map, copy and shared-wait times.</summary>
public sealed record OutputReadbackStatistics(
    long Completed, long NotReady, double MapMilliseconds, double CopyMilliseconds,
    double SharedWaitMilliseconds, long SharedNotReady);
