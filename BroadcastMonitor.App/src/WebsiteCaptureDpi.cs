using System;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.App;

internal static partial class WebsiteCaptureDpi
{
    [LibraryImport("user32.dll", SetLastError = true)] private static partial IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    /// <summary>
    /// Must run on the capture thread before any layout or capture work on it.
    /// </summary>
    internal static void Initialize()
    {
        // A DPI-unaware thread context sees 96 DPI regardless of the desktop scaling,
        // so managed units on this thread match the target capture pixels.
        if (SetThreadDpiAwarenessContext(new IntPtr(-1)) == IntPtr.Zero)
            throw new InvalidOperationException("Could not establish the private 96-DPI website capture context.");
    }
}
