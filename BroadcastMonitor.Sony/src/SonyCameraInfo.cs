using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Sony;

/// <summary>A saved or discovered camera. Id is the camera's own identifier from discovery.</summary>
public sealed record SonyCameraInfo(string Id, string Model, string Address,
    SonyMonitoringQuality MonitoringQuality = SonyMonitoringQuality.Auto)
{
    public string DisplayName => $"{Model} ({Address})";

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Id) || Id.Length >= SonyNativeCamera.TextLength ||
            Model is null || Model.Length >= SonyNativeCamera.TextLength ||
            !SonyConnectionSettings.IsUsableIPv4(Address) || !Enum.IsDefined(MonitoringQuality))
            throw new InvalidDataException("Invalid Sony camera registration.");
    }
}

/// <summary>Per-camera credentials and the local address the camera sends live view to.</summary>
public sealed record SonyConnectionSettings(string? User, string? Password, string? Fingerprint,
    string LocalAddress)
{
    public void Validate(SonyCameraInfo camera)
    {
        camera.Validate();
        if (!IsUsableIPv4(LocalAddress))
            throw new ArgumentException("Select a usable local IPv4 address for the camera's live view.");
    }

    /// <summary>
    /// The local IPv4 address the routing table uses to reach the camera. Connecting a UDP socket
    /// sends nothing; it only selects the route.
    /// </summary>
    public static string LocalAddressFor(string camera)
    {
        if (!IsUsableIPv4(camera)) throw new ArgumentException("Enter the camera's IPv4 address.");
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(IPAddress.Parse(camera), 22);
            return ((IPEndPoint)socket.LocalEndPoint!).Address.ToString();
        }
        catch (SocketException exception)
        {
            throw new ArgumentException("No local network route reaches the camera address.", exception);
        }
    }

    internal static bool IsUsableIPv4(string? text) =>
        IPAddress.TryParse(text, out var address) && address.AddressFamily == AddressFamily.InterNetwork &&
        !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast);
}

/// <summary>
/// The camera as the native bridge marshals it for discovery, fingerprint and open. The field
/// order forms the marshalled layout and must not be reordered.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct SonyNativeCamera
{
    internal const int TextLength = 64;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextLength)] public string Id;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextLength)] public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextLength)] public string Address;

    internal static SonyNativeCamera From(SonyCameraInfo camera) =>
        new() { Id = camera.Id, Model = camera.Model, Address = camera.Address };

    internal readonly SonyCameraInfo Camera => new(Id, Model, Address);
}

/// <summary>The camera refused the connection (credentials or access).</summary>
public sealed class SonyConnectionRejectedException(string message) : InvalidOperationException(message);

/// <summary>The camera reports delivery but live-view packets do not arrive.</summary>
public sealed class SonyMonitoringReceiveException(string message) : InvalidOperationException(message);

/// <summary>The camera does not support the requested monitoring format.</summary>
public sealed class SonyMonitoringFormatException(string message) : InvalidOperationException(message);

/// <summary>Another monitoring session of the camera uses a different format.</summary>
public sealed class SonyMonitoringConflictException(string message) : InvalidOperationException(message);
