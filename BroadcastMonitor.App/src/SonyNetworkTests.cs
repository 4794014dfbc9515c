/*
 * Builds a plain-text report on whether inbound UDP video from a camera can reach a chosen local
 * IPv4 address, and adds or removes a matching Windows Firewall allow rule. RunAsync validates
 * both addresses, then appends one section per probe: host inspection, adapter lookup, ping, a TCP
 * connect to port 22, two netsh queries and a COM read of firewall policy. Each slow probe has its
 * own timeout, so a hung one adds a "result unknown" line instead of stalling the report.
 * ChangeRuleAsync passes the addresses and the running executable path to BuildRuleScript and runs
 * the resulting PowerShell script elevated. RuleName ties a rule name to that exact triple, so a
 * changed address or path produces a different rule.
 */
using System.IO;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BroadcastMonitor.Sony;

namespace BroadcastMonitor.App;

internal static class SonyNetworkTests
{
    /// <summary>
    /// Written into new rules and compared as exact text against an existing rule, so editing this
    /// range makes older rules count as differing (exit 3).
    /// </summary>
    internal const string Ports = "55001-55999";
    /// <summary>
    /// Stamped on created rules; the script refuses to touch a same-named rule whose grouping
    /// differs from this text.
    /// </summary>
    private const string Group = "Broadcast Monitor Sony camera exceptions";

    internal static void Validate(string camera, string local)
    {
        BroadcastMonitor.Sony.SonyConnectionSettings.LocalAddressFor(camera);
        if (!IPAddress.TryParse(local, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast))
            throw new ArgumentException("Select a usable local IPv4 address before testing.");
    }

    internal static string Scope(string camera, string local, string executable) =>
        $"Inbound UDP {Ports}\nFrom camera: {camera}\nTo local IPv4: {local}\nExecutable: {executable}\nProfiles: Domain, Private and Public (restricted to these addresses). The range covers port pairs allocated on retries and other connections. This persistent rule can be removed here; changed addresses or executable paths require a new rule.";

    internal static async Task<string> RunAsync(string camera, string local)
    {
        Validate(camera, local);
        var result = new StringBuilder($"Network / firewall tests · {DateTimeOffset.Now:O}\nCamera: {camera}; selected local: {local}\n");
        // WaitAsync only abandons the wait after 3 s; the pool-thread read itself keeps running in
        // the background.
        try { result.AppendLine(await Task.Run(SonyHostDiagnostics.Read).WaitAsync(TimeSpan.FromSeconds(3))); }
        catch (TimeoutException) { result.AppendLine("Host comparison inspection timed out; result unknown."); }

        // Matches by exact text against unicast addresses on adapters that are Up, so an address
        // assigned only to a down adapter is reported as not found.
        var localExists = NetworkInterface.GetAllNetworkInterfaces().Any(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up
            && adapter.GetIPProperties().UnicastAddresses.Any(address => address.Address.ToString() == local));
        result.AppendLine(localExists ? "Local address: assigned to an active adapter." : "Local address: NOT found on an active adapter. Correct the selected address.");

        try
        {
            using var ping = new Ping();
            // A 1000 ms timeout that expires returns a reply with status TimedOut instead of
            // throwing, so it still lands in the status line.
            var reply = await ping.SendPingAsync(IPAddress.Parse(camera), 1000);
            result.AppendLine($"Ping (Windows route): {reply.Status}. A missing reply can mean ICMP is disabled; it does not prove the camera is offline.");
        }
        catch (Exception ex) when (ex is PingException or SocketException) { result.AppendLine("Ping unavailable: " + ex.Message); }

        try
        {
            // Binding to the selected address with port 0 (an OS-chosen port) sends the connection
            // out from that address, not from whatever the default route would pick.
            using var client = new TcpClient(new IPEndPoint(IPAddress.Parse(local), 0));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The 2-second token cancels the connect and raises OperationCanceledException, which
            // the filter below catches together with refusals.
            await client.ConnectAsync(camera, 22, timeout.Token);
            result.AppendLine("TCP 22 from selected local address: reachable. No authentication attempted; this does not test inbound UDP video.");
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            result.AppendLine("TCP 22: failed or timed out. SSH may be disabled, unreachable or blocked. " + ex.Message);
        }

        // The two netsh reads run one after the other, each bounded by its own 3-second limit
        // inside ReadNetshAsync.
        result.AppendLine(await ReadUdpExclusionsAsync());
        result.AppendLine(await ReadAdapterMetricsAsync());
        try
        {
            // Rules are matched against the running executable's path, the same path
            // ChangeRuleAsync writes into new rules.
            result.AppendLine(await Task.Run(() => ReadFirewall(Environment.ProcessPath!)).WaitAsync(TimeSpan.FromSeconds(3)));
        }
        catch (TimeoutException) { result.AppendLine("Firewall policy inspection timed out; result unknown."); }
        result.AppendLine("These checks do not send camera video back to this computer. Rule matches, third-party filters and network equipment may still block it. Confirm actual Windows drops using firewall logging or a packet trace during a camera connection attempt. Explicit block rules and Block all incoming connections can override an allow exception; organization policy may ignore local rules.");
        return result.ToString();
    }

