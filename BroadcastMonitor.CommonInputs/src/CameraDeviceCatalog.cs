using System;
using System.Collections.Generic;
using System.Linq;

namespace BroadcastMonitor.CommonInputs;

/// <summary>One physical camera with its configured DirectShow and Media Foundation identities.</summary>
internal sealed record CameraEndpoint(string DeviceId, string Name, int Index, string Identity, string MediaFoundationLink, string LegacyId);

/// <summary>
/// Builds one list per physical camera: DirectShow entries first, in enumeration order, then Media
/// Foundation entries that no DirectShow entry claimed.
/// </summary>
internal static class CameraDeviceCatalog
{
    /// Merges duplicate DirectShow/Media Foundation enumerations without inventing missing indices.
    internal static IReadOnlyList<CameraEndpoint> Combine(
        IReadOnlyList<DirectShowCameraDevice> directShow, IReadOnlyList<MediaFoundationCameraDevice> mediaFoundation)
    {
        var cameras = new List<CameraEndpoint>();
        var represented = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Media Foundation devices repeating a symbolic link are kept once, so the later pass
        // never adds the same link twice.
        var availableMediaFoundation = mediaFoundation.DistinctBy(device => device.SymbolicLink, StringComparer.OrdinalIgnoreCase).ToArray();
        var dsPaths = directShow.ToLookup(PathFor, StringComparer.OrdinalIgnoreCase);
        var mfPaths = availableMediaFoundation.ToLookup(device => InterfacePath(device.SymbolicLink), StringComparer.OrdinalIgnoreCase);
        // Shared Windows/UVC adapters report the same PnP interface under DirectShow and Media Foundation.
        // Use the interface to remove duplicates, but only link a path that is unique on both sides.
        bool UniquePath(string? path) => path is not null && dsPaths[path].Count() <= 1 && mfPaths[path].Count() <= 1;

        for (int index = 0; index < directShow.Count; index++) {
            var camera = directShow[index];
            var path = PathFor(camera);
            var share = UniquePath(path);
            // A path that is unique on both sides has at most one Media Foundation match, so
            // SingleOrDefault cannot throw here.
            var matchedMF = share ? mfPaths[path!].SingleOrDefault() : null;
            if (matchedMF is not null) represented.Add(matchedMF.SymbolicLink);
            // The position-based ID is kept as LegacyId and only becomes the identity when there
            // is neither a shared path nor a DirectShow identity.
            var legacyId = $"camera-{index}";
            // Hashing the interface path gives both enumerations of one device the same ID,
            // independent of list order.
            var identity = share ? StableId("interface:" + path!)
                : camera.Identity is null ? legacyId : StableId("dshow:" + camera.Identity);
            // A negative ordinal falls back to the loop position, so each DirectShow entry ends up
            // with some index.
            cameras.Add(new(identity, camera.Name, camera.Ordinal < 0 ? index : camera.Ordinal, camera.Identity,
                matchedMF?.SymbolicLink, legacyId));
        }
        foreach (var camera in availableMediaFoundation)
            if (!represented.Contains(camera.SymbolicLink)) {
                var path = InterfacePath(camera.SymbolicLink);
                var identity = UniquePath(path) ? StableId("interface:" + path!) : StableId("mf:" + camera.SymbolicLink);
                // Media Foundation-only cameras get index -1 and no LegacyId, since no DirectShow
                // position exists for them.
                cameras.Add(new(identity, camera.Name, -1, "mf:" + camera.SymbolicLink, camera.SymbolicLink, null));
            }
        return cameras;
    }

    private static string? PathFor(DirectShowCameraDevice device)
        => InterfacePath(device.InterfacePath) ?? InterfacePath(device.Identity);

    /// <summary>
    /// Input is upper-cased first, so IDs match the case-insensitive comparisons used above. The
    /// result is 24 hex characters, i.e. the first 12 hash bytes.
    /// </summary>
    private static string StableId(string identity)
        => "camera-id-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity.ToUpperInvariant()))).Substring(0, 24);

    private static string? InterfacePath(string? identity)
    {
        // DirectShow monikers may prefix the PnP interface path with "@device:pnp:".
        if (identity is not null && identity.StartsWith(@"@device:pnp:", StringComparison.OrdinalIgnoreCase))
            identity = identity["@device:pnp:".Length..];
        // Only a "\\?\" PnP path can be shared. Anything else returns null and is never linked
        // across the two enumerations.
        if (identity is null || !identity.StartsWith(@"\\?\", StringComparison.Ordinal)) return null;
        // Strip the trailing interface class GUID so the same device matches across both enumerations.
        var last = identity.LastIndexOf("#{", StringComparison.Ordinal);
        var end = last < 0 ? -1 : identity.IndexOf('}', last);
        return end < 0 ? identity : identity[..last] + identity[(end + 1)..];
    }
}
