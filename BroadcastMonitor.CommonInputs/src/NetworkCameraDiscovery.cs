/*
 * Finds ONVIF video devices on the local IPv4 networks with WS-Discovery and then asks a chosen
 * device for an RTSP stream address. DiscoverAsync sends one multicast probe per local address
 * through ProbeAsync, which collects UDP replies for a fixed window and turns each one into camera
 * records with ParseResponse. GetStreamUriAsync then makes three SOAP calls in order through
 * OnvifService: capabilities, then profiles, then stream URI. Each step needs a value from the
 * step before it. IsLocalEndpoint and XmlSettings are shared by both paths, so every service URL
 * must point at the replying host and every reply is parsed under the same size and DTD limits.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BroadcastMonitor.CommonInputs;

/// <summary>Finds ONVIF cameras and reads their RTSP stream address.</summary>
public static class NetworkCameraDiscovery
{
    /// <summary>
    /// Elements are looked up by these exact namespace URIs, so a reply that uses other URIs is not
    /// matched by these names.
    /// </summary>
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Device = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Media = "http://www.onvif.org/ver10/media/wsdl";
    private static readonly XNamespace Schema = "http://www.onvif.org/ver10/schema";

    public static async Task<IReadOnlyList<DiscoveredNetworkCamera>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only IPv4 unicast addresses of adapters that are up and not loopback are used, with
        // duplicates removed and at most 16 kept, so at most 16 probes are sent.
        var locals = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => address.Address)
            .Distinct()
            .Take(16)
            .ToArray();

        // The probes run in parallel, each with its own 4 second window, so discovery takes about
        // 4 seconds however many adapters there are.
        var probes = locals.Select(address => ProbeAsync(address, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702), TimeSpan.FromSeconds(4), cancellationToken)).ToArray();
        var results = await Task.WhenAll(probes).ConfigureAwait(false);
        // A camera that answers on two adapters appears once, keyed by host. The 128 limit is
        // applied before sorting by name, so the cap keeps whichever cameras came first, not the
        // first 128 by name.
        return results.SelectMany(result => result).DistinctBy(camera => camera.Host).Take(128).OrderBy(camera => camera.DisplayName).ToArray();
    }

    /// <summary>
    /// Returns what arrived before the window closed. A socket error also ends collection for this
    /// address early, with whatever was gathered so far.
    /// </summary>
    internal static async Task<IReadOnlyList<DiscoveredNetworkCamera>> ProbeAsync(
        IPAddress local, IPEndPoint destination, TimeSpan duration, CancellationToken cancellationToken)
    {
        var results = new List<DiscoveredNetworkCamera>();
        // The linked source ends the receive loop when either the window expires or the caller
        // cancels.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(duration);
        try
        {
            // Binding to the local address ties the probe and its replies to this one adapter.
            using var socket = new UdpClient(new IPEndPoint(local, 0));
            // A multicast TTL of 1 keeps the probe on the directly attached subnet.
            socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
            socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());

            // A fresh message id per probe lets ParseResponse drop replies meant for other probes,
            // including the ones sent on other adapters.
            var id = $"urn:uuid:{Guid.NewGuid()}";
            var packet = Encoding.UTF8.GetBytes(CreateProbe(id));
            await socket.SendAsync(packet, destination, window.Token).ConfigureAwait(false);
            var packets = 0;
            // The post-increment allows at most 256 receives: packets goes 0 to 255 and the test
            // fails at 256.
            while (!window.IsCancellationRequested && packets++ < 256)
            {
                var response = await socket.ReceiveAsync(window.Token).ConfigureAwait(false);
                // Datagrams over 65536 bytes are skipped and not parsed.
                if (response.Buffer.Length > 65536) { continue; }
                results.AddRange(ParseResponse(response.Buffer, response.RemoteEndPoint.Address, id));
                if (results.Count >= 128) { break; }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        catch (SocketException) { }
        cancellationToken.ThrowIfCancellationRequested();
        return results.DistinctBy(camera => camera.Host).Take(128).ToArray();
    }

    /// <summary>
    /// The dn prefix is declared on the envelope so the dn:NetworkVideoTransmitter type value
    /// resolves to the ONVIF network namespace.
    /// </summary>
    internal static string CreateProbe(string id) =>
        new XDocument(
            new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(XNamespace.Xmlns + "a", Addressing),
                new XAttribute(XNamespace.Xmlns + "d", Discovery),
                new XAttribute(XNamespace.Xmlns + "dn", "http://www.onvif.org/ver10/network/wsdl"),
                new XElement(Soap + "Header",
                    new XElement(Addressing + "MessageID", id),
                    new XElement(Addressing + "To", "urn:schemas-xmlsoap-org:ws:2005:04:discovery"),
                    new XElement(Addressing + "Action", Discovery.NamespaceName + "/Probe")),
                new XElement(Soap + "Body", new XElement(Discovery + "Probe", new XElement(Discovery + "Types", "dn:NetworkVideoTransmitter")))))
        .ToString();

    /// <summary>
    /// Returns an empty list for XML that does not parse or for a reply whose RelatesTo differs
    /// from id. Otherwise it returns one record for each usable ProbeMatch, up to 128.
    /// </summary>
    internal static IReadOnlyList<DiscoveredNetworkCamera> ParseResponse(byte[] bytes, IPAddress sender, string id)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            using var reader = XmlReader.Create(stream, XmlSettings());
            var document = XDocument.Load(reader);
            var relates = document.Descendants(Addressing + "RelatesTo").FirstOrDefault()?.Value;
            if (relates != id) { return Array.Empty<DiscoveredNetworkCamera>(); }

            var cameras = new List<DiscoveredNetworkCamera>();
            foreach (var match in document.Descendants(Discovery + "ProbeMatch").Take(128))
            {
                var types = match.Element(Discovery + "Types")?.Value ?? "";
                var scopes = match.Element(Discovery + "Scopes")?.Value ?? "";
                if (!types.Contains("NetworkVideoTransmitter", StringComparison.Ordinal) && !scopes.Contains("onvif://", StringComparison.Ordinal)) { continue; }
                var cameraAddress = (match.Element(Discovery + "XAddrs")?.Value ?? "").Split(
                    Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
                    .Select(address => Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri : null)
                    .FirstOrDefault(address => IsLocalEndpoint(address, sender.ToString()));
                if (cameraAddress is null) { continue; }
                var scope = scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(item => item.StartsWith("onvif://www.onvif.org/name/", StringComparison.Ordinal));
                var name = scope is null ? "ONVIF camera" : Uri.UnescapeDataString(scope["onvif://www.onvif.org/name/".Length..]);
                cameras.Add(new DiscoveredNetworkCamera(name.Length <= 120 ? name : name[..120], sender.ToString(), cameraAddress));
            }
            return cameras;
        }
        catch (XmlException) { return Array.Empty<DiscoveredNetworkCamera>(); }
        catch (UriFormatException) { return Array.Empty<DiscoveredNetworkCamera>(); }
    }

    /// <summary>
    /// Host names are rejected because the host must parse as an IP literal equal to host. URLs
    /// with user info and schemes other than http or https are rejected as well.
    /// </summary>
    private static bool IsLocalEndpoint(Uri? uri, string host) =>
        uri is not null && (uri.Scheme is "http" or "https") && uri.UserInfo.Length == 0
        && IPAddress.TryParse(uri.Host, out var address) && address.Equals(IPAddress.Parse(host));

    /// <summary>
    /// Holds the camera, the HTTP client and the lookup token, so every SOAP call in one lookup
    /// shares a single deadline and the same host check.
    /// </summary>
    private sealed class OnvifService : IDisposable
    {
        public required DiscoveredNetworkCamera Camera { get; init; }
        public required HttpClient Client { get; init; }
        public required CancellationTokenSource Lookup { get; init; }

        public void Dispose()
        {
        }

        public async Task<XDocument> InvokeAsync(Uri endpoint, string action, XElement body)
        {
            // Checked before any request, so a URL advertised by the camera is never contacted
            // unless it names the camera's own IP.
            if (!IsLocalEndpoint(endpoint, Camera.Host))
            {
                throw new InvalidDataException("The camera returned a service on another host.");
            }
            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(XNamespace.Xmlns + "tds", Device),
                new XAttribute(XNamespace.Xmlns + "trt", Media),
                new XAttribute(XNamespace.Xmlns + "tt", Schema),
                new XElement(Soap + "Body", body)).ToString();
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml") };
            // The SOAP action goes into an action parameter of the content type, quoted, because
            // the envelope built above has no header element to carry it.
            request.Content.Headers.ContentType!.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("action", "\"" + action + "\""));
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, Lookup.Token).ConfigureAwait(false);
            // 401 and 403 get their own message, since this code sends no credentials. Any other
            // non-success status, including an unfollowed redirect, fails at
            // EnsureSuccessStatusCode.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new InvalidOperationException("The camera requires ONVIF credentials. Enter its authenticated RTSP URL manually.");
            }
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(Lookup.Token).ConfigureAwait(false);
            // Disposing the stream on cancellation aborts a read that would otherwise stall past
            // the deadline.
            using var abortRead = Lookup.Token.Register(stream.Dispose);
            using var reader = XmlReader.Create(stream, XmlSettings());
            return await XDocument.LoadAsync(reader, LoadOptions.None, Lookup.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Async must be true for XDocument.LoadAsync. The 65536 character limit caps how much of a
    /// reply is read, and with DTDs prohibited and no resolver, no external content is fetched.
    /// </summary>
    private static XmlReaderSettings XmlSettings() =>
        new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536, Async = true };

    /// <summary>Asks the camera for the RTSP URL of its first media profile.</summary>
    public static async Task<string> GetStreamUriAsync(DiscoveredNetworkCamera camera, CancellationToken cancellationToken = default)
    {
        using var lookup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 12 second limit covers all three calls together, while the client timeout below
        // limits each request to 4 seconds.
        lookup.CancelAfter(TimeSpan.FromSeconds(12));
        // Redirects are not followed, so every request goes only to a URL that passed the host
        // check.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(4)
        };
        var service = new OnvifService { Camera = camera, Client = client, Lookup = lookup };

        var capabilities = await service.InvokeAsync(camera.DeviceService,
            Device.NamespaceName + "/GetCapabilities",
            new XElement(Device + "GetCapabilities", new XElement(Device + "Category", "Media"))).ConfigureAwait(false);
        // The namespace-qualified lookup is tried first, then any Media element with an XAddr
        // child, matched by local name only.
        var mediaAddress = capabilities.Descendants(Schema + "Media").Elements(Schema + "XAddr").FirstOrDefault()?.Value
            ?? capabilities.Descendants().FirstOrDefault(element => element.Name.LocalName == "Media")?.Elements().FirstOrDefault(element => element.Name.LocalName == "XAddr")?.Value;
        if (!Uri.TryCreate(mediaAddress, UriKind.Absolute, out var media))
        {
            throw new InvalidDataException("The camera did not advertise an ONVIF media service.");
        }

        var profiles = await service.InvokeAsync(media,
            Media.NamespaceName + "/GetProfiles", new XElement(Media + "GetProfiles")).ConfigureAwait(false);
        // Only the first profile's token is used.
        var token = profiles.Descendants(Media + "Profiles").FirstOrDefault()?.Attribute("token")?.Value;
        if (string.IsNullOrEmpty(token))
        {
            throw new InvalidDataException("The camera did not advertise a media profile.");
        }

        var stream = await service.InvokeAsync(media,
            Media.NamespaceName + "/GetStreamUri",
            new XElement(Media + "GetStreamUri",
                new XElement(Media + "StreamSetup",
                    new XElement(Schema + "Stream", "RTP-Unicast"),
                    new XElement(Schema + "Transport", new XElement(Schema + "Protocol", "RTSP"))),
                new XElement(Media + "ProfileToken", token))).ConfigureAwait(false);
        var uri = stream.Descendants(Schema + "Uri").FirstOrDefault()?.Value;
        NetworkStreamOptions.ValidateRtsp(uri, "tcp");
        // The stream URL must also name the camera's IP as a literal, so a URL with a host name is
        // refused here.
        if (!IPAddress.TryParse(new Uri(uri!).Host, out var address) || !address.Equals(IPAddress.Parse(camera.Host)))
        {
            throw new InvalidDataException("The camera returned a stream on another host. Enter its stream URL manually.");
        }
        return uri!;
    }
}
