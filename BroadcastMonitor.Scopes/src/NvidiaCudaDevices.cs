/*
 * Finds NVIDIA GPUs through the CUDA driver API and pairs each CUDA ordinal with the GPU option
 * that ScopeGpuSelection reports for the same LUID. Each Discover call rewrites Diagnostics with
 * what it saw. Resolve runs discovery again on every call and needs exactly one match for the
 * hardware id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Scopes;

/// <summary>CUDA device ordinals for an NVIDIA DXGI LUID, the stable cross-API identity.</summary>
internal static class NvidiaCudaDevices
{
    [DllImport("nvcuda.dll")]
    static extern int cuInit(uint flags);
    [DllImport("nvcuda.dll")]
    static extern int cuDeviceGetCount(out int count);
    [DllImport("nvcuda.dll")]
    static extern int cuDeviceGet(out int device, int ordinal);
    [DllImport("nvcuda.dll")]
    static extern int cuDeviceGetLuid(out long luid, out uint nodeMask, int device);

    /// <summary>
    /// Pairs the selection option's Id and Name with the CUDA ordinal that CUDA-facing settings
    /// need.
    /// </summary>
    internal sealed record Device(string HardwareId, string Name, int Ordinal);
    /// <summary>
    /// This is replaced in the finally block of every Discover, even on an early return, so an init
    /// failure leaves it empty.
    /// </summary>
    internal static string Diagnostics { get; private set; }

    internal static Device[] Discover()
    {
        var devices = new List<Device>();
        var notes = new List<string>();
        try
        {
            // A nonzero CUresult from init or count yields no devices; a missing driver DLL
            // throws, and the catch below records that.
            if (cuInit(0) != 0 || cuDeviceGetCount(out var count) != 0) return [];
            notes.Add($"CUDA devices: {count}");
            // Ordinals never depend on a fixed NVIDIA adapter index. Reject excess/malformed driver data.
            for (int ordinal = 0; ordinal < Math.Min(count, 32); ordinal++)
            {
                // An ordinal that cannot be fetched is skipped without a note.
                if (cuDeviceGet(out int device, ordinal) != 0) continue;
                var status = cuDeviceGetLuid(out long luid, out uint node, device);
                notes.Add($"CUDA {ordinal}: LUID {luid}, node {node}, status {status}");
                if (status != 0) continue;
                // A LUID with no matching GPU option is logged above but not returned.
                if (ScopeGpuSelection.FindByLuid(luid) is { } option)
                    devices.Add(new(option.Id, option.Name, ordinal));
            }
        }
        catch (Exception exception) { notes.Add(exception.Message); }
        finally { Diagnostics = string.Join(Environment.NewLine, notes); }
        return [.. devices];
    }
    /// <summary>
    /// SingleOrDefault also throws if two CUDA devices map to the same hardware id.
    /// </summary>
    internal static Device Resolve(string hardwareId) => Discover()
        .SingleOrDefault(device => device.HardwareId == hardwareId)
        ?? throw new InvalidOperationException("The selected CUDA GPU is unavailable. Run Hardware profile or choose another device.");
}
