/*
 * Lists the machine's hardware DXGI adapters under stable ids, lets a WPF tree carry a chosen
 * adapter id down to its children, and creates Direct3D 11 devices on that adapter. The option
 * list puts an "Automatic" entry with an empty id first, and Resolve turns any id, known or not,
 * into a real adapter id when one exists. ScopeGraphicsDevice shares one device per dispatcher and
 * resolved adapter with a user count, and lets surfaces take turns on GPU analysis through a gate
 * whose leases stay held until the work is forgotten.
 */
using System.Windows;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

public sealed record ScopeGpuOption(string Id, string Name)
{
    public override string ToString() => Name;
}

public static class ScopeGpuSelection
{
    public const string SettingKey = "gpuAdapter";
    /// <summary>
    /// Inherits, so setting the id on a container applies to every descendant that does not set its
    /// own.
    /// </summary>
    public static readonly DependencyProperty AdapterProperty =
        DependencyProperty.RegisterAttached("Adapter", typeof(string), typeof(ScopeGpuSelection),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.Inherits));

    private static readonly Lazy<IReadOnlyList<ScopeGpuOption>> adapters = new(Discover);
    /// <summary>
    /// Needs at least one hardware adapter besides the Automatic entry and a device that can
    /// actually be created; the answer is computed once and cached.
    /// </summary>
    private static readonly Lazy<bool> threeDimensionalSupport = new(() =>
    {
        try
        {
            if (Options().Count < 2) return false;
            CreateDevice(Resolve(""), out var device, out var context);
            using (device) using (context) return true;
        }
        catch
        {
            return false;
        }
    });

    public static bool IsSupported(IScopeView view) => view is RealtimeScopeView or AudioScopeView;
    public static bool SupportsThreeDimensionalScope => threeDimensionalSupport.Value;

    public static string GetAdapter(DependencyObject element) => (string)element.GetValue(AdapterProperty);
    public static void SetAdapter(DependencyObject element, string? id) => element.SetValue(AdapterProperty, id ?? "");

    /// <summary>
    /// Two identical cards share every field but the trailing occurrence, for example ending in :0
    /// and :1.
    /// </summary>
    private static string Identity(AdapterDescription1 description, int occurrence) =>
        $"{description.VendorId:X8}:{description.DeviceId:X8}:{description.SubsystemId:X8}:{description.Revision:X8}:{description.Description}:{occurrence}";

    private static IEnumerable<(string Id, uint Index, IDXGIAdapter1 Adapter)> Enumerate(IDXGIFactory1 factory)
    {
        var occurrences = new Dictionary<string, int>();
        // Enumeration ends at the first index the factory rejects; callers own each yielded
        // adapter and must dispose it.
        for (uint index = 0; factory.EnumAdapters1(index, out var adapter).Success; index++)
        {
            var description = adapter.Description1;
            if ((description.Flags & AdapterFlags.Software) != 0)
            {
                adapter.Dispose();
                continue;
            }

            var stableName = Identity(description, 0);
            // The first sighting gets 0 and stores 1, so the next identical adapter gets 1.
            var occurrence = occurrences.GetValueOrDefault(stableName);
            occurrences[stableName] = occurrence + 1;
            yield return (Identity(description, occurrence), index, adapter);
        }
    }

    public static IReadOnlyList<ScopeGpuOption> Options() => adapters.Value;

    /// <summary>
    /// Enumerates afresh on every call instead of using the cached list.
    /// </summary>
    internal static IReadOnlyList<ScopeGpuOption> InferenceOptions() => Discover();

    internal static ScopeGpuOption? FindByLuid(long luid)
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        foreach (var (id, _, adapter) in Enumerate(factory))
        using (adapter)
        {
            var value = adapter.Description1.Luid;
            // The adapter's LUID is rebuilt as a 64-bit value, with the high part in the upper 32
            // bits, for comparison.
            if (((long)value.HighPart << 32 | value.LowPart) == luid) return new ScopeGpuOption(id, adapter.Description1.Description);
        }

        return null;
    }

    private static IReadOnlyList<ScopeGpuOption> Discover()
    {
        var values = new List<ScopeGpuOption>(1) { new("", "Automatic") };
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        foreach (var (id, _, adapter) in Enumerate(factory))
        using (adapter)
            values.Add(new(id, adapter.Description1.Description));
        return values;
    }

    public static int GetDxgiIndex(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        foreach (var (adapterId, index, adapter) in Enumerate(factory))
        using (adapter)
            if (adapterId == id) return checked((int)index);
        throw new InvalidOperationException("The selected object-selection GPU is unavailable. Choose CPU or another GPU in App settings.");
    }

    internal static string Resolve(string id)
    {
        var current = Options();
        // Skip(1) passes over the Automatic entry, so an unknown or empty id resolves to the first
        // hardware adapter, and to "" only when no hardware adapter exists.
        return current.Skip(1).FirstOrDefault(option => option.Id == id)?.Id
            ?? current.Skip(1).FirstOrDefault()?.Id
            ?? "";
    }

    internal static bool UsesDefaultAdapter(DependencyObject element) =>
        (element is FrameworkElement visual ? ScopeDisplayRouting.Resolve(visual) : Resolve(GetAdapter(element))) == Resolve("");

    internal static void CreateDevice(string id, out ID3D11Device device, out ID3D11DeviceContext context)
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        IDXGIAdapter1? selected = null;
        foreach (var (adapterId, _, adapter) in Enumerate(factory))
        {
            // Adapters that do not match are disposed at once; the match is kept until the device
            // exists.
            if (adapterId == id) selected = adapter;
            else adapter.Dispose();
        }
        using (selected)
        {
            D3D11.D3D11CreateDevice(
                selected,
                selected is null ? Vortice.Direct3D.DriverType.Hardware : Vortice.Direct3D.DriverType.Unknown,
                DeviceCreationFlags.BgraSupport,
                new[] { Vortice.Direct3D.FeatureLevel.Level_11_0 },
                out device, out _, out context).CheckError();
        }
    }
}

