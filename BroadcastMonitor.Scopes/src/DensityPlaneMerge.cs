/*
 * Sums several long arrays element by element into one destination plane, so per-worker density
 * counts become a single total. Merge treats zero sources as a clear and one source as a copy.
 * Otherwise it checks that every source is at least as long as the destination, then runs the
 * local MergeRange either once over the whole plane or over 16384-element chunks in parallel, each
 * chunk writing its own disjoint slice of the destination.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

namespace BroadcastMonitor.Scopes;

internal static class DensityPlaneMerge
{
    internal static void Merge(long[][] sources, long[] destination)
    {
        if (sources.Length == 0) { Array.Clear(destination); return; }
        // With a single source the length check below is not reached, so the copy takes
        // destination.Length elements straight from that source.
        if (sources.Length == 1) { Array.Copy(sources[0], destination, destination.Length); return; }
        foreach (var source in sources)
            if (source.Length < destination.Length)
                throw new ArgumentException("Worker density must cover the output plane.", nameof(sources));
        // Planes under 65536 elements, or a parallel limit of one, are summed on the calling
        // thread.
        if (destination.Length < 65536 || ScopeParallel.MaxDegree == 1)
        {
            MergeRange(0, destination.Length);
            return;
        }

        // The chunk count rounds up: a 100000-element plane gives 99999/16384+1 = 7 chunks, the
        // last starting at 98304 with 1696 elements.
        Parallel.For(0, (destination.Length - 1) / 16384 + 1, ScopeParallel.Options, part =>
            MergeRange(part * 16384, Math.Min(destination.Length - part * 16384, 16384)));

        void MergeRange(int start, int count)
        {
            int end = start + count, index = start;
            var c0 = sources[0]; var c1 = sources[1];
            var c2 = sources.Length > 2 ? sources[2] : null; var c3 = sources.Length > 3 ? sources[3] : null;
            // A Vector256 of long holds four values, so each step adds four adjacent cells from
            // every source. The first four sources sit in locals and any further ones are read
            // through the array. Sums wrap on overflow like ordinary unchecked long addition.
            if (Avx2.IsSupported)
                for (; index <= end - 4; index += 4)
                {
                    nuint offset = (uint)index;
                    var sum = Vector256.LoadUnsafe(in c0[0], offset) + Vector256.LoadUnsafe(in c1[0], offset);
                    if (c2 != null) sum += Vector256.LoadUnsafe(in c2[0], offset);
                    if (c3 != null) sum += Vector256.LoadUnsafe(in c3[0], offset);
                    for (int worker = 4; worker < sources.Length; worker++)
                        sum += Vector256.LoadUnsafe(in sources[worker][0], offset);
                    Vector256.StoreUnsafe(sum, ref destination[0], offset);
                }
            // Covers the cells the vector loop left: fewer than four at the end, or all of them
            // when AVX2 is absent.
            for (; index < end; index++)
            {
                long value = 0;
                foreach (var source in sources) value += source[index];
                destination[index] = value;
            }
        }
    }
}
