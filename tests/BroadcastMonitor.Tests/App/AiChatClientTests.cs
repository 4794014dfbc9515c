using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BroadcastMonitor.App;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace BroadcastMonitor.Tests.App;

/// <summary>Ask AI against a small OpenAI-compatible chat server on loopback, reached through AiSettings' Ollama address.</summary>
public sealed class AiChatClientTests
{
    private static async Task<(WebApplication Server, List<string> Bodies)> ServeAsync(int status, string reply)
    {
        var bodies = new List<string>();
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));
        var server = builder.Build();
        server.Run(async context =>
        {
            if (context.Request.Path != "/v1/chat/completions" || context.Request.Method != "POST") { context.Response.StatusCode = 404; return; }
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync();
            lock (bodies) bodies.Add(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply);
        });
        await server.StartAsync();
        return (server, bodies);
    }

    private static AiSettings Local(WebApplication server) => new()
    {
        Provider = AiProvider.Ollama,
        OllamaAddress = server.Urls.Single()
    };

    [Fact]
    public async Task SendsCaptureImagesAndQuestionAndReturnsTheReply()
    {
        var (server, bodies) = await ServeAsync(200,
            """{"choices":[{"message":{"role":"assistant","content":"Highlights clip above 100%."},"finish_reason":"length"}]}""");
        await using var _ = server;
        var client = new AiChatClient(new HttpClient());

        var reply = await client.SendAsync(Local(server), null!, "Waveform · frame 42",
            [new AiChatImage("Scope capture", [1, 2, 3])], [new AiChatMessage("user", "Is anything clipping?")], CancellationToken.None);

        Assert.StartsWith("Highlights clip above 100%.", reply);
        Assert.Contains("length limit", reply);
        var request = JsonDocument.Parse(Assert.Single(bodies)).RootElement;
        Assert.Equal("gemma3:4b", request.GetProperty("model").GetString());
        var messages = request.GetProperty("messages");
        Assert.Equal("system", messages[0].GetProperty("role").GetString());
        var parts = messages[1].GetProperty("content");
        Assert.Equal("Waveform · frame 42\n\nIs anything clipping?", parts[0].GetProperty("text").GetString());
        Assert.Equal("Scope capture", parts[1].GetProperty("text").GetString());
        Assert.Equal("data:image/png;base64,AQID", parts[2].GetProperty("image_url").GetProperty("url").GetString());
    }

    [Theory]
    [InlineData(401, "{}", "rejected access")]
    [InlineData(429, "{}", "rate or usage limit")]
    [InlineData(200, """{"choices":[{"message":{"content":"  "}}]}""", "returned no text")]
    public async Task ProviderFailuresBecomeReadableErrors(int status, string reply, string expected)
    {
        var (server, _) = await ServeAsync(status, reply);
        await using var _ = server;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new AiChatClient(new HttpClient()).SendAsync(
            Local(server), null!, "", [], [new AiChatMessage("user", "Hello")], CancellationToken.None));
        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public async Task InvalidSettingsAndOversizedConversationsAreRefusedBeforeSending()
    {
        var (server, bodies) = await ServeAsync(200, "{}");
        await using var _ = server;
        var client = new AiChatClient(new HttpClient());
        var withQuery = Local(server);
        withQuery.OllamaAddress += "/?token=1";
        await Assert.ThrowsAsync<ArgumentException>(() => client.SendAsync(withQuery, null!, "", [], [new AiChatMessage("user", "Hi")], CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(Local(server), null!, "", [],
            [.. Enumerable.Range(0, 61).Select(_ => new AiChatMessage("user", "Hi"))], CancellationToken.None));
        var keyed = new AiSettings { Provider = AiProvider.OpenAI };
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(keyed, "", "", [], [new AiChatMessage("user", "Hi")], CancellationToken.None));
        Assert.Empty(bodies);
    }
}
