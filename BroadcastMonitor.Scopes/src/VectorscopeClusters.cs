/*
 * Groups a frame's chroma into up to eight clusters and picks the one most likely to be a neutral
 * surface for white balance. Analyze subsamples the frame to about 64k points and converts each to
 * luma and centred chroma. It counts the chroma on a 128 x 128 grid, takes local-maximum bins as
 * centres, and assigns each sample to its nearest centre within 0.08. Per-cluster sums then give
 * mean chroma, RMS spread, per-tone centres, averages over eligible samples and reference points.
 * NeutralScore ranks the clusters, and Guidance turns one cluster's averages into a text hint.
 */
namespace BroadcastMonitor.Scopes;

internal static class VectorscopeClusters
{
    private const int Size = 128;

    /// <summary>
    /// Maps chroma in [-0.5, 0.5] to a grid index: 0 lands in bin 64, -0.5 in bin 0, and +0.5 would
    /// be 128 so it is clamped to 127.
    /// </summary>
    private static int Bin(double chroma) => Math.Clamp((int)((chroma + 0.5) * Size), 0, Size - 1);

    internal sealed record Cluster(double U, double V, double Luma, int Count, int Eligible, int GrayEvidence,
                                 double NeutralU, double NeutralV, double Red, double Green, double Blue,
                                 double Spread, double ColorRed, double ColorGreen, double ColorBlue,
                                 BandCenter[] Bands)
    {
        // READING, the strongest cluster need not be the best estimate. Reject sparse or strongly colored
        // clusters; among eligible clusters prefer gray evidence and tight clusters near center.
        internal double Radius => Math.Sqrt(U * U + V * V);
        internal BroadcastMonitor.Core.WhiteBalanceReference WhiteBalanceReference { get; init; }
        /// <summary>
        /// Zero rules a cluster out: fewer than 8 eligible samples, or a mean more than 0.12 from
        /// centre. Example: Count 100, Eligible 50, GrayEvidence 10, Radius 0.02, Spread 0.01 gives
        /// 0.5 × 7.07 × 1.6 / 2.5 ≈ 2.26.
        /// </summary>
        internal double NeutralScore => Eligible < 8 || Radius > 0.12
            ? 0
            : (Eligible / (double)Count) * Math.Sqrt(Eligible) * (1 + (3.0 * GrayEvidence / Eligible))
                / (1 + 45 * Radius + 60 * Spread);
    }
    /// <summary>
    /// One sampled pixel: its chroma and luma, the raw read, its flags, and its frame coordinates,
    /// where Row is the frame y.
    /// </summary>
    private readonly record struct Sample(double U, double V, double Y, NativeVideoSample Rgb, bool Eligible,
                                   bool Gray, int X, int Row)
    {
        public double U { get; init; } = U;
        public double V { get; init; } = V;
        public double Y { get; init; } = Y;
        public NativeVideoSample Rgb { get; init; } = Rgb;
        public bool Eligible { get; init; } = Eligible;
        public bool Gray { get; init; } = Gray;
        public int X { get; init; } = X;
        public int Row { get; init; } = Row;
    }

