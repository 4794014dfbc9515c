/*
 * Immutable records for a video output device, with its modes and busy flag, and for per-send copy
 * and display times in milliseconds.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BroadcastMonitor.Core;
public sealed record VideoOutputDescriptor(string ProviderId, string DeviceId, string DisplayName,
    IReadOnlyList<VideoMode> Modes, bool IsBusy = false)
{
    /// <summary>
    /// E.g. provider "p" and device "d" give "p:d".
    /// </summary>
    public string Id => ProviderId + ":" + DeviceId;
    public override string ToString() => DisplayName;
}

public sealed record VideoOutputSendStatistics(double CopyMilliseconds, double DisplayMilliseconds);
