/*
 * Holds one measured audio snapshot and turns it into readable text. PhaseSummary, FeedbackSummary
 * and Summary are computed on each access from the stored values, so a `with` copy reformats on
 * its own.
 */
namespace BroadcastMonitor.Scopes;

/// <summary>Evidence-backed observations; never false pass/fail compliance results.</summary>
public sealed record AudioQualityReading(double RmsDb, double PeakDb, double QuietDb, double Hum50Db,
    double Hum60Db, double SpeechBandFraction, double ClippedFraction, double Seconds, bool IsSilent = false,
    int MainsHumHz = 0, AudioQualityRole Role = AudioQualityRole.Unspecified,
    double MomentaryLufs = double.NaN)
{
    public bool AssessSpeech { get; init; } = true;
    public AudioPhaseDiagnosticReading[] PhaseComparisons { get; init; } = [];
    /// <summary>
    /// Only comparisons flagged as likely out of phase appear, with channels numbered from 1;
    /// SecondChannel 1 and 0.42 give "CH 2 (42% negative correlation)".
    /// </summary>
    public string PhaseSummary => string.Join("; ", PhaseComparisons.Where(p => p.LikelyOutOfPhase)
        .Select(p => $"Possible phase/polarity mismatch with CH {p.SecondChannel + 1} ({p.NegativeFraction:P0} negative correlation)"));
    public bool RecommendHighPass { get; init; }
    public double LowFrequencyDb { get; init; } = -120;
    public double[] FeedbackFrequenciesHz { get; init; } = [];
    /// <summary>
    /// Frequencies are rounded to whole hertz, so 2512.6 becomes "2513 Hz".
    /// </summary>
    public string FeedbackSummary => FeedbackFrequenciesHz.Length == 0
        ? "No sustained feedback tone"
        : "Possible feedback: " + string.Join(", ", FeedbackFrequenciesHz.Select(frequency => $"{frequency:0} Hz"));
    /// <summary>
    /// True only for the Secondary role.
    /// </summary>
    public bool IgnoreLowLevel => Role == AudioQualityRole.Secondary;
    /// <summary>
    /// Under one second of audio, only a progress message is shown. Clipping outranks the headroom
    /// warning, and the pause hint needs speech assessment with a quiet estimate above −45 dBFS.
    /// Speech clarity is unavailable below −60 dB RMS, and reads as present only when the speech
    /// band exceeds half with no clipping.
    /// </summary>
    public string Summary => Seconds < 1 ? "Collecting audio evidence…" : $"Momentary {MomentaryLufs:0.0} LUFS / peak {PeakDb:0.0} dBFS · {
        (ClippedFraction > 0 ? "Clipping detected" : PeakDb > -1 ? "Little peak headroom" : "Levels measured")} · " +
        $"Quiet estimate {QuietDb:0.0} dBFS{(AssessSpeech && QuietDb > -45 ? " (check during a pause)" : "")} · {
        (MainsHumHz != 0 ? $"Possible {MainsHumHz} Hz hum" : "No sustained mains tone")} · {FeedbackSummary}{
        (PhaseSummary.Length > 0 ? " · " + PhaseSummary : "")}{
        (RecommendHighPass ? " · Possible rumble during speech-like audio; consider a high-pass filter" : "")} · Speech clarity proxy: {
        (!AssessSpeech || RmsDb < -60 ? "unavailable" : SpeechBandFraction > .5 && ClippedFraction == 0 ? "speech band present" : "limited speech-band energy / distortion")}";
}
