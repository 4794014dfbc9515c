/*
 * Decides whether the installed DeckLink API is new enough by reading its packed version number,
 * and turns the result or a failure into a DeckLinkRuntimeStatus whose Message can be shown as is.
 * Check accepts an injected version query in place of the COM call in QueryVersion.
 */
using System.Runtime.InteropServices;
using DeckLinkAPI;

namespace BroadcastMonitor.DeckLink;

internal enum DeckLinkRuntimeState { Compatible, NotInstalled, Outdated, Unknown }
internal sealed record DeckLinkRuntimeStatus(DeckLinkRuntimeState State, string Message)
{
    /// <summary>
    /// Unknown still permits an attempt, so only NotInstalled and Outdated make EnsureSupported
    /// throw.
    /// </summary>
    internal bool CanAttemptCapture => State is DeckLinkRuntimeState.Compatible or DeckLinkRuntimeState.Unknown;
    internal void EnsureSupported()
    {
        if (!CanAttemptCapture) throw new InvalidOperationException(Message);
    }
}

internal static class DeckLinkRuntime
{
    // Version 14.4 in the packed major/minor/patch form.
    internal const long MinimumVersion = (14L << 24) | (4L << 16);
    internal const string MinimumVersionText = "14.4";

    internal static DeckLinkRuntimeStatus Check(Func<long>? queryVersion = null)
    {
        try
        {
            var version = (queryVersion ?? QueryVersion)();
            // A version that is nonpositive, wider than 32 bits or has a zero major byte counts as
            // unverifiable, not outdated.
            if (version <= 0 || version > uint.MaxValue || version >> 24 == 0)
                return new(DeckLinkRuntimeState.Unknown, "Blackmagic Desktop Video version could not be verified; 14.4 or newer is required.");
            var major = (version >> 24) & 0xFF;
            var minor = (version >> 16) & 0xFF;
            var patch = (version >> 8) & 0xFF;
            // The top three bytes are major, minor and patch: 0x0E040000 reads 14.4, equals
            // MinimumVersion and is Compatible, while 0x0C030100 reads 12.3.1 and is Outdated.
            var text = patch == 0 ? $"{major}.{minor}" : $"{major}.{minor}.{patch}";
            return version < MinimumVersion
                ? new(DeckLinkRuntimeState.Outdated, $"Blackmagic Desktop Video {text} is too old; {MinimumVersionText} or newer is required. Update Desktop Video and use Rescan inputs.")
                : new(DeckLinkRuntimeState.Compatible, $"Blackmagic Desktop Video {text} detected");
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80040154))
        {
            // The class-not-registered HRESULT is matched first; other COM failures and the listed
            // exception types fall to Unknown below.
            return new(DeckLinkRuntimeState.NotInstalled, "Blackmagic Desktop Video is not installed or its API is not registered; install 14.4 or newer and use Rescan inputs.");
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException or NotImplementedException or UnauthorizedAccessException)
        {
            return new(DeckLinkRuntimeState.Unknown, $"Blackmagic Desktop Video version could not be verified (HRESULT 0x{ex.HResult:X8}); {MinimumVersionText} or newer is required. Check the installation and use Rescan inputs.");
        }
    }

    /// <summary>
    /// The information object is released in the finally whether or not GetInt succeeds.
    /// </summary>
    private static long QueryVersion()
    {
        IDeckLinkAPIInformation? information = null;
        try
        {
            information = new CDeckLinkAPIInformationClass();
            information.GetInt(_BMDDeckLinkAPIInformationID.BMDDeckLinkAPIVersion, out var version);
            return version;
        }
        finally
        {
            DeckLinkInputProvider.Release(information);
        }
    }
}
