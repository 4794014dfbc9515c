using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BroadcastMonitor.App;

namespace BroadcastMonitor.Tests.App;

/// <summary>The loopback control API as outside controllers use it: bearer token, signed commands and the event feed.</summary>
public sealed class ExternalControlHostTests : IAsyncLifetime
{
    private readonly List<ExternalControlRequest> executed = [];
    private ExternalControlHost host = null!;
    private HttpClient http = null!;

    public async Task InitializeAsync()
    {
        host = new ExternalControlHost(
            _ => Task.FromResult(new ExternalControlSnapshot("ok", 0, [new("waveform", "Waveform", true)], [], Workspaces: ["1"])),
            (request, _, _) => { lock (executed) executed.Add(request); return Task.FromResult(new ExternalControlResult("ok")); },
            _ => Task.CompletedTask);
        await host.StartAsync(0);
        http = new HttpClient { BaseAddress = host.Address };
    }

    public async Task DisposeAsync() { http.Dispose(); await host.DisposeAsync(); }

    private HttpRequestMessage Bearer(HttpMethod method, string path, string? json = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", host.Token);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return request;
    }

    [Fact]
    public async Task ChallengeIsOpenButStateNeedsTheToken()
    {
        using var challenge = await http.GetAsync("/api/v1/challenge");
        Assert.Equal(HttpStatusCode.OK, challenge.StatusCode);
        Assert.True(JsonDocument.Parse(await challenge.Content.ReadAsStringAsync()).RootElement.TryGetProperty("instanceId", out _));

        using var refused = await http.GetAsync("/api/v1/state");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        using var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/v1/state");
        wrong.Headers.Authorization = new AuthenticationHeaderValue("Bearer", new string('0', 64));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(wrong)).StatusCode);

        using var state = await http.SendAsync(Bearer(HttpMethod.Get, "/api/v1/state"));
        Assert.Equal(HttpStatusCode.OK, state.StatusCode);
        var root = JsonDocument.Parse(await state.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("ok", root.GetProperty("status").GetString());
        Assert.Equal("waveform", root.GetProperty("scopeTypes")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task ForeignOriginAndMalformedCommandsAreRefused()
    {
        var fromPage = Bearer(HttpMethod.Get, "/api/v1/state");
        fromPage.Headers.Add("Origin", "http://127.0.0.1");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(fromPage)).StatusCode);

        foreach (var body in new[] { """{"command":"scope.focus","unknown":1}""", """{"command":"scope.focus","value":{"nested":1}}""", "{" })
        {
            using var response = await http.SendAsync(Bearer(HttpMethod.Post, "/api/v1/commands", body));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("invalid-arguments", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString());
        }
        Assert.Empty(executed);

        using var ok = await http.SendAsync(Bearer(HttpMethod.Post, "/api/v1/commands", """{"command":"scope.focus","paneId":"a","value":0.5}"""));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(0.5, Assert.Single(executed).Value);
    }

    [Fact]
    public async Task SignedCommandRunsInAnEventSessionOnceAndItsReplayIsRefused()
    {
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + host.Token);
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{host.Address.Port}/api/v1/events"), CancellationToken.None);
        var buffer = new byte[8192];
        var first = await socket.ReceiveAsync(buffer, CancellationToken.None);
        var message = JsonDocument.Parse(buffer.AsMemory(0, first.Count)).RootElement;
        Assert.Equal("state", message.GetProperty("type").GetString());
        Assert.Equal(1, message.GetProperty("revision").GetInt32());
        Assert.Equal("ok", message.GetProperty("state").GetProperty("status").GetString());
        var session = message.GetProperty("sessionId").GetString()!;

        var body = """{"command":"workspace.select","workspaceIndex":0}""";
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(host.Token),
            Encoding.UTF8.GetBytes($"BM-HMAC-v1\ncommands\n{timestamp}\n{nonce}\n{session}\n{body}"));
        HttpRequestMessage Signed()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/commands") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("Authorization", $"BM-HMAC {timestamp}.{nonce}.{Convert.ToHexString(mac)}");
            request.Headers.Add(ExternalControlHost.SessionHeader, session);
            return request;
        }

        using var accepted = await http.SendAsync(Signed());
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        Assert.Equal(0, Assert.Single(executed).WorkspaceIndex);
        using var replayed = await http.SendAsync(Signed());
        Assert.Equal(HttpStatusCode.Unauthorized, replayed.StatusCode);
        Assert.Single(executed);

        // The signature covers the body, so the same header over another body fails.
        var tampered = Signed();
        tampered.Content = new StringContent(body.Replace('0', '1'), Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(tampered)).StatusCode);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
}
