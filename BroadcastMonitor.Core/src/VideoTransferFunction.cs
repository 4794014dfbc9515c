/*
 * Transfer curves a signal may use; Unknown is zero, the default.
 */
namespace BroadcastMonitor.Core;

public enum VideoTransferFunction { Unknown, Sdr, Pq, Hlg, Srgb }
