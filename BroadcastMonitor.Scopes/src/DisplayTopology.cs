using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// The displays attached to the desktop, read from DXGI outputs: which adapter drives each one,
/// where it sits, its DPI and refresh rate.
/// </summary>
internal static class DisplayTopology
{
    private static IReadOnlyList<ScopeDisplay>? cached;

    /// <summary>The attached displays; refresh reads them again instead of using the last list.</summary>
    internal static IReadOnlyList<ScopeDisplay> Read(bool refresh = false)
    {
        if (!refresh && cached is { } known) return known;
        var displays = new List<ScopeDisplay>();
        if (OperatingSystem.IsWindows())
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint index = 0; factory.EnumAdapters1(index, out var adapter).Success; index++)
            using (adapter)
            {
                var luid = adapter.Description1.Luid;
                string adapterId = ScopeGpuSelection.FindByLuid((long)luid.HighPart << 32 | luid.LowPart)?.Id ?? "";
                for (uint output = 0; adapter.EnumOutputs(output, out var attached).Success; output++)
                using (attached)
                {
                    var description = attached.Description;
                    if (!description.AttachedToDesktop) continue;
                    var bounds = description.DesktopCoordinates;
                    GetDpiForMonitor(description.Monitor, 0, out uint dpiX, out uint dpiY);
                    displays.Add(new(description.DeviceName, adapterId, bounds.Left, bounds.Top,
                        bounds.Right - bounds.Left, bounds.Bottom - bounds.Top,
                        dpiX == 0 ? 96 : dpiX, dpiY == 0 ? 96 : dpiY, RefreshRate(description.DeviceName)));
                }
            }
        }
        cached = displays;
        return displays;
    }

    /// <summary>The display that holds most of the window, or null before it has a handle.</summary>
    internal static ScopeDisplay? ForWindow(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0 || !OperatingSystem.IsWindows()) return null;
        var monitor = MonitorFromWindow(handle, 2);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref info)) return null;
        var displays = Read();
        return displays.FirstOrDefault(display => display.Id == info.Device)
            ?? Read(true).FirstOrDefault(display => display.Id == info.Device);
    }

    /// <summary>Centres the window on the display, in that display's device-independent units.</summary>
    internal static void Position(Window window, ScopeDisplay display)
    {
        double scaleX = display.DpiX / 96.0, scaleY = display.DpiY / 96.0;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = display.Left / scaleX + Math.Max(0, (display.Width / scaleX - window.Width) / 2);
        window.Top = display.Top / scaleY + Math.Max(0, (display.Height / scaleY - window.Height) / 2);
    }

    private static uint RefreshRate(string device)
    {
        var context = CreateDC(null, device, null, 0);
        if (context == 0) return 0;
        try { return (uint)Math.Max(0, GetDeviceCaps(context, 116)); }
        finally { DeleteDC(context); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfo
    {
        public int Size;
        public RawRectangle Monitor, Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawRectangle { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateDCW")]
    private static extern nint CreateDC(string? driver, string device, string? output, nint mode);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(nint context, int index);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint context);
}

/// <summary>
/// Chooses the adapter a scope surface renders on: the adapter chosen for the element, or, when
/// that is Automatic, the adapter driving the display the element's window is on. A benchmark
/// window keeps the chosen adapter wherever it sits.
/// </summary>
internal static class ScopeDisplayRouting
{
    internal static readonly DependencyProperty BenchmarkProperty =
        DependencyProperty.RegisterAttached("Benchmark", typeof(bool), typeof(ScopeDisplayRouting),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    internal static string Resolve(FrameworkElement element)
    {
        string chosen = ScopeGpuSelection.GetAdapter(element);
        if (chosen.Length != 0 || (bool)element.GetValue(BenchmarkProperty))
            return ScopeGpuSelection.Resolve(chosen);
        var window = Window.GetWindow(element);
        return ScopeGpuSelection.Resolve(window is null ? "" : DisplayTopology.ForWindow(window)?.AdapterId ?? "");
    }
}
