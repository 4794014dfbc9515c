/*
 * Enumerates DeckLink devices through the COM iterator, turns each capture-capable one into a
 * VideoInputDescriptor with its display modes and video connections, and opens a chosen input as a
 * reconnecting source. DiscoverAsync runs Discover on a thread-pool task. Discover checks the
 * runtime first and returns a single incompatible placeholder when it is outdated, or nothing when
 * capture cannot be attempted. Otherwise it calls the discovery delegate and records a summary in
 * DiscoveryStatus. Iterators, devices and modes are released in finally blocks through Release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BroadcastMonitor.Core;
using DeckLinkAPI;

namespace BroadcastMonitor.DeckLink;

/// <summary>Discovers Blackmagic capture devices and their advertised input modes.</summary>
public sealed class DeckLinkInputProvider : IIndependentInputDiscovery, IVideoInputProvider, IVideoInputProviderStatus
{
    /// <summary>
    /// Both delegates are injected through the internal constructor so the runtime check and
    /// enumeration can be replaced; the public constructor binds them to
    /// DeckLinkRuntime.Check(null) and DiscoverDevices.
    /// </summary>
    private readonly Func<DeckLinkRuntimeStatus> checkRuntime;
    private readonly Func<CancellationToken, IReadOnlyList<VideoInputDescriptor>> discoverDevices;

    /// <summary>Latest device/runtime discovery status for the UI.</summary>
    public string DiscoveryStatus { get; private set; } = "Blackmagic Desktop Video has not been checked";

    /// <summary>Creates a provider using the operating system's native DeckLink COM API.</summary>
    public DeckLinkInputProvider()
        : this(() => DeckLinkRuntime.Check(null), DiscoverDevices)
    {
    }

    internal DeckLinkInputProvider(
        Func<DeckLinkRuntimeStatus> checkRuntime,
        Func<CancellationToken, IReadOnlyList<VideoInputDescriptor>> discoverDevices)
    {
        this.checkRuntime = checkRuntime;
        this.discoverDevices = discoverDevices;
    }

    /// <inheritdoc />
    public string Id => "decklink";

    /// <inheritdoc />
    public string DisplayName => "Blackmagic Design";

    /// <summary>
    /// Iterates DeckLink devices and reads input display modes from the operating system/Desktop Video runtime.
    /// </summary>
    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => Discover(cancellationToken), cancellationToken);

    private IReadOnlyList<VideoInputDescriptor> Discover(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtime = checkRuntime();
        // The runtime message is stored before branching, so the UI shows it even when no devices
        // are returned.
        DiscoveryStatus = runtime.Message;
        if (runtime.State == DeckLinkRuntimeState.Outdated)
        {
            return
            [
                new VideoInputDescriptor("decklink", "desktop-video-upgrade-required", "Blackmagic · upgrade Desktop Video to 14.4 or newer", Array.Empty<VideoMode>())
                {
                    IsCompatible = false,
                    CompatibilityReason = runtime.Message
                }
            ];
        }
        // When the runtime is neither outdated nor usable for capture, the list is empty and
        // DiscoveryStatus holds the runtime message alone.
        if (!runtime.CanAttemptCapture) return [];

        try
        {
            var devices = discoverDevices(cancellationToken);
            // With two devices found, the status becomes the runtime message followed by " · 2
            // capture input(s)".
            DiscoveryStatus = runtime.Message + (devices.Count == 0 ? " · no capture devices found" : $" · {devices.Count} capture input(s)");
            return devices;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or ArgumentException or NotImplementedException or UnauthorizedAccessException)
        {
            // X8 prints the HResult as eight hex digits, e.g. -2147467259 becomes 0x80004005.
            // Exception types not listed, including cancellation, propagate to the caller.
            DiscoveryStatus = runtime.Message + $" · capture discovery failed (HRESULT 0x{exception.HResult:X8}); check the installation and use Rescan inputs";
            return Array.Empty<VideoInputDescriptor>();
        }
    }

    private static IReadOnlyList<VideoInputDescriptor> DiscoverDevices(CancellationToken cancellationToken)
    {
        var descriptors = new List<VideoInputDescriptor>();
        IDeckLinkIterator? iterator = null;
        try
        {
            iterator = new CDeckLinkIterator();
            // The ordinal feeds fallback ids and default names.
            var index = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                iterator.Next(out var generic);
                // A null result from Next marks the end of enumeration.
                if (generic is null) break;
                try
                {
                    // The continue still runs the finally release but skips index++, so the
                    // ordinal advances only for devices exposing IDeckLinkInput.
                    if (generic is not IDeckLinkInput input) continue;
                    generic.GetDisplayName(out var name);
                    var stableId = GetStableId(generic, index);
                    var modes = GetModes(input);
                    // Inputs with no readable modes are dropped, including ones where mode
                    // iteration failed, but they still consume an ordinal.
                    if (modes.Count > 0)
                        descriptors.Add(new VideoInputDescriptor("decklink", stableId, name ?? $"Blackmagic input {index + 1}", modes) { HasAudio = true, VideoConnections = GetVideoConnections(generic) });
                }
                finally
                {
                    Release(generic);
                }
                index++;
            }
        }
        finally
        {
            Release(iterator);
        }
        return descriptors;
    }

    private static IReadOnlyList<InputSettingChoice> GetVideoConnections(IDeckLink device)
    {
        try
        {
            // Connections are read only when the device exposes both interfaces; otherwise, or on
            // a DeckLink failure, the list is empty.
            if (device is IDeckLinkConfiguration && device is IDeckLinkProfileAttributes attributes)
            {
                attributes.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkVideoInputConnections, out var bitmap);
                return DeckLinkCaptureSettings.Connections(bitmap);
            }
        }
        catch (Exception exception) when (DeckLinkInputSource.IsDeckLinkFailure(exception)) { }
        return Array.Empty<InputSettingChoice>();
    }

    private static string GetStableId(IDeckLink device, int ordinal)
    {
        try
        {
            if (device is IDeckLinkProfileAttributes attributes)
            {
                attributes.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkPersistentID, out var persistentId);
                // A persistent id of zero counts as absent. A nonzero value is padded to 16 hex
                // digits, e.g. 0x1A2B becomes "0000000000001A2B".
                if (persistentId != 0) return persistentId.ToString("X16", CultureInfo.InvariantCulture);
            }
        }
        catch (COMException)
        {
            // Fall back to the enumeration ordinal below.
        }
        // Ordinal ids depend on enumeration order, so they can change between scans if devices are
        // added or removed.
        return $"index-{ordinal}";
    }

    private static IReadOnlyList<VideoMode> GetModes(IDeckLinkInput input)
    {
        var modes = new List<VideoMode>();
        IDeckLinkDisplayModeIterator? iterator = null;
        try
        {
            input.GetDisplayModeIterator(out iterator);
            // A null iterator skips the loop and yields an empty list.
            while (iterator is not null)
            {
                iterator.Next(out var mode);
                if (mode is null) break;
                try
                {
                    mode.GetName(out var name);
                    mode.GetFrameRate(out var duration, out var scale);
                    // The display mode enum is cast to int, then long, and formatted with the
                    // invariant culture to form the mode id.
                    modes.Add(new VideoMode(((long)(int)mode.GetDisplayMode()).ToString(CultureInfo.InvariantCulture), name ?? "Unknown mode", mode.GetWidth(), mode.GetHeight(), duration, scale));
                }
                finally
                {
                    Release(mode);
                }
            }
        }
        catch (COMException)
        {
        }
        finally
        {
            Release(iterator);
        }
        // If a COMException stops iteration, the modes read before it are still returned.
        return modes;
    }

    /// <summary>Creates a reconnecting input for the selected device.</summary>
    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        // The outdated-runtime placeholder, for example, is marked incompatible and ends up here
        // with its reason.
        if (!descriptor.IsCompatible)
        {
            throw new NotSupportedException(descriptor.CompatibilityReason);
        }

        // No device is opened here; opening is deferred into the factory handed to
        // ReconnectingDeckLinkSource.
        IVideoInputSource source = new ReconnectingDeckLinkSource(descriptor, () => DeckLinkInputSource.Open(descriptor));
        return Task.FromResult(source);
    }

    internal static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // Null and non-COM objects are ignored; ReleaseComObject drops one reference from the
            // runtime callable wrapper.
            Marshal.ReleaseComObject(value);
        }
    }
}