    internal static Task<string> ReadAdapterMetricsAsync() =>
        ReadNetshAsync("Windows IPv4 interface metrics (lower metric alone does not override a more specific route):",
            "interface", "ipv4", "show", "interfaces");

    internal static async Task<string> ReadUdpExclusionsAsync()
    {
        return await ReadNetshAsync("Windows excluded UDP port ranges (independent of firewall rules):",
            "interface", "ipv4", "show", "excludedportrange", "protocol=udp")
            + "\nA receive port inside an excluded range can fail to bind with AccessDenied (10013), even when the firewall is disabled. The capture adapter checks its configurable video/metadata pair for availability; Sony's internal port requirements may still matter. Do not infer camera failure from a test using reserved ports.";
    }

    /// <summary>
    /// Starts netsh from the system directory without a shell. Each argument goes in through
    /// ArgumentList, so each one is quoted separately. Only standard output is captured.
    /// </summary>
    private static async Task<string> ReadNetshAsync(string label, params string[] arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        try
        {
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("Could not start Windows port inspection.");
            // Reading starts before the wait; otherwise netsh could block on a full output pipe
            // while this code waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (TimeoutException) { try { process.Kill(); } catch (InvalidOperationException) { } return label + " Inspection timed out; result unknown."; }
            var text = await output;
            // Exit 0 yields "label\noutput"; any other exit code yields "label Inspection
            // unavailable: output", keeping netsh's own message.
            return label + (process.ExitCode == 0 ? "\n" : " Inspection unavailable: ") + text;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return label + " Inspection unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Reads policy through late-bound COM. The manager and rule collection sit in outer variables
    /// so the finally block can release them even if reading fails partway.
    /// </summary>
    internal static string ReadFirewall(string executable)
    {
        object? manager = null;
        object? rules = null;
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2") ?? throw new InvalidOperationException("Windows Firewall API unavailable.");
            dynamic firewall = manager = Activator.CreateInstance(type)!;
            var result = new StringBuilder("Windows Firewall policy (all active profiles, possibly including other adapters):\n");
            // A bitmask of active profiles. For example, 6 reports only Private and Public,
            // because flag 1 is clear.
            var currentTypes = (int)firewall.CurrentProfileTypes;
            foreach (var profile in new[] { (Flag: 1, Name: "Domain"), (Flag: 2, Name: "Private"), (Flag: 4, Name: "Public") })
            {
                if ((currentTypes & profile.Flag) == 0) continue;
                // Per-profile properties are indexed by the profile flag; a default inbound action
                // of 0 prints Block and any other value prints Allow.
                result.AppendLine($"{profile.Name}: enabled={firewall.FirewallEnabled[profile.Flag]}, block all inbound={firewall.BlockAllInboundTraffic[profile.Flag]}, default inbound action={((int)firewall.DefaultInboundAction[profile.Flag] == 0 ? "Block" : "Allow")}.");
            }
            result.AppendLine($"Local rule policy state: {(int)firewall.LocalPolicyModifyState} (0=allowed, 1=organization override, 2=inbound blocked).");
            rules = firewall.Rules;
            var examined = 0;
            foreach (var item in (System.Collections.IEnumerable)rules)
            {
                try
                {
                    dynamic rule = item!;
                    // Expands variables such as %SystemRoot% before the case-insensitive compare;
                    // a rule without an application maps to "", which never equals a full path.
                    var path = Environment.ExpandEnvironmentVariables((string)(rule.ApplicationName ?? ""));
                    if (!string.Equals(path, executable, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only matching rules are counted, so at most 30 are printed; the 31st match
                    // adds the omission note and ends the loop.
                    if (++examined > 30) { result.AppendLine("Additional application rules omitted."); break; }
                    int protocol = (int)rule.Protocol;
                    // Local ports are read only for protocols 6 and 17 (TCP and UDP); other
                    // protocols show n/a.
                    string ports = protocol is 6 or 17 ? (string)(rule.LocalPorts ?? "") : "n/a";
                    result.AppendLine($"App rule: {rule.Name}; enabled={rule.Enabled}; {((int)rule.Action == 0 ? "BLOCK" : "Allow")}; direction={((int)rule.Direction == 1 ? "Inbound" : "Outbound")}; profiles={rule.Profiles}; protocol={protocol}; local ports={ports}; local={rule.LocalAddresses}; remote={rule.RemoteAddresses}.");
                }
                finally { if (Marshal.IsComObject(item!)) Marshal.ReleaseComObject(item!); }
            }
            if (examined == 0) result.AppendLine("No rules naming this executable were found. Broader rules may still apply.");
            return result.ToString();
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return "Firewall policy/rule inspection unavailable or incomplete: " + ex.Message;
        }
        finally
        {
            if (rules is not null && Marshal.IsComObject(rules)) Marshal.ReleaseComObject(rules);
            if (manager is not null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager);
        }
    }

    internal static string RuleName(string camera, string local, string executable)
    {
        // The path is upper-cased so case-only differences give the same name; both addresses are
        // hashed as given. The name is the prefix plus the first 24 hex digits (12 bytes) of the
        // SHA-256.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{executable.ToUpperInvariant()}\n{camera}\n{local}"));
        return "BroadcastMonitor-Sony-" + Convert.ToHexString(hash).Substring(0, 24);
    }

    internal static string BuildRuleScript(string camera, string local, string executable, bool remove)
    {
        // PowerShell single-quote literal with embedded quotes doubled, so C:\It's\a.exe becomes
        // 'C:\It''s\a.exe'.
        string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
        // Applies the same address rules as Validate to both addresses before they are placed into
        // an elevated script.
        foreach (var address in new[] { camera, local })
            if (!IPAddress.TryParse(address, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork || parsed.Equals(IPAddress.Any) || parsed.Equals(IPAddress.Broadcast))
                throw new ArgumentException("Invalid IPv4 rule address.");
        if (!Path.IsPathFullyQualified(executable) || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A full executable path is required.");
        string name = RuleName(camera, local, executable);
        // With errors set to Stop, any failure reaches the outer catch and exits 1. Rules.Item
        // throws COMException when the name is absent; that case is swallowed and leaves $old
        // null. A same-named rule from another group exits 3.
        var body = $"$ErrorActionPreference='Stop'; try {{ $p=New-Object -ComObject HNetCfg.FwPolicy2; $n={Quote(name)}; $g={Quote(Group)}; $old=$null; try {{ $old=$p.Rules.Item($n) }} catch [System.Runtime.InteropServices.COMException] {{ }}; if ($old -and $old.Grouping -ne $g) {{ exit 3 }}; ";
        body += remove
            ? "if ($old) { $p.Rules.Remove($n) }; "
            : $"if ($old) {{ if ($old.ApplicationName -eq {Quote(executable)} -and $old.LocalAddresses -in @({Quote(local)}, {Quote(local + "/255.255.255.255")}) -and $old.RemoteAddresses -in @({Quote(camera)}, {Quote(camera + "/255.255.255.255")}) -and $old.LocalPorts -eq '{Ports}' -and $old.Protocol -eq 17 -and $old.Direction -eq 1 -and $old.Action -eq 1 -and $old.Enabled -and $old.Profiles -eq 2147483647) {{ exit 0 }} else {{ exit 3 }} }}; $r=New-Object -ComObject HNetCfg.FWRule; $r.Name=$n; $r.Grouping=$g; $r.Description='Sony camera JPEG monitoring receive exception'; $r.ApplicationName={Quote(executable)}; $r.Protocol=17; $r.LocalPorts='{Ports}'; $r.LocalAddresses={Quote(local)}; $r.RemoteAddresses={Quote(camera)}; $r.Direction=1; $r.Profiles=2147483647; $r.Action=1; $r.Enabled=$true; $r.EdgeTraversal=$false; $p.Rules.Add($r); ";
        // Exit codes: 0 means changed or already as required, 3 means a conflicting rule was left
        // alone, and 1 means any error.
        return body + "exit 0 } catch { exit 1 }";
    }

    internal static async Task<string> ChangeRuleAsync(string camera, string local, bool remove)
    {
        var executable = Environment.ProcessPath!;
        var script = BuildRuleScript(camera, local, executable, remove);
        // The runas verb needs UseShellExecute and raises the elevation prompt. EncodedCommand
        // takes base64 of UTF-16LE text (Encoding.Unicode), so the script needs no command-line
        // quoting.
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))
        };
        try
        {
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("Could not start the firewall helper.");
            // After 60 s the wait is abandoned but the elevated process is not killed, so its
            // result stays unknown.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            return process.ExitCode switch
            {
                0 => remove ? "Camera exception removed (or already absent). Other rules were preserved." : "Camera exception is present in the local Windows policy. Retry Connect and add. Organization policy or explicit blocks may still override it.",
                3 => "An existing rule with this name differs from the expected exception. It was left unchanged. Review it in Windows Firewall.",
                _ => "Windows could not change the camera exception. Check administrator permissions and organization policy."
            };
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return "Administrator approval was cancelled; no change was requested.";
        }
        catch (TimeoutException) { return "Firewall helper has not finished. Its result is unknown; run the policy checks before retrying."; }
    }
}
