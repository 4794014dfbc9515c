namespace BroadcastMonitor.Scopes;

/// <summary>
/// Records which audio analysis results were actually drawn and uploaded.
/// </summary>
public sealed record AudioScopeStatistics(
    long WorkerSnapshots,
    long SpectrumRevision,
    long WaterfallRevision,
    long DisplayedSnapshots,
    long DisplayedSpectrumRevision,
    long RtaDraws,
    long UniqueRtaSpectra,
    long UploadedWaterfallRows,
    long PublishedImages,
    long BitmapLockMisses,
    long ReadbackNotReady,
    long GpuBusySkips);