    private struct SampleSums
    {
        public int Count;
        public int Gray;
        public double U;
        public double V;
        public double Y;
        public double Red;
        public double Green;
        public double Blue;
        /// <summary>
        /// Red, Green and Blue sum the raw channel values of the read, not decoded light.
        /// </summary>
        public void Add(Sample sample)
        {
            Count++;
            if (sample.Gray) Gray++;
            U += sample.U; V += sample.V; Y += sample.Y;
            Red += sample.Rgb.Red; Green += sample.Rgb.Green; Blue += sample.Rgb.Blue;
        }
    }
    private struct BandSums
    {
        public int Count;
        public double U;
        public double V;
    }
    /// <summary>
    /// Euclidean distance in the chroma plane, used both to space centres and to assign samples.
    /// </summary>
    internal static double Distance(double u, double v, double otherU, double otherV) =>
        Math.Sqrt((u - otherU) * (u - otherU) + (v - otherV) * (v - otherV));
    /// <summary>
    /// Keeps samples that are neither dark (luma under 0.12) nor bright (over 0.92), with no
    /// channel near 0 or near clipping at 0.98.
    /// </summary>
    private static bool Eligible(NativeVideoSample rgb, double y) => y >= 0.12 && y <= 0.92 && rgb.MinimumRgb > 0.025
        && rgb.MaximumRgb < 0.98;
    internal static bool GrayEvidence(NativeVideoSample a, NativeVideoSample b)
    {
        // Same material and same illumination normally produce reasonably neutral log changes.
        // Saturated objects should not be penalized merely because their material changed.
        if ((a.MaximumRgb - a.MinimumRgb) / a.MaximumRgb > .28
            || (b.MaximumRgb - b.MinimumRgb) / b.MaximumRgb > .28) return false;
        // Each channel's change is taken on SDR-decoded values, so equal ratios across channels
        // mean an exposure-only change.
        double X = LogChange(a.Red, b.Red), Y = LogChange(a.Green, b.Green), Z = LogChange(a.Blue, b.Blue);
        double mean = (X + Y + Z) / 3;
        // The mean log change must exceed 0.025, so a real brightness step exists, and the
        // channels must agree within 18% of it. Example: changes of 0.10, 0.11 and 0.09 have a
        // deviation of about 0.008, under 0.018, so this returns true.
        return Math.Abs(mean) > 0.025 && Math.Sqrt(((X - mean) * (X - mean) + (Y - mean) * (Y - mean) + (Z - mean) * (Z - mean)) / 3) < Math.Abs(mean) * .18;
    }
    /// <summary>
    /// The floor of 0.0001 keeps Math.Log finite when a decoded value is zero.
    /// </summary>
    private static double LogChange(double first, double second) =>
        Math.Log(Math.Max(0.0001, VideoInspectionAnalysis.Decode(second, BroadcastMonitor.Core.VideoTransferFunction.Sdr))) -
        Math.Log(Math.Max(0.0001, VideoInspectionAnalysis.Decode(first, BroadcastMonitor.Core.VideoTransferFunction.Sdr)));

