/*
 * Holds the process-wide licensing state. Start creates the client, seeds the edition from cached
 * license data, then runs a background refresh followed by an authorization check, and starts the
 * long-running monitor only after that. The edition lives in a volatile field that the feature
 * gates read, and Error collects a user-facing message from any step that fails. RefreshAsync
 * shares one in-flight refresh among its callers. StopAsync cancels the shared token, waits for
 * the background work, disposes the client and falls back to the free edition.
 */
using System.Net.Http;
using TortaBex;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal static class AppLicensing
{
    /// <summary>
    /// Written from background tasks and read by any caller of Edition; volatile keeps those reads
    /// from seeing a stale value.
    /// </summary>
    static volatile ProductEdition edition;
    /// <summary>
    /// Cancelled once by StopAsync and never reset, so after a stop RefreshCoreAsync throws instead
    /// of starting new work.
    /// </summary>
    static readonly CancellationTokenSource lifetime = new();
    static Task monitor = Task.CompletedTask;
    static Task refresh = Task.CompletedTask;
    internal static Task InitialCheck { get; private set; } = Task.CompletedTask;
    internal static LicensingClient? Client { get; private set; }
    internal static string? Error { get; private set; }
    internal static ErrorReporting.ReportContact? ReportContact
    {
        get
        {
            // Contact details exist only for a linked client, and a missing or blank email yields
            // null even when a name is present.
            var client = Client; if (client?.IsLinked != true) return null;
            // Missing name parts concatenate as empty strings, so Trim turns an absent user into
            // an empty name rather than a single space.
            string name = (client.License?.AuthorizedUser?.FirstName + " " + client.License?.AuthorizedUser?.LastName).Trim();
            string? email = client.License?.AuthorizedUser?.Email;
            return string.IsNullOrWhiteSpace(email) ? null : new ErrorReporting.ReportContact(name, email);
        }
    }
    internal static ProductEdition Edition => edition;
    internal static string EditionDisplayName => (Edition == ProductEdition.Syrono ? ProductEdition.Professional : Edition).ToString();
    internal static bool CanOutput => EditionPolicy.AllowsOutput(Edition);

    internal static bool CanUseLocation(string location, bool receiveRtmp = false)
    {
        if (OmtInputProvider.IsOmt(location)) return EditionPolicy.AllowsOmt(Edition);
        bool allowed = receiveRtmp ? EditionPolicy.AllowsRtmpReceive(Edition) : EditionPolicy.AllowsVideoFiles(Edition);
        if (!allowed && !receiveRtmp)
        {
            allowed = System.Uri.TryCreate(location, UriKind.Absolute, out var uri) &&
                uri.Scheme is "rtsp" or "rtsps" or "http" or "https" or "udp" or "srt";
        }
        return allowed;
    }

    internal static async Task CheckAuthorizationAsync()
    {
        var client = Client;
        if (client is null) { edition = ProductEdition.Free; return; }
        bool valid = await client.IsAuthorizedAsync();
        var license = client.License;
        // A valid authorization without license data keeps the current edition instead of
        // resolving it with no key.
        if (valid && license is null) return;
        edition = EditionPolicy.Resolve(valid, license?.EditionKey, license?.AllEditions ?? false);
    }

    internal static void Start()
    {
        try
        {
            Client = new LicensingClient(new AuthOptions
            {
                ProductKey = "BROADCASTMONITOR",
                CallbackUri = new Uri("djpmonitor://register"),
                AppVersion = typeof(AppLicensing).Assembly.GetName().Version?.ToString() ?? "1.0"
            });
            // Resolving from cached state first gives the gates an edition before any network call
            // completes; CanSave is passed as the validity flag.
            edition = EditionPolicy.Resolve(Client.CanSave, Client.License?.EditionKey, Client.License?.AllEditions ?? false);
            InitialCheck = Task.Run(async () =>
            {
                try
                {
                    // Only a linked client refreshes, and the authorization check below runs
                    // whether the refresh succeeded, failed or was skipped.
                    if (Client.IsLinked) await Client.RefreshAsync(lifetime.Token);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception ex) { Error = FriendlyError(ex); }
                await CheckAuthorizationAsync();
            });
            // Waiting for InitialCheck means monitoring begins only after the first refresh and
            // edition check; errors passed to the callback land in Error.
            monitor = Task.Run(async () =>
            {
                await InitialCheck;
                try { await Client.MonitorAsync(ex => Error = FriendlyError(ex), lifetime.Token); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception ex) { Error = FriendlyError(ex); }
            });
        }
        catch (Exception ex) { Error = FriendlyError(ex); }
    }

    internal static Task RefreshAsync()
    {
        // Callers arriving while a refresh is running get the same task. A new refresh starts only
        // after the previous one completes, including when it faulted.
        if (refresh.IsCompleted) refresh = RefreshCoreAsync();
        return refresh;
    }

    static async Task RefreshCoreAsync()
    {
        // Waits for the startup check so a manual refresh doesn't overlap it. The finally
        // re-evaluates the edition even when the refresh throws, and the exception still reaches
        // the caller.
        await InitialCheck;
        lifetime.Token.ThrowIfCancellationRequested();
        var client = Client ?? throw new InvalidOperationException("Licensing is unavailable.");
        try { if (client.IsLinked) await client.RefreshAsync(lifetime.Token); }
        finally { await CheckAuthorizationAsync(); }
    }

    /// <summary>
    /// Licensing exceptions keep their own message, and every other exception type maps to a fixed
    /// sentence.
    /// </summary>
    internal static string FriendlyError(Exception ex) => ex switch
    {
        SoftwareAuthException licensing => licensing.Message,
        HttpRequestException => "Cannot reach licensing. An unexpired offline license can still be used.",
        OperationCanceledException => "The licensing request was canceled or timed out.",
        _ => "Licensing could not complete. Check access to the Windows user profile and try again."
    };

    internal static async Task StopAsync()
    {
        // The monitor task catches its own exceptions. Any refresh failure, including the
        // cancellation caused here, is swallowed below.
        lifetime.Cancel();
        await monitor.ConfigureAwait(false);
        try { await refresh.ConfigureAwait(false); }
        catch (Exception) { }
        Client?.Dispose();
        Client = null; edition = ProductEdition.Free;
    }
}
