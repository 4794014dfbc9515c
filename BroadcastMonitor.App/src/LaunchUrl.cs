using System;
using System.Linq;

namespace BroadcastMonitor.App;

/// <summary>
/// Any argument that fails to parse as an absolute URI is skipped. Scheme and host match ignoring
/// case. A query string is not checked, so it is accepted. A port of -1 means none was given
/// explicitly.
/// </summary>
internal static class LaunchUrl
{
    /// Picks the launch URL out of a raw argument list: the first
    /// absolute URI that is a registration link. Returns ""
    /// when there is none.
    internal static string FromArguments(string[] args) =>
        args.FirstOrDefault(a =>
            Uri.TryCreate(a, UriKind.Absolute, out var uri) &&
            IsRegistration(uri)) ?? "";

    /// A registration link is exactly `djpmonitor://register`, with no
    /// path, user info, port or fragment.
    internal static bool IsRegistration(Uri uri) =>
        uri.IsAbsoluteUri &&
        uri.Scheme.Equals("djpmonitor", StringComparison.OrdinalIgnoreCase) &&
        uri.Host.Equals("register", StringComparison.OrdinalIgnoreCase) &&
        (uri.AbsolutePath is "" or "/") &&
        uri.UserInfo.Length == 0 &&
        uri.Port == -1 &&
        uri.Fragment.Length == 0;
}