    /// <summary>
    /// Finds the main chroma clusters of a decimated frame: peaks of a 128 x 128 Cb/Cr histogram
    /// at least 0.04 apart, each gathering the samples within 0.08 of it. Band (0 shadows, 1
    /// midtones, 2 highlights, -1 all) limits the samples by luma; each cluster also reports its
    /// centre per band and the sample points that can serve as a white-balance reference.
    /// </summary>
    internal static Result Analyze(BroadcastMonitor.Core.VideoFrame frame, int band, int shadowBoundary, int highlightBoundary)
    {
        // Computed before the signal check so even the empty result reports HDR correctly.
        bool hdr = frame.TransferFunction is BroadcastMonitor.Core.VideoTransferFunction.Pq or BroadcastMonitor.Core.VideoTransferFunction.Hlg;
        if (!frame.HasSignal || frame.Width <= 0 || frame.Height <= 0) return new([], -1, hdr, frame.ColorSpace);
        var (kr, kb, rCr, bCb) = VectorscopeReference.Matrix(frame.ColorSpace);
        // About 64k samples whatever the frame size.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((double)frame.Width * frame.Height / 65536)));
        var samples = new List<Sample>();
        var histogram = new int[Size * Size];
        for (int y = step / 2; y < frame.Height; y += step)
        {
            var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            // Gray evidence compares only pixels sampled next to each other in the same unmasked
            // run; masked pixels and new rows reset it.
            NativeVideoSample? previous = null;
            for (int x = step / 2; x < frame.Width; x += step)
            {
                if (frame.SampleMask is not null && !frame.SampleMask.Includes(x, y)) { previous = null; continue; }
                var rgb = VideoInspectionAnalysis.Read(frame, row, x);
                double luma, u, v;
                if (rgb.Yuv)
                {
                    // With 10-bit codes (scale 1023) the limited-range offsets grow fourfold: luma
                    // is (First − 64) / 876 and chroma is (code − 512) / 896.
                    int m = rgb.Scale == 1023 ? 4 : 1;
                    luma = (rgb.First - 16.0 * m) / (219.0 * m);
                    u = (rgb.Second - 128.0 * m) / (224.0 * m);
                    v = (rgb.Third - 128.0 * m) / (224.0 * m);
                }
                else
                {
                    luma = kr * rgb.Red + (1 - kr - kb) * rgb.Green + kb * rgb.Blue;
                    u = (rgb.Blue - luma) / bCb;
                    v = (rgb.Red - luma) / rCr;
                }
                bool gray = previous is { } left && GrayEvidence(left, rgb);
                // Set before the band filter, so a sample outside the chosen band can still be the
                // left neighbour of the next one.
                previous = rgb;
                if (!double.IsFinite(u) || !double.IsFinite(v) || band >= 0 && Tone(luma * 100, shadowBoundary, highlightBoundary) != band) continue;
                samples.Add(new(u, v, luma, rgb, Eligible(rgb, luma), gray, x, y));
                histogram[Bin(v) * Size + Bin(u)]++;
            }
        }
        // Peaks are bins at least as full as their eight neighbours, holding at least 0.5% of the
        // samples, strongest first.
        int minimum = Math.Max(4, samples.Count / 200);
        var peaks = new List<(double U, double V, int Count)>();
        for (int bv = 0; bv < Size; bv++)
            for (int bu = 0; bu < Size; bu++)
            {
                int count = histogram[bv * Size + bu];
                if (count < minimum) continue;
                bool peak = true;
                for (int dv = -1; dv <= 1 && peak; dv++)
                    for (int du = -1; du <= 1 && peak; du++)
                        if ((uint)(bu + du) < Size && (uint)(bv + dv) < Size && histogram[(bv + dv) * Size + bu + du] > count) peak = false;
                // Stores the bin centre, so bin 64 becomes chroma 0.0039 rather than its lower
                // edge.
                if (peak) peaks.Add(((bu + 0.5) / Size - 0.5, (bv + 0.5) / Size - 0.5, count));
            }
        var centres = new List<(double U, double V)>();
        // Taken greedily, strongest first: a peak within 0.04 of a kept centre is dropped, and the
        // list stops at eight.
        foreach (var candidate in peaks.OrderByDescending(peak => peak.Count))
            if (centres.Count < 8 && centres.All(centre => Distance(centre.U, centre.V, candidate.U, candidate.V) >= 0.04))
                centres.Add((candidate.U, candidate.V));
        var sums = new SampleSums[centres.Count];
        var eligibleSums = new SampleSums[centres.Count];
        var bands = new BandSums[centres.Count, 3];
        var points = new List<BroadcastMonitor.Core.WhiteBalancePoint>[centres.Count];
        for (int index = 0; index < points.Length; index++) points[index] = [];
        var members = new int[samples.Count];
        for (int index = 0; index < samples.Count; index++)
        {
            var sample = samples[index];
            int nearest = -1;
            // Samples farther than 0.08 from every centre stay unassigned (-1). A strict
            // comparison means ties go to the earlier, stronger centre.
            double best = 0.08;
            for (int c = 0; c < centres.Count; c++)
            {
                double distance = Distance(sample.U, sample.V, centres[c].U, centres[c].V);
                if (distance < best) { best = distance; nearest = c; }
            }
            members[index] = nearest;
            if (nearest < 0) continue;
            sums[nearest].Add(sample);
            // Tone comes from each sample's own luma, so with a band filter only that band's entry
            // is filled.
            int tone = Tone(sample.Y * 100, shadowBoundary, highlightBoundary);
            bands[nearest, tone].Count++;
            bands[nearest, tone].U += sample.U;
            bands[nearest, tone].V += sample.V;
            if (!sample.Eligible) continue;
            eligibleSums[nearest].Add(sample);
            // Reference points are kept in scan order and capped at 256 per cluster.
            if (points[nearest].Count < 256) points[nearest].Add(new(sample.X, sample.Row));
        }
        var clusters = new List<Cluster>();
        for (int c = 0; c < centres.Count; c++)
        {
            var all = sums[c];
            if (all.Count == 0) continue;
            double meanU = all.U / all.Count, meanV = all.V / all.Count, spread = 0;
            for (int index = 0; index < samples.Count; index++)
                if (members[index] == c) spread += Math.Pow(Distance(samples[index].U, samples[index].V, meanU, meanV), 2);
            var eligible = eligibleSums[c];
            // Guards the division when a cluster has no eligible samples, leaving its neutral
            // averages at zero.
            int counted = Math.Max(1, eligible.Count);
            BandCenter[] centre = [.. Enumerable.Range(0, 3).Where(tone => bands[c, tone].Count > 0)
                .Select(tone => new BandCenter(tone, bands[c, tone].U / bands[c, tone].Count, bands[c, tone].V / bands[c, tone].Count))];
            clusters.Add(new Cluster(meanU, meanV, all.Y / all.Count, all.Count, eligible.Count, eligible.Gray,
                eligible.U / counted, eligible.V / counted, eligible.Red / counted, eligible.Green / counted, eligible.Blue / counted,
                Math.Sqrt(spread / all.Count), all.Red / all.Count, all.Green / all.Count, all.Blue / all.Count, centre)
            {
                WhiteBalanceReference = new(frame.Width, frame.Height, points[c], frame.Sequence, frame.Timestamp,
                    eligible.U / counted, eligible.V / counted),
            });
        }
        // The suggestion is the most neutral-looking cluster; none when every score is zero.
        int suggested = -1;
        for (int c = 0; c < clusters.Count; c++)
            if (clusters[c].NeutralScore > 0 && (suggested < 0 || clusters[c].NeutralScore > clusters[suggested].NeutralScore)) suggested = c;
        return new([.. clusters], suggested, hdr, frame.ColorSpace);
    }

