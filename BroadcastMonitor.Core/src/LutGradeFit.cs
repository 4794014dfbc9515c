namespace BroadcastMonitor.Core;

/// <summary>
/// One primitive-fit evaluation: the selected <see cref="LutBuilderGrade"/>, the
/// baked <see cref="BakedGrade"/> .cube built from it, and the accuracy numbers
/// measuring it against the actual patch rendered through that grade.
/// </summary>
/// <param name="Grade">The selected grade.</param>
/// <param name="BakedGrade">The .cube LUT baked from the grade.</param>
/// <param name="BaselineRms">
/// RMS of the identity (uncorrected) output against the same references — the
/// number the LUT must beat for the prompt to be worth acting on.
/// </param>
/// <param name="Rms">
/// RMS residual of grade-then-LUT against the references, measured in
/// display space over patch cells only.
/// </param>
/// <param name="Percentile95">The 95th-percentile residual.</param>
/// <param name="Maximum">Worst single patch cell residual.</param>
/// <param name="FrameRms">
/// Residual against actual rendered frames, when such frames are available.
/// </param>
public sealed record LutGradeFit(
    LutBuilderGrade Grade,
    CubeLut BakedGrade,
    double BaselineRms,
    double Rms,
    double Percentile95,
    double Maximum,
    double? FrameRms);
