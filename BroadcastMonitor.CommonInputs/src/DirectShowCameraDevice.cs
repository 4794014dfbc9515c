/*
 * Immutable record for one camera device; Ordinal defaults to -1.
 */
namespace BroadcastMonitor.CommonInputs;

internal sealed record DirectShowCameraDevice(string Name, string Identity, string? InterfacePath = null, int Ordinal = -1);
