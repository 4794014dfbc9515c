using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using TortaBex;

namespace BroadcastMonitor.Tests.Licensing;

/// <summary>
/// LicensingClient against the refusing stand-in server (stubs/LicenseServer), hosted in process.
/// </summary>
public sealed class LicensingClientTests : IAsyncLifetime
{
    static readonly AuthOptions Options = new() { Endpoint = new("https://localhost/"), ProductKey = "BROADCASTMONITOR", CallbackUri = new("djpmonitor://register") };
    readonly DirectoryInfo state = Directory.CreateTempSubdirectory();
    WebApplication server = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        server = builder.Build();
        RefusingLicenseServer.Use(server);
        await server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        state.Delete(true);
    }

    LicensingClient Client(AuthOptions? options = null, HttpMessageHandler? handler = null) =>
        new(options ?? Options, handler ?? server.GetTestServer().CreateHandler(), state.FullName, TimeProvider.System);

    FileCredentialStore Store => new(Options, state.FullName);

    static SignedLease Sign(RSA key, string keyId, byte[] payload)
    {
        var encoded = Base64Url.EncodeToString(payload);
        return new(keyId, encoded, Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(encoded), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    static LicenseInfo Authorized(string model, DateTimeOffset? expires) =>
        new(true, "authorized", expires, DateTimeOffset.UtcNow.AddDays(1), 3600, model, "<professional-edition-key>", false, null);

    [Fact]
    public async Task UnlinkedStartIsNotLinkedAndSavesNothing()
    {
        using var client = Client();
        var target = Path.Combine(state.FullName, "saved.bin");

        Assert.False(client.IsLinked);
        Assert.False(client.CanSave);
        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.SaveFileAsync(target, new byte[] { 1 }));
        Assert.Equal("UnauthorizedState", error.Code);
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task StartingALinkReportsTheServersRefusal()
    {
        using var client = Client();

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.StartLinkAsync());

        Assert.Equal("InstallationMissing", error.Code);
        Assert.Equal(403, error.Status);
    }

    [Fact]
    public async Task LinkedInstallRefusedAsMissingDropsTokenAndLease()
    {
        using var key = RSA.Create(2048);
        Store.SetSavedCredential(new(Guid.NewGuid().ToString("N"), "token", Sign(key, "k", [1]), null, null, null));
        using var client = Client();
        Assert.True(client.IsLinked);

        await client.RefreshAsync();

        Assert.False(client.IsLinked);
        var saved = Store.GetSavedCredential();
        Assert.Null(saved.AccessToken);
        Assert.Null(saved.Lease);
    }

    [Fact]
    public async Task ApprovedLinkInTheWireFormatKeepsTheAccessTokenAndLease()
    {
        using var key = RSA.Create(2048);
        var options = Options with { TrustedPublicKeys = new Dictionary<string, string> { ["k"] = key.ExportSubjectPublicKeyInfoPem() } };
        var now = DateTimeOffset.UtcNow;
        var license = Authorized("subscription", null);
        var installation = Guid.NewGuid().ToString("N");
        Store.SetSavedCredential(new(installation, null, null, null, null, null));
        var lease = Sign(key, "k", JsonSerializer.SerializeToUtf8Bytes(new LeasePayload(installation, now.ToUnixTimeSeconds(), now.ToUnixTimeSeconds() + 3600, license), JsonOptions.For<LeasePayload>()));
        var link = $$"""{"v":1,"device_code":"{{new string('d', 64)}}","user_code":"ABCD-EFGH","verification_uri":"https://localhost/link","interval":5,"expires_in":600}""";
        string Token(string time) => $$"""{"v":1,"access_token":"token","installation_key":"key","license":{{JsonSerializer.Serialize(license, JsonOptions.For<LicenseInfo>())}},"{{time}}":"{{now:O}}","offline_lease":{{JsonSerializer.Serialize(lease, JsonOptions.For<SignedLease>())}}}""";

        using (var misnamed = Client(options, new Reply(link, Token("license_time"))))
        {
            await misnamed.StartLinkAsync();
            Assert.Equal("ClockMovedBackward", (await Assert.ThrowsAsync<SoftwareAuthException>(() => misnamed.CheckLinkAsync())).Code);
        }
        using var client = Client(options, new Reply(link, Token("server_time")));
        await client.StartLinkAsync();

        Assert.Equal(license, await client.CheckLinkAsync());
        Assert.True(client.IsLinked);
        Assert.Equal(("token", lease), (Store.GetSavedCredential().AccessToken, Store.GetSavedCredential().Lease));
    }

    [Fact]
    public async Task ReplyWithoutWireVersionIsAWireError()
    {
        using var client = Client(handler: new Reply("""{"error":"InstallationMissing"}"""));

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.StartLinkAsync());

        Assert.Equal("bad_wire", error.Code);
    }

    [Fact]
    public async Task OfflineActivationSignedByAnUntrustedKeyIsRefused()
    {
        using var trusted = RSA.Create(2048);
        using var signer = RSA.Create(2048);
        var options = Options with { TrustedPublicKeys = new Dictionary<string, string> { ["k"] = trusted.ExportSubjectPublicKeyInfoPem() } };
        using var client = Client(options);
        var requestPath = Path.Combine(state.FullName, "request.json");
        await client.ExportOfflineRequestAsync(requestPath);
        var request = JsonSerializer.Deserialize(File.ReadAllText(requestPath), JsonOptions.For<OfflineActivationRequest>())!;
        var payload = new PermanentPayload(2, "permanent", request.InstallationId, request.RequestId, request.PublicKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), new string('a', 32), Authorized("offline_release", null));
        var activationPath = Path.Combine(state.FullName, "activation.json");
        File.WriteAllText(activationPath, JsonSerializer.Serialize(Sign(signer, "k", JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions.For<PermanentPayload>())), JsonOptions.For<SignedLease>()));

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.ImportOfflineActivationAsync(activationPath));

        Assert.Equal("UnsupportedOfflineLicense", error.Code);
        Assert.False(client.IsPermanentOffline);
        Assert.False(client.CanSave);
    }

    [Fact]
    public void LeasePastItsExpiryIsNotValid()
    {
        using var key = RSA.Create(2048);
        var options = Options with { TrustedPublicKeys = new Dictionary<string, string> { ["k"] = key.ExportSubjectPublicKeyInfoPem() } };
        var installation = Store.GetSavedCredential().InstallationId;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new LeasePayload(installation, now - 7200, now - 3600, Authorized("subscription", null));
        Store.SetSavedCredential(new(installation, "token", Sign(key, "k", JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions.For<LeasePayload>())), null, null, null));

        using var client = Client(options);

        Assert.Null(client.License);
        Assert.False(client.CanSave);
    }

    /// <summary>
    /// A server that answers its requests in turn with the given bodies and a 200.
    /// </summary>
    sealed class Reply(params string[] bodies) : HttpMessageHandler
    {
        int next;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(bodies[next++]) });
    }
}