    /// <summary>Tonal band of a luma percentage, as VectorscopeView.TonalBand.</summary>
    private static int Tone(double percent, int lower, int upper) => percent < lower ? 0 : percent < upper ? 1 : 2;

    /// <summary>
    /// Mean chroma of a cluster's members within one tone (0 to 2); tones with no members are left
    /// out.
    /// </summary>
    internal sealed record BandCenter(int Band, double U, double V);
    /// <summary>
    /// Suggested is -1 when no cluster scored above zero.
    /// </summary>
    internal sealed record Result(Cluster[] Clusters, int Suggested, bool Hdr, BroadcastMonitor.Core.VideoColorSpace ColorSpace = default);
    internal static string Guidance(Cluster cluster)
    {
        // Same cut-off as NeutralScore: fewer than 8 eligible samples gives no hint.
        if (cluster.Eligible < 8) return "Too dark or clipped. Choose another cluster.";
        double luma = cluster.NeutralU, sat = cluster.NeutralV;
        // Neutral chroma within 0.006 of centre counts as balanced.
        if (Math.Sqrt(luma * luma + sat * sat) < .006) return "Near neutral. No adjustment needed.";
        double high = Math.Max(cluster.Red, Math.Max(cluster.Green, cluster.Blue));
        double low = Math.Min(cluster.Red, Math.Min(cluster.Green, cluster.Blue));
        // A channel counts as high when it rises above the minimum by more than 65% of the range.
        // Example: R 0.6, G 0.5, B 0.3 gives range 0.3 and threshold 0.195; red (0.3) and green
        // (0.2) pass but blue (0) does not, so the result is yellow.
        string dominant = cluster.Red - low > (high - low) * .65 ? cluster.Blue - low > (high - low) * .65 ? "magenta"
            : cluster.Green - low > (high - low) * .65 ? "yellow" : "red" : cluster.Green - low > (high - low) * .65 ? cluster.Blue - low > (high - low) * .65 ? "cyan" : "green" : "blue";
        var adjustment = dominant switch { "red" => "toward cyan", "cyan" => "toward red", "green" => "toward magenta", "magenta" => "toward green", "yellow" => "toward blue", _ => "toward yellow" };
        // Capitalises the colour and drops "toward ", so the yellow example reads "Yellow bias →
        // adjust blue."
        return $"{char.ToUpperInvariant(dominant[0])}{dominant[1..]} bias → adjust {adjustment.Replace("toward ", "")}.";
    }
}
