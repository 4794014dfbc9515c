/*
 * Stages a timing can belong to; Unspecified is zero, the default value.
 */
namespace BroadcastMonitor.Core;

public enum PerformanceStage
{
    Unspecified = 0,
    Admission = 1,
    InputPreparation = 2,
    Processing = 3,
    Synchronization = 4,
    ResultProcessing = 5,
    Publication = 6,
    EndToEnd = 7
}
