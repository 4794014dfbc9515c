/*
 * Groups waterfall slices, live bytes, time, yaw, pitch, zoom, aspect and optional background
 * bytes into one positional record.
 */
using System.Windows;
using global::BroadcastMonitor.Core;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using DXMap = Vortice.Direct3D11.MapFlags;

namespace BroadcastMonitor.Scopes;

sealed record GpuPictureHistorySettings(WaveformWaterfallHistory.Slice[] Slices, byte[] Live,
    double Time, double Yaw, double Pitch, double Zoom, double Aspect, byte[]? Background = null);
