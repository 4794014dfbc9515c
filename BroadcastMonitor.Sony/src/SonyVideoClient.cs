/*
 * Collects capture timing and frame counters with Interlocked updates, and builds advice about
 * Windows Firewall when a camera reports JPEG delivery but no video arrives. SonyCaptureStatistics
 * accumulates raw Stopwatch ticks and counts, and Snapshot turns them into millisecond averages.
 * SonyFirewallDiagnostic reads the firewall policy through COM on a background task at most once
 * per minute. It caches both the state and the advice text between reads.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Text.Json;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Sony;

/// <summary>
/// Timing fields are in milliseconds; counts are totals since the statistics object was created.
/// </summary>
internal readonly record struct SonyCaptureSnapshot(
    long Reads, long Frames, long Duplicates,
    double AverageReadMs, double MaximumReadMs, double AverageDecodeMs, double MaximumDecodeMs,
    long NewJpegFrames, long EmptyReads, long DecodeFailures, long PublishedFrames,
    long JpegBytes, long SdkFrameGaps, double AveragePublishMs);

/// <summary>
/// Counters only grow; ResetFrameIdentity clears only the frame reference used for gap detection.
/// </summary>
internal sealed class SonyCaptureStatistics
{
    long newJpegFrames, emptyReads, decodeFailures, publishedFrames;
    long jpegBytes, sdkFrameGaps;
    long publishTicks;
    /// <summary>
    /// Zero means no reference frame, so the next received image only sets the baseline.
    /// </summary>
    uint previousFrame;

    /// <summary>
    /// Tick fields hold Stopwatch ticks and are converted only in Snapshot.
    /// </summary>
    long reads, frames, duplicates, readTicks, decodeTicks, maximumReadTicks, maximumDecodeTicks;
    internal void Read(long ticks) { Interlocked.Increment(ref reads); Interlocked.Add(ref readTicks, ticks); Maximum(ref maximumReadTicks, ticks); }
    internal void Decoded(long ticks) { Interlocked.Increment(ref frames); Interlocked.Add(ref decodeTicks, ticks); Maximum(ref maximumDecodeTicks, ticks); }
    internal void EmptyRead() => Interlocked.Increment(ref emptyReads);
    internal void DecodeFailed() => Interlocked.Increment(ref decodeFailures);
    internal void Published(long ticks) { Interlocked.Increment(ref publishedFrames); Interlocked.Add(ref publishTicks, ticks); }
    internal void ResetFrameIdentity() => previousFrame = 0;
    internal void Received(SonyImage image)
    {
        Interlocked.Increment(ref newJpegFrames);
        Interlocked.Add(ref jpegBytes, image.Length);
        // Unsigned wrap keeps counter rollover positive. For example, 0xFFFFFFFF followed by 1
        // gives a gap of 2, which counts 1 lost frame.
        var gap = unchecked(image.Frame - previousFrame);
        // A gap of 0 or 1 adds nothing. A backward jump, such as 10 followed by 5, wraps to a
        // value above the limit and is ignored. For example, 10 followed by 13 adds 2.
        if (previousFrame != 0 && gap is > 1 and < 1_000_000) Interlocked.Add(ref sdkFrameGaps, gap - 1);
        previousFrame = image.Frame;
    }
    internal void Duplicate() => Interlocked.Increment(ref duplicates);
    /// <summary>
    /// Compare-and-swap loop that raises the stored value only when the new value is larger. If
    /// another thread changes the value first, it retries against that newer value and stops once
    /// the stored value is at least as large.
    /// </summary>
    static void Maximum(ref long location, long value)
    {
        for (var observed = Interlocked.Read(ref location); observed < value;)
        {
            var previous = Interlocked.CompareExchange(ref location, value, observed);
            if (previous == observed) break;
            observed = previous;
        }
    }
    internal SonyCaptureSnapshot Snapshot()
    {
        var r = Interlocked.Read(ref reads); var f = Interlocked.Read(ref frames);
        // Converts ticks to milliseconds. Math.Max(1, count) makes the averages 0 instead of
        // dividing by zero before any event.
        var scale = 1000.0 / Stopwatch.Frequency;
        return new(r, f, Interlocked.Read(ref duplicates), Interlocked.Read(ref readTicks) * scale / Math.Max(1, r), Interlocked.Read(ref maximumReadTicks) * scale,
            Interlocked.Read(ref decodeTicks) * scale / Math.Max(1, f), Interlocked.Read(ref maximumDecodeTicks) * scale, Interlocked.Read(ref newJpegFrames),
            Interlocked.Read(ref emptyReads), Interlocked.Read(ref decodeFailures), Interlocked.Read(ref publishedFrames),
            Interlocked.Read(ref jpegBytes), Interlocked.Read(ref sdkFrameGaps), Interlocked.Read(ref publishTicks) * scale / Math.Max(1, Interlocked.Read(ref publishedFrames)));
    }
}

/// <summary>
/// Profile fields are bitmasks: 1 Domain, 2 Private, 4 Public.
/// </summary>
internal readonly record struct SonyFirewallState(bool Available, int ActiveProfiles, int EnabledProfiles, int BlockAllProfiles);

internal sealed class SonyFirewallDiagnostic
{
    /// <summary>
    /// When inspect is supplied, it replaces ReadPolicy. The inspection task, the next allowed
    /// time, and the cached state and advice persist across calls.
    /// </summary>
    Func<SonyFirewallState>? inspect; Task<SonyFirewallState>? inspection; TimeSpan nextInspection;
    SonyFirewallState cached; string? advice;

    public SonyFirewallDiagnostic(Func<SonyFirewallState>? inspect = null) => this.inspect = inspect;

    /// <summary>
    /// Inspection is only worthwhile when delivery is reported active and at least 5 seconds have
    /// passed without images.
    /// </summary>
    internal static bool ShouldInspect(TimeSpan noImages, bool deliveryActive) => deliveryActive && noImages >= TimeSpan.FromSeconds(5);

    internal async Task<string> SuggestAsync(string cameraAddress, string localAddress, uint port, TimeSpan now, CancellationToken token)
    {
        // A new read starts on the first call, or once a minute has passed and the previous read
        // has finished. Otherwise the cached advice is reused.
        if (inspection == null || now >= nextInspection && inspection.IsCompleted)
        {
            advice = null;
            inspection = Task.Run(inspect ?? ReadPolicy);
            nextInspection = now + TimeSpan.FromMinutes(1);
            try
            {
                // Waits at most one second. On timeout or failure the state falls back to default,
                // which reads as undetermined, while cancellation still propagates.
                cached = await inspection.WaitAsync(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
            catch (TimeoutException) { cached = default; }
            catch (Exception caught) when (caught is not OperationCanceledException) { cached = default; }
        }
        // Advice is built once per inspection with the addresses from that call, and is returned
        // unchanged until the next read starts.
        return advice ??= Describe(cached, cameraAddress, localAddress, port, Environment.ProcessPath ?? "BroadcastMonitor.exe");
    }

    internal static string Describe(SonyFirewallState state, string cameraAddress, string localAddress, uint port, string executable)
    {
        var cause = !state.Available || state.ActiveProfiles == 0
            ? "Windows Firewall status could not be determined; inbound video may be blocked."
            : state.EnabledProfiles == 0
                ? "Windows Firewall was disabled on the active profiles at the last check. " +
                  "Check a third-party firewall and network/VLAN routing."
            : state.BlockAllProfiles != 0
                ? $"At the last check, Windows Firewall was set to block all incoming connections on the active {Profiles(state.BlockAllProfiles)} profile(s); this can block camera video."
                : $"Windows Firewall is enabled on the active {Profiles(state.EnabledProfiles)} profile(s) and may be blocking incoming camera video.";
        // Setup steps are left out only when the firewall is known to be disabled on every active
        // profile.
        var action = state.Available && state.ActiveProfiles != 0 && state.EnabledProfiles == 0 ? "" :
            $" In Windows Security > Firewall & network protection > Allow an app through firewall, allow this executable on the camera network profile: {executable}. If 'Block all incoming connections' is enabled for that profile, ask your administrator to review it. For an advanced inbound rule, allow UDP from camera {cameraAddress} to this executable at {localAddress}, video port {port} and metadata port {port + 1u}.";
        return "The camera reported active JPEG delivery, but no new video arrived. " + cause + action + " Also verify the camera delivery address and network connection; this is not proof that Windows Firewall dropped the packets.";
    }
    /// <summary>
    /// Joins the names of the set bits. For example, mask 6 gives "Private/Public" and mask 0 gives
    /// an empty string.
    /// </summary>
    static string Profiles(int mask) => string.Join("/", new[] { (1, "Domain"), (2, "Private"), (4, "Public") }.Where(profile => (mask & profile.Item1) != 0).Select(profile => profile.Item2));

    internal static SonyFirewallState ReadPolicy()
    {
        object? policy = null;
        try
        {
            // Late-bound COM lookup. A missing registration returns the default state, whose
            // Available is false.
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type == null) return default;
            policy = Activator.CreateInstance(type);
            // The profile argument reads the per-profile indexed properties.
            object? Get(string property, params object[] arguments) => policy!.GetType().InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, policy, arguments);
            var active = Convert.ToInt32(Get("CurrentProfileTypes"));
            int enabled = 0, blockAll = 0;
            foreach (var profile in new[] { 1, 2, 4 })
            {
                // Only active profiles are checked, so enabled and blockAll are always subsets of
                // active.
                if ((active & profile) == 0 || !Convert.ToBoolean(Get("FirewallEnabled", profile))) continue;
                enabled |= profile;
                if (Convert.ToBoolean(Get("BlockAllInboundTraffic", profile))) blockAll |= profile;
            }
            return new(true, active, enabled, blockAll);
        }
        catch (Exception caught) when (caught is COMException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException or System.Reflection.TargetInvocationException)
        {
            return default;
        }
        finally { if (policy != null && Marshal.IsComObject(policy)) Marshal.ReleaseComObject(policy); }
    }
}
