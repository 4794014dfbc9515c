namespace BroadcastMonitor.Scopes;

internal static class VectorscopeClusters
{
    private const int Size = 128;

    /// <summary>
    /// Maps chroma from -0.5..0.5 onto bins 0..127, clamping values outside that range. Example:
    /// chroma 0 falls in bin 64.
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
        /// Clusters with fewer than 8 eligible samples, or more than 0.12 from center, score zero.
        /// Example: Count 32, Eligible 16, GrayEvidence 4, Radius 0 and Spread 0 give 0.5 × 4 ×
        /// 1.75 = 3.5.
        /// </summary>
        internal double NeutralScore => Eligible < 8 || Radius > 0.12
            ? 0
            : (Eligible / (double)Count) * Math.Sqrt(Eligible) * (1 + (3.0 * GrayEvidence / Eligible))
                / (1 + 45 * Radius + 60 * Spread);
    }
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
    internal static double Distance(double u, double v, double otherU, double otherV) =>
        Math.Sqrt((u - otherU) * (u - otherU) + (v - otherV) * (v - otherV));
    /// <summary>
    /// Excludes dark, very bright and near-clipped samples, whose color cannot be trusted as a
    /// reference.
    /// </summary>
    private static bool Eligible(NativeVideoSample rgb, double y) => y >= 0.12 && y <= 0.92 && rgb.MinimumRgb > 0.025
        && rgb.MaximumRgb < 0.98;
    internal static bool GrayEvidence(NativeVideoSample a, NativeVideoSample b)
    {
        // Same material and same illumination normally produce reasonably neutral log changes.
        // Saturated objects should not be penalized merely because their material changed.
        if ((a.MaximumRgb - a.MinimumRgb) / a.MaximumRgb > .28
            || (b.MaximumRgb - b.MinimumRgb) / b.MaximumRgb > .28) return false;
        double X = LogChange(a.Red, b.Red), Y = LogChange(a.Green, b.Green), Z = LogChange(a.Blue, b.Blue);
        double mean = (X + Y + Z) / 3;
        // True only when brightness changed (mean log change above 0.025) while the three channel
        // changes stay within 18% of that mean. Example: changes 0.10, 0.11 and 0.09 give mean
        // 0.10 and deviation about 0.008, under 0.018, so this counts as gray evidence.
        return Math.Abs(mean) > 0.025 && Math.Sqrt(((X - mean) * (X - mean) + (Y - mean) * (Y - mean) + (Z - mean) * (Z - mean)) / 3) < Math.Abs(mean) * .18;
    }
    private static double LogChange(double first, double second) =>
        Math.Log(Math.Max(0.0001, VideoInspectionAnalysis.Decode(second, BroadcastMonitor.Core.VideoTransferFunction.Sdr))) -
        Math.Log(Math.Max(0.0001, VideoInspectionAnalysis.Decode(first, BroadcastMonitor.Core.VideoTransferFunction.Sdr)));

    internal sealed record BandCenter(int Band, double U, double V);
    internal sealed record Result(Cluster[] Clusters, int Suggested, bool Hdr, BroadcastMonitor.Core.VideoColorSpace ColorSpace = default);
    internal static string Guidance(Cluster cluster)
    {
        if (cluster.Eligible < 8) return "Too dark or clipped. Choose another cluster.";
        double luma = cluster.NeutralU, sat = cluster.NeutralV;
        // An offset under 0.006 from neutral is treated as needing no change.
        if (Math.Sqrt(luma * luma + sat * sat) < .006) return "Near neutral. No adjustment needed.";
        double high = Math.Max(cluster.Red, Math.Max(cluster.Green, cluster.Blue));
        double low = Math.Min(cluster.Red, Math.Min(cluster.Green, cluster.Blue));
        // A channel counts as raised when it is more than 65% of the channel range above the
        // lowest one. Two raised channels name the secondary color they mix to.
        string dominant = cluster.Red - low > (high - low) * .65 ? cluster.Blue - low > (high - low) * .65 ? "magenta"
            : cluster.Green - low > (high - low) * .65 ? "yellow" : "red" : cluster.Green - low > (high - low) * .65 ? cluster.Blue - low > (high - low) * .65 ? "cyan" : "green" : "blue";
        var adjustment = dominant switch { "red" => "toward cyan", "cyan" => "toward red", "green" => "toward magenta", "magenta" => "toward green", "yellow" => "toward blue", _ => "toward yellow" };
        // Example: "red" becomes "Red bias → adjust cyan."
        return $"{char.ToUpperInvariant(dominant[0])}{dominant[1..]} bias → adjust {adjustment.Replace("toward ", "")}.";
    }
}
