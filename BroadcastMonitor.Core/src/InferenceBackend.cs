namespace BroadcastMonitor.Core;

/// <summary>Selects CPU or the measured Intel AI Boost hybrid for video enhancement.</summary>
public enum InferenceBackend
{
    /// <summary>
    /// Auto leaves the choice of backend to the caller's own policy.
    /// </summary>
    Auto = 0,
    Cpu = 1,
    IntelNpu = 2,
    Cuda = 3,
    AmdNpu = 4
}
