/*
 * Runs a loopback-only HTTP and WebSocket endpoint through which a local client reads state,
 * fetches thumbnails and sends commands to the host application via the delegates passed to the
 * constructor. Every request passes a host and origin gate, then bearer-token or HMAC-signature
 * authentication, then a routing step in HandleAsync that hands off to ThumbnailAsync,
 * CommandAsync or EventsAsync. An events WebSocket creates an inspection session whose id is sent
 * in each state message; signed thumbnail requests need that id to name a live session, and
 * commands that send it are rejected unless it does. All sockets share one state snapshot,
 * refreshed at most every 250 ms, and are sent a message only when its bytes change. StartAsync
 * must run before Address is set, and DisposeAsync cancels everything through the shared stopping
 * token.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace BroadcastMonitor.App;

/// <summary>
/// Owns the Kestrel app, the table of live event sessions, the replay table of signed nonces and
/// the cached feedback snapshot, and disposes them in DisposeAsync.
/// </summary>
internal sealed class ExternalControlHost : IAsyncDisposable
{
    internal const int DefaultPort = 47652;
    internal const string SessionHeader = "X-BroadcastMonitor-Session";
    const string ProofHeader = "X-BroadcastMonitor-Proof";
    const string SignedScheme = "BM-HMAC ";
    const int SignatureLifetimeSeconds = 30;
    const int BodyLimit = 8 * 1024;
    /// <summary>
    /// Web defaults give camelCase names; enums are written as their names rather than numbers.
    /// </summary>
    static readonly JsonSerializerOptions ResponseJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 32,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Built by copying ResponseJson, so it keeps camelCase names and the enum converter but parses
    /// strictly: names must match case exactly, unknown or repeated properties and quoted numbers
    /// fail, and nesting deeper than 8 is rejected.
    /// </summary>
    static readonly JsonSerializerOptions CommandJson = new(ResponseJson)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        MaxDepth = 8,
        NumberHandling = JsonNumberHandling.Strict
    };

    public ExternalControlHost(
        Func<CancellationToken, Task<ExternalControlSnapshot>> read,
        Func<ExternalControlRequest, CancellationToken, ExternalInspectionSession,
            Task<ExternalControlResult>> execute,
        Func<ExternalInspectionSession, Task> closeSession, string token = null,
        Func<ExternalControlRequest, bool, CancellationToken, Task<(string Status, byte[] Png)>>
            thumbnail = null)
    {
        this.read = read;
        this.execute = execute;
        this.closeSession = closeSession;
        this.thumbnail = thumbnail;
        // Without a supplied token, 32 random bytes become 64 uppercase hex characters, so a
        // bearer header for it is exactly 71 characters long.
        Token = token ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    }

    internal string Token { get; }

    internal Uri Address { get; private set; }

    /// <summary>
    /// Keyed by the id handed to each events socket; entries exist only while that socket's
    /// EventsAsync is running.
    /// </summary>
    readonly ConcurrentDictionary<Guid, ExternalInspectionSession> sessions = new();
    readonly Func<CancellationToken, Task<ExternalControlSnapshot>> read;
    readonly Func<ExternalControlRequest, CancellationToken, ExternalInspectionSession, Task<ExternalControlResult>>
        execute;
    readonly Func<ExternalInspectionSession, Task> closeSession;
    readonly Func<ExternalControlRequest, bool, CancellationToken, Task<(string Status, byte[] Png)>>
        thumbnail;
    /// <summary>
    /// Cancelled by DisposeAsync; linked into every request token and used for the shared snapshot
    /// read, so shutdown reaches all work in flight.
    /// </summary>
    readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Caps ordinary API requests at 8 running at once; events sockets never take a slot.
    /// </summary>
    readonly SemaphoreSlim requests = new(8);
    /// <summary>
    /// A further cap of 2 on thumbnail renders, taken only after a request already holds one of the
    /// 8 general slots.
    /// </summary>
    readonly SemaphoreSlim previewRequests = new(2);
    /// <summary>
    /// Maps each accepted signature nonce to the Unix second after which it may be forgotten;
    /// guarded by locking the dictionary itself.
    /// </summary>
    readonly Dictionary<string, long> signedNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards snapshot and snapshotStarted together so concurrent publishers agree on one in-flight
    /// read.
    /// </summary>
    readonly object snapshotGate = new();
    Task<byte[]> snapshot;
    long snapshotStarted;
    readonly Guid instanceId = Guid.NewGuid();
    WebApplication app;

    /// <summary>
    /// Passing 0 as the port lets Kestrel choose one; Address then reports the port actually bound.
    /// </summary>
    internal async Task StartAsync(int port = DefaultPort)
    {
        var builder = WebApplication.CreateEmptyBuilder(
            new WebApplicationOptions { Args = [] });

        builder.WebHost.UseKestrelCore().ConfigureKestrel(options =>
        {
            // Binds the IPv4 loopback address only and speaks HTTP/1.1 only, which the WebSocket
            // upgrade on the events path relies on.
            options.Listen(IPAddress.Loopback, port, listen => listen.Protocols = HttpProtocols.Http1);
            options.AddServerHeader = false;
            options.Limits.MaxConcurrentConnections = 32;
            options.Limits.MaxConcurrentUpgradedConnections = 8;
            options.Limits.MaxRequestBodySize = BodyLimit;
            options.Limits.MaxRequestHeadersTotalSize = BodyLimit;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(5);
        });

        app = builder.Build();
        app.UseWebSockets();
        app.Run(HandleAsync);
        // Address is only read after the server has started, because the bound address is not
        // known before.
        await app.StartAsync(stopping.Token).ConfigureAwait(false);
        var server = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>();
        var addresses = server.Features.Get<
            Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>().Addresses;
        // Single throws unless exactly one address was bound, which the single Listen call above
        // produces.
        Address = new Uri(addresses.Single());
    }

    /// <summary>
    /// The gate, authentication and routing run in this order; a route taken earlier returns before
    /// the later checks run.
    /// </summary>
    async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        context.Response.Headers.CacheControl = "no-store";

        var remote = context.Connection.RemoteIpAddress;
        if (remote is null || !IPAddress.IsLoopback(remote) ||
            request.Host.Host != "127.0.0.1" ||
            request.Host.Port != context.Connection.LocalPort ||
            request.Headers.ContainsKey("Origin"))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // Needs no credentials: it only reveals instanceId, which a signing client must put in the
        // session field when signing the events handshake.
        if (request.Path == "/api/v1/challenge" && HttpMethods.IsGet(request.Method))
        {
            await context.Response.WriteAsJsonAsync(new { instanceId },
                ResponseJson, context.RequestAborted).ConfigureAwait(false);
            return;
        }

        // A repeated Authorization header counts as absent and ends in 401 below.
        var authorization = request.Headers.Authorization.Count == 1
            ? request.Headers.Authorization[0]
            : null;
        var signedAuthentication = authorization?.StartsWith(
            SignedScheme, StringComparison.Ordinal) == true;
        if (!signedAuthentication)
        {
            // The length check keeps FixedTimeEquals from comparing spans of different size; the
            // scheme word matches in any case, the token only byte for byte.
            var authenticated = authorization is not null &&
                authorization.Length == Token.Length + 7 &&
                authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) &&
                CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(authorization[7..]),
                    Encoding.UTF8.GetBytes(Token));
            if (!authenticated)
            {
                Unauthorized(context);
                return;
            }
        }

        // Ends the request on shutdown or client disconnect; the 5-second deadline is added later,
        // after events sockets have been handed off, so long-lived sockets are not cut short.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            stopping.Token, context.RequestAborted);
        var cancellationToken = lifetime.Token;
        // Events are routed before the rate limit, so open sockets never use one of the 8 request
        // slots.
        if (request.Path == "/api/v1/events" && HttpMethods.IsGet(request.Method))
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            if (signedAuthentication)
            {
                // For the events handshake the signed session field is the instance id and the
                // signed body is empty.
                if (!VerifySignature(authorization!, "events", instanceId.ToString("D"),
                        [], out var nonce))
                {
                    Unauthorized(context);
                    return;
                }
                // Returns an HMAC over the accepted nonce so the client can check that the server
                // also holds the token.
                context.Response.Headers[ProofHeader] = Convert.ToHexString(
                    Sign("BM-HMAC-v1\nserver\n" + nonce, []));
            }
            await EventsAsync(context, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Signed credentials are accepted only on the thumbnail GETs, the commands POST and the
        // events path above; every other path answers 401 to them.
        var isThumbnail = HttpMethods.IsGet(request.Method) &&
            (request.Path == "/api/v1/thumbnails/source" || request.Path == "/api/v1/thumbnails/scope");
        if (signedAuthentication && !isThumbnail &&
            (request.Path != "/api/v1/commands" || !HttpMethods.IsPost(request.Method)))
        {
            Unauthorized(context);
            return;
        }

        // Wait(0) never queues: a ninth concurrent request gets 429 at once.
        if (!requests.Wait(0))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            return;
        }
        try
        {
            // CommandAsync may push this deadline out to 15 seconds for output commands, since
            // CancelAfter reschedules the same source.
            lifetime.CancelAfter(TimeSpan.FromSeconds(5));
            // With no thumbnail delegate the thumbnail paths match no route below and end in 404.
            if (isThumbnail && thumbnail is not null)
            {
                await ThumbnailAsync(context, signedAuthentication ? authorization : null,
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            if (request.Path == "/api/v1/state" && HttpMethods.IsGet(request.Method))
            {
                var state = await read(cancellationToken).ConfigureAwait(false);
                // The HTTP status follows the snapshot's own status string, using the mapping in
                // StatusCode.
                context.Response.StatusCode = StatusCode(state.Status);
                await context.Response.WriteAsJsonAsync(state, ResponseJson, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            if ((request.Path == "/api/v1/inputs" || request.Path == "/api/v1/outputs") &&
                HttpMethods.IsGet(request.Method))
            {
                var state = await read(cancellationToken).ConfigureAwait(false);
                context.Response.StatusCode = StatusCode(state.Status);
                if (request.Path == "/api/v1/inputs")
                    await context.Response.WriteAsJsonAsync(new
                    {
                        status = state.Status, inputs = state.Inputs ?? []
                    }, ResponseJson, cancellationToken).ConfigureAwait(false);
                else
                    await context.Response.WriteAsJsonAsync(new
                    {
                        status = state.Status, outputs = state.Outputs ?? []
                    }, ResponseJson, cancellationToken).ConfigureAwait(false);
                return;
            }
            // Lists command names and feature flags; the list is only returned here and is not
            // used to check incoming commands.
            if (request.Path == "/api/v1/capabilities" && HttpMethods.IsGet(request.Method))
            {
                await context.Response.WriteAsJsonAsync(new
                {
                    control = 1,
                    instanceId,
                    sessionHeader = SessionHeader,
                    thumbnails = thumbnail is not null,
                    commands = new[]
                    {
                        "scope.open", "scope.focus",
                        "scope.select",
                        "scope.select.next",
                        "scope.select.previous",
                        "scope.maximize",
                        "scope.minimize",
                        "scope.restore",
                        "scope.input.set",
                        "scope.playback.control",
                        "scope.record.control",
                        "scope.tone.preset.save",
                        "workspace.select",
                        "workspace.select.next",
                        "workspace.select.previous",
                        "output.discover",
                        "output.start",
                        "output.stop",
                        "output.input.set",
                        "output.workspace.set",
                        "output.scope.set",
                        "scope.freeze.set",
                        "scope.setting.set",
                        "scope.setting.toggle",
                        "scope.action.invoke",
                        "scope.setting.adjust",
                        "scope.audio.route",
                        "scope.inspection.begin",
                        "scope.inspection.end"
                    }
                }, ResponseJson, cancellationToken).ConfigureAwait(false);
                return;
            }
            if (request.Path == "/api/v1/commands" && HttpMethods.IsPost(request.Method))
            {
                await CommandAsync(context, lifetime, signedAuthentication ? authorization : null)
                    .ConfigureAwait(false);
                return;
            }
            context.Response.StatusCode = StatusCodes.Status404NotFound;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached on timeout, shutdown or disconnect; the connection is dropped instead of
            // sending a partial or late response.
            context.Abort();
        }
        catch (Microsoft.AspNetCore.Http.BadHttpRequestException error)
        {
            // Raised for example when the body exceeds the 8 KB limit; the exception carries the
            // status to send.
            if (!context.Response.HasStarted)
                context.Response.StatusCode = error.StatusCode;
        }
        catch (Exception)
        {
            // Once headers are out the status can no longer change, so the connection is aborted
            // instead.
            if (context.Response.HasStarted)
                context.Abort();
            else
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        }
        finally
        {
            // Releases the slot taken by the Wait(0) above; the try starts only after that wait
            // succeeded, so each slot is released once.
            requests.Release();
        }
    }

    /// <summary>
    /// Signed requests must name an open events session and sign the exact path and query; bearer
    /// requests skip that step and go straight to query validation.
    /// </summary>
    async Task ThumbnailAsync(HttpContext context, string authorization,
        CancellationToken cancellationToken)
    {
        var request = context.Request;
        if (authorization is not null)
        {
            // Zero or several session headers leave sessionId null, which fails TryParseExact.
            var header = request.Headers[SessionHeader];
            var sessionId = header.Count == 1 ? header[0] : null;
            if (!Guid.TryParseExact(sessionId, "D", out var id) ||
                !sessions.ContainsKey(id) || !VerifySignature(authorization, "thumbnail",
                    sessionId!, Encoding.UTF8.GetBytes(request.Path + request.QueryString),
                    out _))
            {
                Unauthorized(context);
                return;
            }
        }
        var source = request.Path == "/api/v1/thumbnails/source";
        var query = request.Query;
        // Each query key may appear once with a value of 1 to 128 characters and must be one of
        // four names; "selected" must equal "true", and "inputSlot" is allowed only on the source
        // path with value "primary" or "second".
        if (query.Any(item => item.Value.Count != 1 || item.Value[0]?.Length is null or 0 or
                > 128 || item.Key is not ("paneId" or "paneCaption" or "selected" or "inputSlot") ||
                (item.Key == "selected" && item.Value[0] != "true") ||
                (item.Key == "inputSlot" && (!source ||
                 item.Value[0] is not ("primary" or "second")))))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        // Checked after validation so a malformed request does not occupy one of the 2 preview
        // slots.
        if (!previewRequests.Wait(0))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            return;
        }
        try
        {
            var (status, png) = await thumbnail(new ExternalControlRequest(
                Command: source ? "thumbnail.source" : "thumbnail.scope",
                PaneId: query["paneId"].FirstOrDefault(),
                PaneCaption: query["paneCaption"].FirstOrDefault(),
                Selected: query.ContainsKey("selected"),
                InputSlot: query["inputSlot"].FirstOrDefault()), source,
                cancellationToken).ConfigureAwait(false);
            // Status "ok" without image bytes becomes 204; any other status maps through
            // StatusCode and sends no body.
            context.Response.StatusCode = status == "ok" && png is null ?
                StatusCodes.Status204NoContent : StatusCode(status);
            if (status == "ok" && png is not null)
            {
                context.Response.ContentType = "image/png";
                await context.Response.Body.WriteAsync(png, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            previewRequests.Release();
        }
    }

    static void Unauthorized(HttpContext context)
    {
        // Names both accepted schemes so a client can tell bearer and signed authentication are
        // available.
        context.Response.Headers.WWWAuthenticate = "Bearer, BM-HMAC";
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    }

    /// <summary>
    /// HMAC-SHA256 keyed with the UTF-8 bytes of Token over the prefix followed by the body, giving
    /// 32 bytes.
    /// </summary>
    byte[] Sign(string prefix, ReadOnlySpan<byte> body)
    {
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(Token));
        hmac.AppendData(Encoding.UTF8.GetBytes(prefix));
        hmac.AppendData(body);
        return hmac.GetHashAndReset();
    }

    /// <summary>
    /// Expects "BM-HMAC &lt;unix seconds&gt;.&lt;32 lowercase hex nonce&gt;.&lt;64 hex MAC&gt;";
    /// the MAC covers a versioned prefix, the purpose, timestamp, nonce, session and body, so a
    /// signature made for one purpose or session fails for another.
    /// </summary>
    bool VerifySignature(string authorization, string purpose, string session,
        ReadOnlySpan<byte> body, out string nonce)
    {
        nonce = null;
        // The valid form is about 116 characters with a 10-digit timestamp, so longer headers are
        // refused before any parsing.
        if (authorization.Length > 128) return false;
        // Callers only pass headers that start with SignedScheme, so slicing off its length leaves
        // the three dot-separated fields.
        var parts = authorization[SignedScheme.Length..].Split('.');
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Checks run cheapest first and the MAC last; e.g. with now = 1000, timestamps 970 through
        // 1030 pass the window and 969 fails.
        if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.None,
                CultureInfo.InvariantCulture, out var timestamp) ||
            timestamp < now - SignatureLifetimeSeconds || timestamp > now + SignatureLifetimeSeconds ||
            parts[1].Length != 32 || !parts[1].All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9') ||
            parts[2].Length != 64 || !parts[2].All(char.IsAsciiHexDigit) ||
            !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(parts[2]),
                Sign($"BM-HMAC-v1\n{purpose}\n{parts[0]}\n{parts[1]}\n{session}\n", body)))
        {
            return false;
        }
        // The nonce is recorded only after the MAC verifies, so unsigned junk cannot fill the
        // table.
        lock (signedNonces)
        {
            foreach (var (known, expires) in signedNonces.ToArray())
                if (expires < now)
                    signedNonces.Remove(known);
            // A nonce seen again before it expires fails, and at 4096 live entries every new
            // signature fails until older ones expire; e.g. timestamp 1000 keeps its nonce until
            // now passes 1030.
            if (signedNonces.Count >= 4096 || !signedNonces.TryAdd(
                    parts[1], timestamp + SignatureLifetimeSeconds))
                return false;
        }
        nonce = parts[1];
        return true;
    }

    /// <summary>
    /// Receives the request's own CancellationTokenSource, not just its token, so the deadline can
    /// be extended for output commands.
    /// </summary>
    async Task CommandAsync(HttpContext context, CancellationTokenSource lifetime,
        string authorization)
    {
        var cancellationToken = lifetime.Token;
        var request = context.Request;
        if (!request.HasJsonContentType())
        {
            context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
            return;
        }

        // Signed commands buffer the raw body because the MAC must be checked over exactly the
        // bytes that will then be parsed.
        using var signedBody = authorization is null ? null : new MemoryStream();
        if (signedBody is not null)
        {
            // Bounded by Kestrel's 8 KB body limit, so the buffer stays small.
            await request.Body.CopyToAsync(signedBody, cancellationToken).ConfigureAwait(false);
            var header = request.Headers[SessionHeader];
            // ToString joins repeated headers with commas, which then fails the exact GUID parse.
            var sessionId = header.ToString();
            if (!Guid.TryParseExact(sessionId, "D", out _) ||
                !VerifySignature(authorization, "commands", sessionId,
                    signedBody.GetBuffer().AsSpan(0, (int)signedBody.Length), out _))
            {
                Unauthorized(context);
                return;
            }
            // Rewinds so the deserializer reads the same buffered bytes the MAC covered.
            signedBody.Position = 0;
        }

        ExternalControlRequest command;
        try
        {
            // A literal JSON null parses to a null record, which is turned into a JsonException so
            // it gets the same 400 answer.
            var wire = await JsonSerializer.DeserializeAsync<WireCommand>(signedBody ?? request.Body,
                CommandJson, cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException();
            // Only scalar values pass: missing or null becomes null, numbers become a finite
            // double, and arrays, objects or numbers that give no finite double are rejected as
            // invalid arguments.
            object value = wire.Value.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => null,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => wire.Value.GetString(),
                JsonValueKind.Number when wire.Value.TryGetDouble(out var number) && double.IsFinite(number) => number,
                _ => throw new JsonException()
            };
            command = new ExternalControlRequest(wire.Command, wire.PaneId, wire.ScopeType, wire.Frozen,
                wire.ControlId, value, wire.ExpectedScopeType, wire.InspectionId, wire.Inspection,
                wire.PaneCaption, wire.Selected, wire.InputSlot, wire.InputId, wire.OutputId,
                wire.WorkspaceName,
                wire.WorkspaceIndex, wire.AudioChannel);
        }
        catch (JsonException)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new ExternalControlResult("invalid-arguments"),
                ResponseJson, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A command without the session header runs with a null session; with the header it must
        // name an open session or the reply is 409.
        ExternalInspectionSession session = null;
        if (request.Headers.TryGetValue(SessionHeader, out var sessionHeader))
        {
            if (sessionHeader.Count != 1 || !Guid.TryParseExact(
                    sessionHeader[0], "D", out var sessionId) ||
                !sessions.TryGetValue(sessionId, out session) || session.IsClosed)
            {
                context.Response.StatusCode = StatusCodes.Status409Conflict;
                await context.Response.WriteAsJsonAsync(
                    new ExternalControlResult("session-closed"), ResponseJson,
                    cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
        }

        // Output commands get 15 seconds from this point instead of the 5 set in HandleAsync.
        if (ExternalControlCommands.IsOutputCommand(command.Command))
            lifetime.CancelAfter(TimeSpan.FromSeconds(15));
        var result = await execute(command, cancellationToken, session)
            .ConfigureAwait(false);
        context.Response.StatusCode = StatusCode(result.Status);
        await context.Response.WriteAsJsonAsync(result, ResponseJson, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The JSON shape of a command; absent properties take their defaults, so a missing
    /// InspectionId is Guid.Empty and a missing Selected is false.
    /// </summary>
    sealed record WireCommand(
        string Command,
        string PaneId,
        string ScopeType,
        bool? Frozen,
        string ControlId,
        JsonElement Value,
        string ExpectedScopeType,
        Guid InspectionId,
        ExternalInspectionOptions Inspection,
        string PaneCaption,
        bool Selected,
        string InputSlot,
        string InputId,
        string OutputId,
        string WorkspaceName,
        int? WorkspaceIndex,
        int? AudioChannel);

    /// <summary>
    /// Registers a new session for the socket's lifetime, runs a receive loop and a publish loop
    /// side by side, and tears down once either ends.
    /// </summary>
    async Task EventsAsync(HttpContext context, CancellationToken cancellationToken)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync(new WebSocketAcceptContext
        {
            KeepAliveInterval = TimeSpan.FromSeconds(10),
            KeepAliveTimeout = TimeSpan.FromSeconds(10)
        }).ConfigureAwait(false);
        // The session id is never supplied by the client; it only learns it from the sessionId
        // field of each state message.
        var sessionId = Guid.NewGuid();
        var session = new ExternalInspectionSession();
        sessions.TryAdd(sessionId, session);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var receive = ReceiveUntilDisconnectAsync(socket, lifetime.Token);
        var publish = PublishAsync(socket, sessionId, lifetime.Token);
        try
        {
            // WhenAny does not throw, so a failed loop simply starts the cleanup; its exception is
            // observed later by WhenAll.
            await Task.WhenAny(receive, publish).ConfigureAwait(false);
        }
        finally
        {
            session.Close();
            sessions.TryRemove(sessionId, out _);
            // Cancelling stops whichever loop is still running before the socket is closed or
            // aborted.
            lifetime.Cancel();
            try
            {
                // Only after the client started the close handshake is a reply sent, within one
                // second; in any other state the socket is aborted.
                if (socket.State == WebSocketState.CloseReceived)
                {
                    using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "",
                        closeTimeout.Token).ConfigureAwait(false);
                }
                else
                {
                    socket.Abort();
                }
            }
            catch (Exception ex)
                when (ex is WebSocketException or OperationCanceledException)
            {
                socket.Abort();
            }
            try
            {
                // Runs after the session is removed from the table, so no new request can attach
                // to it while the host is closing it.
                await closeSession(session).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    // Waits for both loops to finish; socket and cancellation errors are the
                    // expected result of the teardown above and are discarded.
                    await Task.WhenAll(receive, publish).ConfigureAwait(false);
                }
                catch (Exception ex)
                    when (ex is WebSocketException or OperationCanceledException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns once the client sends anything: a Close frame ends it normally, and any other
    /// message aborts the socket because the channel is send-only.
    /// </summary>
    static async Task ReceiveUntilDisconnectAsync(WebSocket socket,
        CancellationToken cancellationToken)
    {
        // One byte is enough because the content of the first frame is never used, only its type.
        var buffer = new byte[1];
        var result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken)
            .ConfigureAwait(false);
        if (result.MessageType != WebSocketMessageType.Close)
            socket.Abort();
    }

    /// <summary>
    /// Sends a state message now and then on every 250 ms tick whenever the serialized state
    /// differs from the last one sent to this socket.
    /// </summary>
    async Task PublishAsync(WebSocket socket, Guid sessionId, CancellationToken cancellationToken)
    {
        byte[] sent = null;
        long revision = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        // do-while so the first state goes out on connect instead of after the first tick.
        do
        {
            var body = await FeedbackSnapshot()
                .WaitAsync(cancellationToken).ConfigureAwait(false);
            // Compares bytes, so a state that serializes the same as before is not resent and
            // revision does not grow.
            if (sent is null || !body.AsSpan().SequenceEqual(sent))
            {
                using var sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);
                sendTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                // The envelope is assembled by hand around the already-serialized state to avoid
                // parsing it again; e.g. the first send yields
                // {"type":"state",...,"revision":1,"state":{...}}.
                var prefix = Encoding.UTF8.GetBytes(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{{\"type\":\"state\",\"instanceId\":\"{instanceId:D}\"," +
                    $"\"sessionId\":\"{sessionId:D}\",\"revision\":{++revision},\"state\":"));
                // One extra byte holds the closing brace of the envelope.
                var message = new byte[prefix.Length + body.Length + 1];
                prefix.CopyTo(message, 0);
                body.CopyTo(message, prefix.Length);
                message[^1] = (byte)'}';
                await socket.SendAsync(message.AsMemory(), WebSocketMessageType.Text,
                    true, sendTimeout.Token).ConfigureAwait(false);
                sent = body;
            }
        }
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Shared by all sockets: a new read starts only when none exists, or when the last has
    /// finished and began at least 250 ms ago; otherwise callers get the same task.
    /// </summary>
    Task<byte[]> FeedbackSnapshot()
    {
        lock (snapshotGate)
        {
            var now = Environment.TickCount64;
            // A read still running is never replaced, so a slow read is never started twice; a
            // failed task is returned again until 250 ms have passed, and each publisher awaiting
            // it ends.
            if (snapshot is null || snapshot.IsCompleted && now - snapshotStarted >= 250)
            {
                snapshotStarted = now;
                snapshot = ReadFeedbackSnapshotAsync();
            }
            return snapshot;
        }
    }

    /// <summary>
    /// Uses the host-wide stopping token instead of any socket's, so one client leaving does not
    /// cancel a read others are waiting on; callers apply their own token through WaitAsync.
    /// </summary>
    async Task<byte[]> ReadFeedbackSnapshotAsync() =>
        JsonSerializer.SerializeToUtf8Bytes(await read(stopping.Token)
            .ConfigureAwait(false), ResponseJson);

    /// <summary>
    /// Maps result status strings to HTTP codes; any status not listed, e.g. "session-closed",
    /// becomes 409.
    /// </summary>
    static int StatusCode(string status) => status switch
    {
        "ok" => StatusCodes.Status200OK,
        "invalid-arguments" or "unknown-command" => StatusCodes.Status400BadRequest,
        "not-found" => StatusCodes.Status404NotFound,
        "busy" => StatusCodes.Status503ServiceUnavailable,
        "preset-save-failed" => StatusCodes.Status500InternalServerError,
        _ => StatusCodes.Status409Conflict
    };

    /// <summary>
    /// Safe to call when StartAsync never ran, since app is then null and only the token source is
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelled first so running handlers, sockets and snapshot reads stop before the server
        // is asked to shut down.
        stopping.Cancel();
        try
        {
            if (app is not null)
            {
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try
                {
                    await app.StopAsync(deadline.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Runs even if StopAsync throws or hits its 5-second deadline.
                    await app.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            stopping.Dispose();
        }
    }
}
