/*
 * Binds the AJA native bridge library through P/Invoke and exposes it as IAjaApi. Ports and modes
 * are read into fixed-size arrays sized by the native count, and every call with a numeric result
 * goes through Check, which turns negative codes into exceptions carrying the bridge's last error
 * text. AjaPort and AjaMode mirror native sequential structs with fixed-length ANSI names, and
 * AjaMode converts itself into the core VideoMode. The session handle returned by Open is passed
 * to Read, Write and Close.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Aja;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct AjaPort
{
    public ulong Serial;
    public int Connector;
    public int Output;
    public int Busy;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Name;
    /// <summary>
    /// A stable textual key: serial 0x1A with connector 2 gives "000000000000001A/2", independent
    /// of the current culture.
    /// </summary>
    public readonly string Id => $"{Serial:X16}/{Connector.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct AjaMode
{
    public int Id;
    public int Width;
    public int Height;
    public int RowBytes;
    public int Scan;
    public uint Duration;
    public uint Scale;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
    /// <summary>
    /// Scan 0 maps to progressive and every other value to interlaced; the mode id becomes its
    /// invariant decimal string.
    /// </summary>
    public readonly VideoMode ToVideoMode() => new(Id.ToString(System.Globalization.CultureInfo.InvariantCulture), Name, Width, Height, Duration,
        Scale, Scan == 0 ? VideoScanType.Progressive : Scan == 2 ? VideoScanType.Interlaced : VideoScanType.Interlaced);
}

internal sealed class AjaNative : IAjaApi
{
    private const string Library = "BroadcastMonitor.Aja.Native.dll";

    /// <summary>
    /// A single shared instance, used by both the provider and the diagnostics.
    /// </summary>
    internal static readonly AjaNative Instance = new();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int bm_aja_abi();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern nint bm_aja_error();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int bm_aja_ports([Out] AjaPort[] ports, int capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int bm_aja_modes(ulong serial, [Out] AjaMode[] modes, int capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int bm_aja_open(ulong serial, int connector, int output, int format, int audio, out nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int bm_aja_read(nint handle, [Out] byte[] video, uint videoCapacity, [Out] byte[] audio, uint audioCapacity, out AjaFrame frame);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int bm_aja_write(nint handle, byte[] video, uint length, int[] audio, uint samples);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void bm_aja_close(nint handle);
    [DllImport(Library, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] private static extern int bm_aja_device_info(ulong serial, StringBuilder text, int capacity);
    /// <summary>
    /// The native side writes at most 1024 characters into the builder; a negative result throws
    /// through Check.
    /// </summary>
    internal static string DeviceInfo(ulong serial) { var text = new StringBuilder(1024); Check(bm_aja_device_info(serial, text, text.Capacity)); return text.ToString(); }

    /// <summary>
    /// Non-negative results pass through unchanged, so counts and read codes come back as return
    /// values; the native error text is read as UTF-8 with a fixed fallback when it is null.
    /// </summary>
    internal static int Check(int result) => result >= 0 ? result : throw new InvalidOperationException(Marshal.PtrToStringUTF8(bm_aja_error()) ?? "AJA native operation failed.");
    /// <summary>
    /// The bridge must report ABI version 1 before any port query. Up to 256 ports are read, and a
    /// count larger than the array throws instead of being truncated.
    /// </summary>
    public AjaPort[] Ports() { if (bm_aja_abi() != 1) throw new InvalidOperationException("AJA bridge ABI mismatch. Rebuild the native bridge."); var ports = new AjaPort[256]; int count = Check(bm_aja_ports(ports, ports.Length)); if (count > ports.Length) throw new InvalidOperationException("Too many AJA connectors."); return ports[..count]; }
    /// <summary>
    /// Same pattern as Ports with room for 1024 modes, returning only the first count entries.
    /// </summary>
    public AjaMode[] Modes(ulong serial) { var modes = new AjaMode[1024]; int count = Check(bm_aja_modes(serial, modes, modes.Length)); if (count > modes.Length) throw new InvalidOperationException("Too many AJA formats."); return modes[..count]; }
    /// <summary>
    /// A zero handle after a successful call is rejected, so callers can use 0 to mean no session
    /// is open.
    /// </summary>
    public nint Open(AjaPort port, int format, bool audio) { Check(bm_aja_open(port.Serial, port.Connector, port.Output, format, audio ? 1 : 0, out var handle)); return handle == 0 ? throw new InvalidOperationException("AJA returned an empty session.") : handle; }
    /// <summary>
    /// The full array lengths are passed as capacities; the frame header states how many bytes were
    /// actually written.
    /// </summary>
    public int Read(nint handle, byte[] video, byte[] audio, out AjaFrame frame) => Check(bm_aja_read(handle, video, (uint)video.Length, audio, (uint)audio.Length, out frame));
    public void Write(nint handle, byte[] video, int[] audio) => Check(bm_aja_write(handle, video, (uint)video.Length, audio, (uint)audio.Length));
    public void Close(nint handle) => bm_aja_close(handle);
}
