/*
 * Fields reused across HDR frames: the source-column map, log axis, HLG lookup and density
 * renderer.
 */
using System.Buffers;
using System.Windows;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoInspectionView
{
    private int[] hdrColumns = [];
    private HdrPlotAxis? hdrAxis;
    private HlgPlotLuminance? hlgPlot;
    private readonly HdrDensityRenderer hdrDensity;
}
