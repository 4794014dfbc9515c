/*
 * Per-band violation totals that parallel workers compute separately and merge into one frame
 * result.
 */
using System.Buffers;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoInspectionView
{
    private readonly record struct ViolationStatistics(
        long Codes, long Rgb, long Gamut, long Samples,
        double Minimum, double Maximum, int Excursion, int WorstCode)
    {
        /// <summary>
        /// Counts add and the RGB range widens; the worst code follows the band with the strictly
        /// larger excursion, so on a tie the earlier band's code is kept.
        /// </summary>
        internal ViolationStatistics Append(ViolationStatistics next) => new(
            Codes + next.Codes, Rgb + next.Rgb, Gamut + next.Gamut, Samples + next.Samples,
            Math.Min(Minimum, next.Minimum), Math.Max(Maximum, next.Maximum),
            Math.Max(Excursion, next.Excursion),
            next.Excursion > Excursion ? next.WorstCode : WorstCode);
    }
}
