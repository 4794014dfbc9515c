/*
 * Bundles one render's scope frame, inspector frame, signal state, ancillary data and timing.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed record RenderResult(ScopeFrame Frame, VideoFrame InspectorFrame,
    long Identity, bool HasSignal, VideoAncillaryData AncillaryData, ScopeRenderTiming Timing);
