/*
 * Wraps a native Sony bridge library behind the ISonyApi interface, turning its integer results
 * into counts, enums and typed exceptions. Nearly every native call goes through Check, which
 * reads the native error text and kind whenever a result is negative. EnsureLoaded verifies the
 * bridge ABI before discovery, fingerprinting, opening and the contract check, and records that
 * the library was loaded so Shutdown knows whether to run. Open returns a handle that the control,
 * look, LUT, frame and status methods all take, and Close releases it. A missing native export
 * becomes a NotSupportedException for optional features, or a zero revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Sony;

/// <summary>
/// One shared instance is exposed through Instance, so the loaded and revisionUnavailable flags
/// apply to every caller.
/// </summary>
internal sealed class SonyNative : ISonyApi
{
    internal static readonly SonyNative Instance = new();
    /// <summary>
    /// Resolved through PATH, which the static constructor extends with the application directory.
    /// </summary>
    const string Library = "BroadcastMonitor.Sony.Native.dll";
    /// <summary>
    /// loaded is set only after a successful ABI check; revisionUnavailable remembers a missing
    /// revision export so later calls skip the failing lookup.
    /// </summary>
    bool loaded, revisionUnavailable;

    /// <summary>
    /// Runs once before Instance is created, so the directory change is in place before the first
    /// native call resolves the library. If PATH is unset, the result is the base directory
    /// followed by a lone semicolon.
    /// </summary>
    static SonyNative()
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable(
            "PATH",
            AppContext.BaseDirectory + ";" + path);
    }

    /// <summary>
    /// The ABI check comes first, so a version mismatch is reported before the native contract
    /// check runs.
    /// </summary>
    internal void CheckNativeContract()
    {
        EnsureLoaded();
        Check(bm_sony_contract_check());
    }

    /// <summary>
    /// When nothing has loaded the bridge, this skips the native call rather than loading the
    /// library only to shut it down.
    /// </summary>
    public void Shutdown()
    {
        if (loaded) Check(bm_sony_shutdown());
    }

    /// <summary>
    /// Calls native code directly, with no ABI check and no Check, so the returned struct is taken
    /// as it is.
    /// </summary>
    internal static SonyRuntimeState RuntimeState { get { bm_sony_runtime_state(out var v); return v; } }

    /// <summary>
    /// Queries the ABI on every call; a mismatch throws before loaded is set, so Shutdown stays a
    /// no-op after a failed check.
    /// </summary>
    void EnsureLoaded()
    {
        int abi = bm_sony_abi();
        if (abi != 5) throw new InvalidOperationException(
            $"Sony native bridge version mismatch (found {abi}, expected 5). Rebuild/deploy the matching Sony native bridge and restart Broadcast Monitor.");
        loaded = true;
    }

    /// <summary>
    /// The non-negative capability code is cast straight to the enum; an older bridge without the
    /// export surfaces as NotSupportedException.
    /// </summary>
    public SonyLutAvailability ReadLutAvailability(nint handle)
    {
        try { return (SonyLutAvailability)Check(bm_sony_lut_capabilities(handle)); }
        catch (EntryPointNotFoundException) { throw new NotSupportedException("The Sony native bridge needs to be updated to send LUTs."); }
    }

    /// <summary>
    /// Starts an upload that is then followed through PollLutUpload, which casts each non-negative
    /// poll result to the import state.
    /// </summary>
    public void BeginLutUpload(nint handle, string path, int slot) { Check(bm_sony_lut_begin(handle, path, slot)); }

    public SonyLutImportState PollLutUpload(nint handle) { return (SonyLutImportState)Check(bm_sony_lut_poll(handle)); }

    /// <summary>
    /// Only starts the native name request; ReadBaseLookName and FindBaseLook report the resulting
    /// status.
    /// </summary>
    public void RequestBaseLookNames(nint handle) { Check(bm_sony_lut_names_begin(handle)); }

    public SonyLookSnapshot ReadLookSnapshot(nint handle)
    {
        try { Check(bm_sony_look_settings(handle, out var snapshot)); return snapshot; }
        catch (EntryPointNotFoundException) { throw new NotSupportedException("Update the Sony native bridge to read camera Look settings."); }
    }

    /// <summary>
    /// The 256-character buffer capacity is passed to native code. The name is returned only when
    /// the status code is 1; any other non-negative status yields null.
    /// </summary>
    public (SonyLutNameStatus Status, string? Name) ReadBaseLookName(nint handle, uint value)
    {
        var name = new StringBuilder(256);
        int result = Check(bm_sony_lut_current_name(handle, value, name, (uint)name.Capacity));
        return ((SonyLutNameStatus)result, result == 1 ? name.ToString() : null);
    }

    /// <summary>
    /// The out value is returned whatever the status is, so callers should only trust it when the
    /// status reports a match.
    /// </summary>
    public (SonyLutNameStatus Status, uint Value) FindBaseLook(nint handle, string name)
    {
        int result = Check(bm_sony_lut_name_find(handle, name, out uint value));
        return ((SonyLutNameStatus)result, value);
    }

    /// <summary>
    /// The bool becomes 1 or 0 for native code; Mutated is true only for a positive result, so a
    /// zero result reports the state with no change.
    /// </summary>
    public (SonyBaseLookState State, bool Mutated) SelectBaseLook(nint handle, uint value, bool request)
    {
        int result = Check(bm_sony_lut_base_look(handle, value, request ? 1 : 0, out var state));
        return (state, result > 0);
    }

    /// <summary>
    /// Returns 0 both when the export is missing and on every later call, without touching native
    /// code again.
    /// </summary>
    public ulong ControlRevision(nint handle)
    {
        if (revisionUnavailable) return 0;
        try { return bm_sony_control_revision(handle); }
        catch (EntryPointNotFoundException) { revisionUnavailable = true; return 0; }
    }

    /// <summary>
    /// Native code fills up to 9 entries and returns how many it used; a count above 9 is rejected,
    /// and only the used entries are converted, so a result of 5 yields the first five.
    /// </summary>
    public IReadOnlyList<CameraParameter> ReadParameters(nint handle)
    {
        try
        {
            var properties = new SonyControlProperty[9];
            int result = Check(bm_sony_controls(handle, properties, (uint)properties.Length));
            if (result > properties.Length) throw new InvalidOperationException("Invalid Sony control count.");
            return [.. properties.Take(result).Select(SonyCameraParameters.Convert)];
        }
        catch (EntryPointNotFoundException) { throw new NotSupportedException("Rebuild/deploy the Sony native bridge to enable camera controls."); }
    }

    /// <summary>
    /// The control key sent to native code is the id's position in SonyCameraParameters.Ids, so
    /// that array's order defines the keys.
    /// </summary>
    public void SetParameter(nint handle, string id, ulong value)
    {
        int key = Array.IndexOf(SonyCameraParameters.Ids, id);
        if (key < 0) throw new ArgumentException("Unknown camera control.");
        Check(bm_sony_set_control(handle, (uint)key, value));
    }

    /// <summary>
    /// A null status pointer falls back to the waiting text.
    /// </summary>
    public string DescribeConnection(nint handle) => Marshal.PtrToStringUTF8(bm_sony_status(handle)) ?? "Waiting for Sony live view";

    /// <summary>
    /// Non-negative results pass through as counts or statuses. On failure, error kinds 1 to 4 map
    /// to the Sony exception types, and any other kind becomes InvalidOperationException; kinds 1
    /// and 3 get guidance appended.
    /// </summary>
    static int Check(int result)
    {
        if (result < 0)
        {
            string message = Marshal.PtrToStringUTF8(bm_sony_error()) ?? "Sony SDK operation failed.";
            if (bm_sony_error_kind() == 1) throw new SonyConnectionRejectedException(message + " Verify credentials and camera access before trying again.");
            if (bm_sony_error_kind() == 4) throw new SonyMonitoringReceiveException(message);
            if (bm_sony_error_kind() == 2) throw new SonyMonitoringFormatException(message);
            if (bm_sony_error_kind() == 3) throw new SonyMonitoringConflictException(message + " Another or recently disconnected monitoring session uses a different format; waiting for delivery to stop.");
            throw new InvalidOperationException(message);
        }
        return result;
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int bm_sony_abi();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int bm_sony_shutdown();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int bm_sony_contract_check();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern void bm_sony_runtime_state(out SonyRuntimeState state);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern nint bm_sony_error();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int bm_sony_error_kind();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_discover([Out] SonyNativeCamera[] cameras, int capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_fingerprint(in SonyNativeCamera camera, [Out] byte[] fingerprint, uint capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_controls(nint handle, [Out] SonyControlProperty[] properties, uint capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_set_control(nint handle, uint key, ulong value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern ulong bm_sony_control_revision(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_lut_capabilities(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_lut_begin(nint handle, [MarshalAs(UnmanagedType.LPWStr)] string path, int slot);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_lut_poll(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_lut_names_begin(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_look_settings(nint handle, out SonyLookSnapshot snapshot);
    /// <summary>
    /// The Unicode charset marshals the StringBuilder as UTF-16, matching the character capacity
    /// passed alongside it.
    /// </summary>
    [DllImport(Library, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_lut_current_name(nint handle, uint value, StringBuilder name, uint capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_lut_name_find(nint handle, [MarshalAs(UnmanagedType.LPWStr)] string name, out uint value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_lut_base_look(nint handle, uint value, int request, out SonyBaseLookState state);

    /// <summary>
    /// EnsureLoaded is inside the try, so a missing library on the first ABI query becomes the
    /// installation message. Up to 128 cameras are read, and a count beyond the buffer is rejected.
    /// </summary>
    public IReadOnlyList<SonyCameraInfo> Discover()
    {
        try
        {
            EnsureLoaded();
            var native = new SonyNativeCamera[128];
            int result = Check(bm_sony_discover(native, native.Length));
            if (result > native.Length) throw new InvalidOperationException("Invalid Sony discovery count.");
            return [.. native.Take(result).Select(camera => camera.Camera)];
        }
        catch (DllNotFoundException exception)
        {
            throw new InvalidOperationException("Sony SDK is not installed. Build the Sony native bridge and deploy its SDK runtime files (see docs/sony-cameras.md).", exception);
        }
    }

    /// <summary>
    /// Native code writes a NUL-terminated UTF-8 string into 256 bytes; if bytes 0 and 1 are set
    /// and byte 2 is zero, the first two bytes are decoded, and if no NUL appears, the whole buffer
    /// is decoded.
    /// </summary>
    public string Fingerprint(SonyCameraInfo camera)
    {
        EnsureLoaded();
        var native = SonyNativeCamera.From(camera);
        var bytes = new byte[256];
        Check(bm_sony_fingerprint(native, bytes, (uint)bytes.Length));
        int nul = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, nul < 0 ? bytes.Length : nul);
    }

    #region P4 monitoring
    /// <summary>
    /// Checks port and port + 1 as a pair. Both sockets are disposed on return, so the ports are
    /// free again afterwards, and any bind failure reports the pair as unavailable.
    /// </summary>
    public bool IsMonitoringPortPairAvailable(uint port)
    {
        // Bind both ports of the pair with ExclusiveAddressUse, then close them.
        try
        {
            using var a = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            a.ExclusiveAddressUse = true;
            a.Bind(new IPEndPoint(IPAddress.Any, (int)port));
            using var b = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            b.ExclusiveAddressUse = true;
            b.Bind(new IPEndPoint(IPAddress.Any, (int)port + 1));
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// A non-negative result with a zero handle is still treated as failure. The quality level
    /// comes from the camera's MonitoringQuality, and the returned handle is released by Close.
    /// </summary>
    public nint Open(SonyCameraInfo camera, SonyConnectionSettings settings, uint port)
    {
        EnsureLoaded();
        var native = SonyNativeCamera.From(camera);
        int result = bm_sony_open(native, settings.User, settings.Password, settings.Fingerprint,
            settings.LocalAddress, port, (uint)SonyMonitoringFormats.Level(camera.MonitoringQuality), out var handle);
        Check(result);
        if (handle == 0) throw new InvalidOperationException("Sony SDK returned no connection.");
        return handle;
    }

    /// <summary>
    /// All strings are marshalled as nullable UTF-8, so null settings reach native code as null
    /// pointers.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_open(in SonyNativeCamera camera, [MarshalAs(UnmanagedType.LPUTF8Str)] string? user, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password, [MarshalAs(UnmanagedType.LPUTF8Str)] string? fingerprint, [MarshalAs(UnmanagedType.LPUTF8Str)] string? localAddress, uint port, uint quality, out nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_read(nint handle, [Out] byte[] jpeg, uint capacity, out SonyImage image);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_close(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_set_quality(nint handle, uint quality);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern int bm_sony_delivery_active(nint handle);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern nint bm_sony_status(nint handle);

    /// <summary>
    /// The frame bytes go into the caller's buffer, and a non-negative result is returned
    /// unchanged.
    /// </summary>
    public int Read(nint handle, byte[] jpeg, out SonyImage image)
    {
        int result = bm_sony_read(handle, jpeg, (uint)jpeg.Length, out image);
        // Compose the detailed status only when the frame itself has already failed.
        try { return Check(result); }
        catch (SonyMonitoringReceiveException) { throw; }
        catch (SonyMonitoringFormatException) { throw; }
        catch (SonyMonitoringConflictException) { throw; }
        catch (SonyConnectionRejectedException) { throw; }
        catch (InvalidOperationException exception)
        {
            // The typed Sony exceptions are rethrown earlier without alteration, so only the
            // remaining InvalidOperationException cases get the connection status appended.
            throw new InvalidOperationException(exception.Message + " " + DescribeConnection(handle));
        }
    }

    /// <summary>
    /// Any nonzero result counts as active, with no Check call.
    /// </summary>
    public bool IsMonitoringDeliveryActive(nint handle) => bm_sony_delivery_active(handle) != 0;

    /// <summary>
    /// The level is passed to native code as unsigned, and a negative result throws through Check.
    /// </summary>
    public void SetQuality(nint handle, int level) => Check(bm_sony_set_quality(handle, (uint)level));

    public void Close(nint handle) => Check(bm_sony_close(handle));
    #endregion
}
