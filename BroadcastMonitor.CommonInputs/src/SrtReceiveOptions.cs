namespace BroadcastMonitor.CommonInputs;

public static class SrtReceiveOptions
{
    public static bool IsSrt(string location)
        => Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.Scheme == "srt";

    public static string Normalize(string location)
    {
        // An address without a port reports Port -1 for this scheme, so the range test rejects it.
        if (!Uri.TryCreate(location, UriKind.Absolute, out var uri) || uri.Scheme != "srt" ||
            string.IsNullOrEmpty(uri.Host) || uri.Port is < 1 or > 65535 || uri.AbsolutePath is not ("" or "/") ||
            uri.Fragment.Length != 0 || uri.UserInfo.Length != 0)
            throw new ArgumentException("Enter an SRT address and port, such as srt://0.0.0.0:7001?mode=listener.");

        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parameter in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = parameter.Split('=', 2);
            var key = Uri.UnescapeDataString(pair[0]);
            // A key with no '=' is stored with an empty value.
            if (!options.TryAdd(key, pair.Length == 2 ? Uri.UnescapeDataString(pair[1]) : ""))
                throw new ArgumentException("An SRT option was specified more than once: " + key);
        }

        var mode = options.GetValueOrDefault("mode", "caller");
        if (mode is not ("listener" or "caller" or "rendezvous"))
            throw new ArgumentException("SRT mode must be listener, caller, or rendezvous.");
        if (options.TryGetValue("passphrase", out var passphrase) && passphrase.Length is < 10 or > 79)
            throw new ArgumentException("An SRT passphrase must contain 10 to 79 characters.");

        if (mode == "listener") options["listen_timeout"] = "-1";
        else options.TryAdd("connect_timeout", "3000");
        options.TryAdd("timeout", "5000000");

        // Uri.Host already carries brackets for IPv6, so trimming and re-adding them yields
        // exactly one pair.
        var host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.Host.Trim('[', ']') + "]" : uri.Host;
        return $"srt://{host}:{uri.Port}?" + string.Join("&", options.Select(pair =>
            Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
    }
}
