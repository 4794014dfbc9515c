using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BroadcastMonitor.App;

/// <summary>Matches the system title bar to the program's dark theme.</summary>
internal static partial class WindowTheme
{
    private const int UseImmersiveDarkMode = 20;
    [LibraryImport("dwmapi.dll")] private static partial int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>Call once the window has a handle (SourceInitialized); older Windows versions ignore it.</summary>
    internal static void ApplyDarkTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var enabled = 1;
        _ = DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref enabled, sizeof(int));
    }
}