internal sealed class ScopeGraphicsDevice : IDisposable
{
    /// <summary>
    /// Keyed weakly by dispatcher, so a dispatcher's devices do not keep it alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        System.Windows.Threading.Dispatcher,
        Dictionary<string, ScopeGraphicsDevice>> Devices = new();

    private readonly string adapter;
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    private int users;
    private readonly ScopeDispatcherProbe? probe;
    private readonly FairRenderGate analysisGate = new(ScopeScheduling.GpuAnalysisDepth);
    private readonly List<(PhysicalDrawingSurface Surface, IDisposable Lease, long Started)> activeAnalyses = [];

    internal bool HasPictureWaiters => analysisGate.HasPriorityWaiters;

    internal async Task<bool> BeginAnalysisAsync(PhysicalDrawingSurface surface)
    {
        dispatcher.VerifyAccess();
        long waited = ScopeUiWork.Start();
        var lease = await analysisGate.EnterAsync(surface.PicturePriority);
        // If the await resumed on another thread, the lease is released before VerifyAccess
        // throws.
        if (!dispatcher.CheckAccess())
        {
            lease.Dispose();
            dispatcher.VerifyAccess();
        }
        if (waited != 0) ScopeUiWork.End("gpu-analysis-wait-" + surface.TraceName, waited);
        // The surface may have switched devices while waiting; the slot is then released at once.
        if (!surface.UsesGraphics(this))
        {
            lease.Dispose();
            return false;
        }
        surface.PreparingAnalysis = true;
        activeAnalyses.Add((surface, lease, ScopeUiWork.Start()));
        return true;
    }

    internal void PollAnalysis()
    {
        // Walks backwards because ForgetAnalysis removes entries from this list.
        for (int i = activeAnalyses.Count - 1; i >= 0; i--)
        {
            var surface = activeAnalyses[i].Surface;
            surface.FinishAnalysisDraw();
            surface.PublishPendingImage();
            if (!surface.HasPendingAnalysis) ForgetAnalysis(surface);
        }
    }

    internal void ForgetAnalysis(PhysicalDrawingSurface surface)
    {
        for (int i = activeAnalyses.Count - 1; i >= 0; i--)
            if (ReferenceEquals(activeAnalyses[i].Surface, surface))
            {
                var lease = activeAnalyses[i].Lease;
                if (activeAnalyses[i].Started != 0)
                    ScopeUiWork.End("gpu-analysis-hold-" + surface.TraceName, activeAnalyses[i].Started);
                activeAnalyses.RemoveAt(i);
                // Disposing the lease frees the gate slot for the next waiting surface.
                lease.Dispose();
            }
    }

    internal ID3D11Device1 Device { get; }
    internal ID3D11DeviceContext1 Context { get; }

    private ScopeGraphicsDevice(System.Windows.Threading.Dispatcher dispatcher, string adapter)
    {
        this.dispatcher = dispatcher;
        this.adapter = adapter;
        ScopeGpuSelection.CreateDevice(adapter, out var device, out var context);
        using (device)
        using (context)
        {
            // QueryInterface takes its own reference, so the base interfaces can be released by
            // the using blocks.
            Device = device.QueryInterface<ID3D11Device1>();
            try
            {
                Context = context.QueryInterface<ID3D11DeviceContext1>();
            }
            catch
            {
                // Releases the already-obtained device so a failed context query leaks nothing.
                Device.Dispose();
                throw;
            }
        }
        if (BroadcastMonitor.Core.SignalPathTrace.Enabled)
            probe = new ScopeDispatcherProbe(dispatcher);
    }

    internal static ScopeGraphicsDevice Acquire(System.Windows.Threading.Dispatcher dispatcher, string adapter = "")
    {
        dispatcher.VerifyAccess();
        // Resolving first makes different ids that map to one adapter share a single device.
        adapter = ScopeGpuSelection.Resolve(adapter);
        var adapters = Devices.GetOrCreateValue(dispatcher);
        if (!adapters.TryGetValue(adapter, out var device))
        {
            device = new(dispatcher, adapter);
            adapters.Add(adapter, device);
        }
        device.users++;
        return device;
    }

    public void Dispose()
    {
        dispatcher.VerifyAccess();
        // The count is changed only on the dispatcher thread, so no interlocked update is used.
        if (--users != 0) return;
        if (Devices.TryGetValue(dispatcher, out var adapters)) adapters.Remove(adapter);
        probe?.Dispose();
        // Clearing state and flushing before release drops the pipeline bindings and sends any
        // queued commands.
        Context.ClearState();
        Context.Flush();
        Context.Dispose();
        Device.Dispose();
    }
}
