/*
 * Plain value type holding four unsigned counters followed by four double-precision fields.
 */
namespace BroadcastMonitor.Scopes;

internal struct GpuInspectionStatistics
{
	public uint FirstCount;
	public uint SecondCount;
	public uint ThirdCount;
	public uint SampleCount;
	public double MaximumNits;
	public double MinimumRgb;
	public double MaximumRgb;
	public double Unused;
}
