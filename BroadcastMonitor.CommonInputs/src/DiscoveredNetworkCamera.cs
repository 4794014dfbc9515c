using System.Security.Cryptography;
using System.Text.Json;
using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

/// <summary>A camera returned by WS-Discovery.</summary>
public sealed record DiscoveredNetworkCamera(string Name,string Host,Uri? DeviceService){public string DisplayName=>Name+" ("+Host+")";}
