/*
 * Holds CPU and NPU calibration timings and decides whether the NPU is used.
 */
namespace BroadcastMonitor.Scopes;

internal sealed record CalibrationTiming(double SetupMs, double MedianMs, double WorstMs);

internal sealed record CalibrationResult(CalibrationTiming? Cpu, CalibrationTiming? Npu, string? Reason)
{
    /// <summary>
    /// Any non-null Reason rules out the NPU, even when its timing is present.
    /// </summary>
    internal bool UseNpu => Npu is not null && Reason is null;
}
