namespace BroadcastMonitor.Scopes;

/// <summary>
/// A progress event from the hardware benchmark: the device and stage, optionally with a measured
/// trial and a preview of the output.
/// </summary>
internal sealed record HardwareProfileUpdate(
    InferenceDevice Device,
    string Stage,
    HardwareTrial? Trial = null,
    HardwareProfilePreview? Preview = null);
