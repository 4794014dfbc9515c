/*
 * Fits an editable grade, made of fourteen global controls plus knot curves, so that the baked
 * cube reproduces a target cube LUT, optionally fed through a camera base cube first. Fit samples
 * the target on fixed RGB sets and adds weighted frame colours when given. It then searches in
 * stages: plain RGB, saturation only, tone and saturation, seeded combinations, and a final
 * refinement. Its local functions share mutable state captured from Fit (values, curves, samples,
 * mode flags and masks), so each stage sets that state before calling Coordinate, RandomRestarts
 * or RecordTone. SimplifyFit then trades bounded error for a lower Cost, and BuildFit reports
 * statistics on a separate grid.
 */
using System.Numerics;

namespace BroadcastMonitor.Core;

public static class LutGradeFitter
{
    /// <summary>
    /// Input is what the cube is fed (the camera-transformed colour), Target is the clamped target
    /// output, and Weight and ChromaWeight are set by the local Sample factory in Fit.
    /// </summary>
    private readonly record struct Sample(Vector3 Input, Vector3 Target, float Weight, float ChromaWeight)
    {
        /// <summary>
        /// Blends plain squared RGB error (65%) with a split into a luma part, tripled, and a
        /// chroma part scaled by ChromaWeight. Example: residual (.1,0,0), Weight 1, ChromaWeight
        /// 1.05 gives error .02126 and chroma residual (.07874,-.02126,-.02126). That yields
        /// .65*.01 + .35*(3*.000452 + 1.05*.007104), about .00959.
        /// </summary>
        internal float Loss(Vector3 output)
        {
            Vector3 residual = output - Target;
            float error = Vector3.Dot(residual, LumaWeights);
            return Weight * (0.65f * residual.LengthSquared() + 0.35f * (3f * error * error + ChromaWeight * (residual - new Vector3(error)).LengthSquared()));
        }
    }

    private readonly record struct Influence(int SampleIndex, float Weight);

    /// <summary>
    /// Curve kinds the search may edit; the position of a kind in this array is also the index into
    /// every curves array and into flatCurves.
    /// </summary>
    private static readonly LutCurveKind[] Kinds = [.. Enum.GetValues<LutCurveKind>().Where(kind => !LutBuilderGrade.UsesChannel(kind))];
    /// <summary>
    /// The four tables below are indexed by control in the order Globals reads them: 0 temperature,
    /// 1 tint, 2 contrast, 3 gamma, 4 hue, 5 saturation, 6-7 shadows, 8-9 midtones, 10-11
    /// highlights, 12 black knee, 13 white knee.
    /// </summary>
    private static readonly double[] Minimum = [-1, -1, .25, .25, -180, 0, -1, -1, -1, -1, -1, -1, 0, 0];
    private static readonly double[] Maximum = [1, 1, 2, 3, 180, 2, 1, 1, 1, 1, 1, 1, 1, 1];
    /// <summary>
    /// Step sizes before scaling; Coordinate multiplies them by its scale and shrinks that scale
    /// each pass.
    /// </summary>
    private static readonly double[] InitialStep = [.25, .18, .32, .38, 40, .32, .28, .28, .28, .28, .28, .28, .30, .30];
    /// <summary>
    /// Values that leave a control without effect; the search starts here, and EvaluateValues pulls
    /// gently back toward them.
    /// </summary>
    private static readonly double[] Neutral = [0, 0, 1, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0];
    /// <summary>
    /// Control index pairs that CoupledRefinement moves together, e.g. (2,3) is contrast with gamma
    /// and (12,13) the two knees.
    /// </summary>
    private static readonly (int First, int Second)[] CoupledControls =
    [
        (2, 3), (0, 1), (1, 7), (1, 9), (6, 7), (8, 9), (10, 11), (12, 13)
    ];
    /// <summary>
    /// These weights sum to 1, so a grey residual (e,e,e) gives a luma error of exactly e.
    /// </summary>
    private static readonly Vector3 LumaWeights = new(.2126f, .7152f, .0722f);

    public static LutGradeFit Fit(
        CubeLut target,
        CubeLut? cameraBase = null,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null,
        IReadOnlyList<Vector3>? frameTraining = null,
        IReadOnlyList<Vector3>? frameValidation = null,
        Action<CubeLut>? preview = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        cancellationToken.ThrowIfCancellationRequested();

        // basicSamples holds 1070 colours (906 from BasicInputs plus 164 neutral inputs); the
        // three variants below differ only in how much total weight frame colours get relative to
        // that grid.
        Sample[] basicSamples = TrainingInputs().Select(rgb => Sample(rgb)).ToArray();
        Sample[] broadSamples = WithFrames(basicSamples, frameTraining, .18f);
        Sample[] shotSamples = WithFrames(basicSamples, frameTraining, .42f);
        Sample[] lowLightSamples = WithFrames(basicSamples, frameTraining, .75f);
        Sample[] samples = shotSamples;
        Sample[] bestSamples = shotSamples;
        List<Vector3> selectionInputs = [];
        // The selection set uses offset grid points (12 per axis), so it checks the cube between
        // the training points; FullGridError relies on these 1728 grid samples coming first.
        selectionInputs.AddRange(Grid(12, .37f, .53f, .71f));
        selectionInputs.AddRange(NeutralInputs(.27f));
        Vector3[] selectionInputArray = selectionInputs.ToArray();
        int gridSelectionCount = 12 * 12 * 12;
        // Validation frame colours join the selection only when training frames exist, at 75% of
        // the grid's total weight.
        Sample[] selection = WithFrames(selectionInputArray.Select(rgb => Sample(rgb)).ToArray(), frameTraining is { Count: > 0 } ? frameValidation : null, .75f);

        // A third, differently offset 14-per-axis grid (2744 points) that is only used by BuildFit
        // for reporting.
        Sample[] report = Grid(14, .63f, .41f, .29f).Select(rgb => Sample(rgb)).ToArray();

        float[][] curves = Curves();
        double[] values = [.. Neutral];
        double[]? bestValues = null;
        float[][]? bestCurves = null;
        // Marks which curves are all zero so EvaluateValues can skip them; it must agree with
        // curves, which Coordinate refreshes on entry.
        bool[] flatCurves = curves.Select(_ => true).ToArray();
        bool reverse = false;
        bool rgbOnly = false;
        bool saturationOnly = false;
        bool toneAndSaturationOnly = false;
        // -1 enables every bit; RefitAppearance narrows these masks to the controls and curves a
        // grade already uses.
        int globalMask = -1, curveMask = -1;
        // With frames present the search favours the shot, allowing more grid error and trying
        // blends toward the general match.
        bool prioritizeShot = frameTraining is { Count: > 0 };

        LutBuilderGrade bestGrade = new();
        CubeLut bestCube = bestGrade.Bake();
        preview?.Invoke(bestCube);
        double bestScore = Score(bestCube);
        double gridLimit = double.PositiveInfinity;
        // Every recorded grade goes into candidates with its score, grid error and Cost, so
        // SimplifyFit can later pick cheaper ones.
        List<(LutBuilderGrade Grade, double Score, double GridError, int Cost)> candidates = [(bestGrade, bestScore, FullGridError(bestCube), 0)];

        // If the camera input already equals the target on every shot sample and the neutral grade
        // scores zero, no grading is needed.
        if (bestScore <= 1e-12 && samples.All(sample => sample.Loss(sample.Input) <= 1e-12))
        {
            return BuildFit(bestGrade, bestCube);
        }

        // Bakes the current values and curves, records the result as a candidate, and keeps it as
        // the best when it lowers the selection score; it returns true only on an improvement.
        bool RecordTone()
        {
            cancellationToken.ThrowIfCancellationRequested();
            LutBuilderGrade grade = Grade();
            CubeLut cube = grade.Bake();
            double score = Score(cube), gridError = FullGridError(cube);
            // gridLimit is infinite until the general match is found; after that, any grade whose
            // plain grid error drifts too far from it is dropped entirely.
            if (gridError > gridLimit)
            {
                return false;
            }
            candidates.Add((grade, score, gridError, Cost(grade)));
            if (score >= bestScore)
            {
                return false;
            }

            bestScore = score;
            bestGrade = grade;
            bestCube = cube;
            preview?.Invoke(cube);
            // Copies are needed because later stages keep mutating values and the knot arrays in
            // place.
            bestValues = [.. values];
            bestCurves = [.. curves.Select(curve => curve.ToArray())];
            // The RGB-only stage fits on BasicInputs samples, so its sample set is not kept as the
            // one to refine against.
            if (!rgbOnly)
            {
                bestSamples = samples;
            }

            return true;
        }

        // Starting hues one sixth of a turn apart; whichever evaluates lowest seeds the hue
        // control before coordinate search.
        double[] hueCandidates = [0, -180, -120, -60, 60, 120];
        // In RGB-only mode Guided uses plain squared distance and Coordinate clamps hue to its
        // range instead of wrapping it.
        rgbOnly = true;
        samples = [.. BasicInputs().Select(rgb => Sample(rgb))];
        double bestHue = hueCandidates.MinBy(hue =>
        {
            values[4] = hue;
            return EvaluateValues(values);
        });
        values[4] = bestHue;
        if (progress is not null)
        {
            progress.Report("Building a general color match…");
        }

        // Coarse-to-fine schedule: wide global steps, curve knot search, finer globals, then finer
        // knots.
        Coordinate(13, 1);
        RandomRestarts(13, .17f);
        Coordinate(7, .25);
        RandomRestarts(10, .045f);
        RecordTone();
        // Later candidates may exceed the general match's grid error only by a ratio (4%, or 32%
        // with frames) plus a small margin.
        gridLimit = FullGridError(bestCube) * (prioritizeShot ? 1.32 : 1.04) + (prioritizeShot ? 0.00043200000000000004 : 1e-7);

        // The general match is kept so RecordBlended can mix shot-focused candidates back toward
        // it.
        double[] generalValues = bestValues ?? [.. Neutral];
        float[][] generalCurves = bestCurves ?? Curves();
        rgbOnly = false;
        samples = shotSamples;
        values = [.. Neutral];
        curves = Curves();
        // The curves were just replaced with zero arrays, so flatCurves is reset to match.
        Array.Fill(flatCurves, true);
        if (progress is not null)
        {
            progress.Report("Testing saturation without changing hue or white balance…");
        }

        // Only control 5 moves in Coordinate, and RandomRestarts touches only the three saturation
        // curves, so hue and white balance stay neutral.
        saturationOnly = true;
        Coordinate(20, 1);
        double saturationScale = values[5];
        LutBuilderGrade saturationGrade = new LutBuilderGrade().WithGlobal(Globals(values));
        CubeLut saturationCube = saturationGrade.Bake();
        // Returns at once if a saturation-only grade already meets both a grid-error bound and a
        // per-sample average score bound.
        if ((FullGridError(saturationCube) <= 7.5e-7) && (Score(saturationCube) / selection.Length <= 1.47e-6))
        {
            return BuildFit(saturationGrade, saturationCube);
        }

        RecordTone();
        RandomRestarts(12, .17f);
        Coordinate(8, .22);
        RandomRestarts(8, .045f);
        RecordTone();
        saturationOnly = false;

        if (progress is not null)
        {
            progress.Report("Testing saturation and tone together…");
        }

        toneAndSaturationOnly = true;
        values = [.. Neutral];
        curves = Curves();
        // Restarts from neutral but keeps the saturation found above as the starting point.
        values[5] = saturationScale;
        // Near-neutral samples (chroma under .003 in both input and target) isolate tone;
        // Coordinate here moves only contrast, gamma, saturation and the knees.
        samples = basicSamples.Where(sample => Chroma(sample.Input) < .003f && Chroma(sample.Target) < .003f).ToArray();
        // With fewer than 8 such greys the tone-only pre-fit is skipped.
        if (samples.Length >= 8)
        {
            Coordinate(14, .65);
            curveMask = CurveMask(LutCurveKind.HueVsSaturation);
            RandomRestarts(10, .06f);
        }
        samples = shotSamples;

        curveMask = CurveMask(LutCurveKind.HueVsSaturation);
        Coordinate(12, .6);
        RecordTone();
        // The three masks open the curves in widening sets, each followed by a knot, global, knot
        // search and a RecordTone.
        foreach (var mask in new[] { CurveMask(LutCurveKind.HueVsSaturation), CurveMask(LutCurveKind.LumaVsLuma, LutCurveKind.SaturationVsSaturation), CurveMask(LutCurveKind.LumaVsLuma, LutCurveKind.SaturationVsSaturation, LutCurveKind.LumaVsSaturation) })
        {
            curveMask = mask;
            RandomRestarts(8, .075f);
            Coordinate(6, .32);
            RandomRestarts(7, .033f);
            RecordTone();
        }

        // Reopening every curve for a last pass of this stage, still limited to the tone and
        // saturation controls.
        curveMask = -1;
        RandomRestarts(13, .12f);
        Coordinate(8, .22);
        RandomRestarts(9, .045f);
        RecordTone();
        toneAndSaturationOnly = false;

        values = [.. Neutral];
        curves = Curves();
        Array.Fill(flatCurves, true);
        // Ranks the six starting hues from a neutral grade on the shot samples; the best three
        // seed the combinations below.
        double[] hueShortlist = hueCandidates.OrderBy(value =>
        {
            values[4] = value;
            return EvaluateValues(values);
        }).Take(3).ToArray();
        // Each row is copied into controls 2-5 (contrast, gamma, hue, saturation), giving varied
        // starting points for a full search.
        double[][] combinations =
        [
            [1, 1, hueShortlist[0], saturationScale], [.78, .72, hueShortlist[0], 1.22], [1.24, 1.32, hueShortlist[0], .78],
            [1, 1, hueShortlist[1], 1], [1, 1, hueShortlist[2], 1], [.88, 1.17, 0, 1.08]
        ];

        for (int combination = 0; combination < combinations.Length; combination++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (progress is not null)
            {
                progress.Report($"Trying grade combination {combination + 1} of {combinations.Length}…");
            }

            values = [.. Neutral];
            // Rotates the frame weighting across combinations: 0 and 3 use shot weight, 1 and 4
            // broad, 2 and 5 low-light.
            samples = (combination % 3) switch
            {
                0 => shotSamples,
                1 => broadSamples,
                _ => lowLightSamples
            };
            Array.Copy(combinations[combination], 0, values, 2, 4);
            curves = Curves();
            // Odd combinations visit controls and curves in reverse order, which changes which
            // local minimum coordinate descent reaches.
            reverse = combination % 2 == 1;

            Coordinate(11, 1);
            RecordTone();
            RandomRestarts(11, .17f);
            RecordBlended();
            Coordinate(7, .30);
            RandomRestarts(9, .055f);
            RecordBlended();
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (progress is not null)
        {
            progress.Report("Refining the best match…");
        }
        // Refines from the best recorded state with the samples it was found on; scale halves and
        // then thirds across the three passes (.19, .095, about .063).
        values = bestValues ?? [.. Neutral];
        curves = bestCurves ?? Curves();
        samples = bestSamples;
        for (int pass = 0; pass < 3; pass++)
        {
            // The visiting order flips each pass.
            reverse = !reverse;
            double scale = .19 / (pass + 1);
            Coordinate(6, scale);
            CoupledRefinement(scale);
            RandomRestarts(8, .037f / (pass + 1));
            RecordBlended();
        }

        if (progress is not null)
        {
            progress.Report("Removing adjustments that make little difference…");
        }

        return SimplifyFit();

        // When frames are prioritised and the candidate did not improve, tries 22%, 45% and 68%
        // blends from the general match toward it, then restores the candidate state.
        void RecordBlended()
        {
            if (RecordTone() || !prioritizeShot)
            {
                return;
            }

            // values and curves are replaced with new arrays below, so these references keep the
            // candidate intact for the final restore.
            double[] candidateValues = values;
            float[][] candidateCurves = curves;
            foreach (float mix in new[] { .22f, .45f, .68f })
            {
                values = generalValues.Select((value, i) => value + (candidateValues[i] - value) * mix).ToArray();
                // Shortest signed hue difference. Example: general 170, candidate -170 gives
                // (-340+540)%360-180 = 20, so a 45% blend lands on 179 rather than passing through
                // 0.
                double hueChange = (candidateValues[4] - generalValues[4] + 540) % 360 - 180;
                values[4] = (generalValues[4] + hueChange * mix + 540) % 360 - 180;
                curves = generalCurves.Select((curve, k) => curve.Select((value, i) => float.Lerp(value, candidateCurves[k][i], mix)).ToArray()).ToArray();
                RecordTone();
            }
            values = candidateValues;
            curves = candidateCurves;
        }

        // Translates the search state into a LutBuilderGrade; curves that are all zero are left
        // out, so they add nothing to Cost.
        LutBuilderGrade Grade()
        {
            LutGlobalGrade globalGrade = Globals(values);
            LutBuilderGrade result = new LutBuilderGrade().WithGlobal(globalGrade);
            for (int i = 0; i < Kinds.Length; i++)
            {
                if (curves[i].Any(y => y != 0))
                {
                    result = result.WithCurve(Kinds[i], EditableCurve(Kinds[i], curves[i]));
                }
            }
            return result;
        }

        // Starting from the best grade, accepts any change that lowers Cost while selection score,
        // grid error and frame error stay within their RMS allowances of the best values.
        LutGradeFit SimplifyFit()
        {
            double allowance = 0.0032;
            double scoreLimit = AddRmsAllowance(bestScore, selection.Length, allowance);
            double fullGridLimit = AddRmsAllowance(FullGridError(bestCube), 1, 0.0028);
            double frameLimit = AddRmsAllowance(FrameError(bestCube), 1, 0.0025);
            double refitLimit = AddRmsAllowance(bestScore, selection.Length, 0.009);
            // At most eight rejected simplifications may be rescued by refitting the remaining
            // controls.
            int refitsLeft = 8;
            LutBuilderGrade grade = bestGrade;
            CubeLut baked = bestCube;
            int cost = Cost(grade);

            // Applies next only if it is cheaper and still acceptable. When allowed, a near miss
            // (score within the looser refitLimit) is refitted by RefitAppearance and checked
            // again.
            bool Accept(LutBuilderGrade next, bool allowRefit = false)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int nextCost = Cost(next);
                // Checked before baking so costlier proposals cost nothing to reject.
                if (nextCost >= cost)
                {
                    return false;
                }

                CubeLut cube = next.Bake();
                double score = Score(cube);
                if (!Acceptable(cube, score))
                {
                    if (!allowRefit || refitsLeft == 0 || score > refitLimit)
                    {
                        return false;
                    }
                    refitsLeft--;
                    next = RefitAppearance(next);
                    nextCost = Cost(next);
                    cube = next.Bake();
                    if (nextCost >= cost || !Acceptable(cube, Score(cube)))
                    {
                        return false;
                    }
                }

                grade = next;
                baked = cube;
                cost = nextCost;
                preview?.Invoke(cube);
                return true;
            }

            // Frame error counts only when frames are prioritised and validation frames exist;
            // otherwise it is 0 and never blocks.
            bool Acceptable(CubeLut cube, double score) => score <= scoreLimit && FullGridError(cube) <= fullGridLimit && FrameError(cube) <= frameLimit;

            double FrameError(CubeLut cube) => prioritizeShot && frameValidation is { Count: > 0 }
                ? frameValidation.Average(rgb => Vector3.DistanceSquared(cube.Sample(CameraInput(rgb)), Unit(target.Sample(rgb))))
                : 0;

            // Candidates are tried cheapest first; the list is ascending by cost, so once one is
            // accepted the next has no lower cost and the loop stops.
            foreach (var (candidate, _, _, candidateCost) in candidates.Where(item => item.Score <= scoreLimit && item.GridError <= fullGridLimit).OrderBy(item => item.Cost).ThenBy(item => item.Score))
            {
                if (candidateCost >= cost)
                {
                    break;
                }
                Accept(candidate);
            }

            // Each function resets one global control to neutral; the shot wheels count as single
            // controls, matching Cost.
            foreach (var simplify in new Func<LutGlobalGrade, LutGlobalGrade>[]
            {
                g => g with { Shadows = Vector2.Zero }, g => g with { Midtones = Vector2.Zero }, g => g with { Highlights = Vector2.Zero },
                g => g with { Temperature = 0 }, g => g with { Tint = 0 }, g => g with { Hue = 0 },
                g => g with { Contrast = 1 }, g => g with { Gamma = 1 }, g => g with { Saturation = 1 },
                g => g with { BlackKnee = 0 }, g => g with { WhiteKnee = 0 }
            })
            {
                Accept(grade.WithGlobal(simplify(grade.Global)), true);
            }

            // Tries dropping each curve outright, replacing it with a new curve that keeps only
            // its wrap setting.
            foreach (var kind in Kinds)
            {
                LutAdjustmentCurve curve = grade.Curve(kind);
                if (!curve.IsFlat)
                {
                    Accept(grade.WithCurve(kind, new(curve.Wraps)), true);
                }
            }

            // For each curve still in use, tries thinning from the coarsest tolerance down and
            // stops at the first accepted version.
            foreach (var kind in Kinds)
            foreach (double tolerance in new[] { 0.055, 0.027, 0.012 })
            {
                var curve = grade.Curve(kind);
                if (curve.IsFlat || Accept(grade.WithCurve(kind, ThinCurve(curve, tolerance))))
                {
                    break;
                }
            }

            return BuildFit(grade, baked);
        }

        // Loads a grade back into values and knots, then reruns a short global and knot search
        // limited to the controls and curves the grade still uses. It leaves the shared values,
        // curves and masks changed.
        LutBuilderGrade RefitAppearance(LutBuilderGrade grade)
        {
            LutGlobalGrade globalGrade = grade.Global;
            values = [globalGrade.Temperature, globalGrade.Tint, globalGrade.Contrast, globalGrade.Gamma, globalGrade.Hue, globalGrade.Saturation,
            globalGrade.Shadows.X, globalGrade.Shadows.Y, globalGrade.Midtones.X, globalGrade.Midtones.Y, globalGrade.Highlights.X, globalGrade.Highlights.Y,
            globalGrade.BlackKnee, globalGrade.WhiteKnee];
            // Controls still at neutral stay masked out, so a control removed by simplification
            // cannot come back during the refit.
            globalMask = 0;
            for (int i = 0; i < 6; i++)
            {
                if (values[i] != Neutral[i])
                {
                    globalMask |= 1 << i;
                }
            }
            // Wheels are enabled as pairs; 3 << i sets both bits, e.g. shadows (.1,0) enables
            // controls 6 and 7.
            for (int i = 6; i < 12; i += 2)
            {
                if (values[i] != 0 || values[i + 1] != 0)
                {
                    globalMask |= 3 << i;
                }
            }
            for (int i = 12; i < values.Length; i++)
            {
                if (values[i] != 0)
                {
                    globalMask |= 1 << i;
                }
            }

            // Bit i corresponds to the position of the curve in Kinds, the same index
            // RandomRestarts tests.
            curveMask = 0;
            curves = Curves();
            for (int i = 0; i < Kinds.Length; i++)
            {
                LutAdjustmentCurve gradedCurve = grade.Curve(Kinds[i]);
                if (!gradedCurve.IsFlat)
                {
                    curveMask |= 1 << i;
                    float[] knots = curves[i];
                    for (int j = 0; j < knots.Length; j++)
                    {
                        // Resamples the curve at the knot positions: j/count for wrapping curves,
                        // j/(count-1) otherwise, so knot 4 of 9 reads x = .5.
                        knots[j] = (float)gradedCurve.Evaluate((double)j / (gradedCurve.Wraps ? knots.Length : knots.Length - 1));
                    }
                }
            }

            Coordinate(5, .12);
            RandomRestarts(6, .022f);
            Coordinate(4, .055);
            RandomRestarts(5, .010f);
            return Grade();
        }

        // Limits colours to the unit cube, since cube samples may fall outside it.
        Vector3 Unit(Vector3 rgb) => Vector3.Clamp(rgb, Vector3.Zero, Vector3.One);
        // The grade is fitted to act on the output of the camera base cube, clamped, when one is
        // given.
        Vector3 CameraInput(Vector3 rgb) => cameraBase is null ? rgb : Unit(cameraBase.Sample(rgb));

        // Appends frame colours as extra samples whose total weight is the given fraction of the
        // grid's sample count, before the luma factor in Sample.
        Sample[] WithFrames(Sample[] grid, IReadOnlyList<Vector3>? frame, float weight)
        {
            if (frame is null || frame.Count == 0)
            {
                return grid;
            }

            List<Sample> combined = [];
            combined.AddRange(grid);
            // Example: 1070 grid samples, 214 frame colours, weight .42 gives each frame colour
            // 2.1, a total of 449.4 = .42 × 1070.
            combined.AddRange(frame.Select(color => Sample(color, weight * grid.Length / frame.Count)));
            return combined.ToArray();
        }

        // The target is read at the raw colour while Input is the camera-transformed one, so the
        // fit learns the mapping from camera output to target.
        Sample Sample(Vector3 rgb, float weight = 1)
        {
            Vector3 sourceTarget = Unit(target.Sample(rgb));
            float luma = Vector3.Dot(sourceTarget, LumaWeights);
            float chroma = Chroma(sourceTarget);
            // Dark targets weigh up to 1.65× (black) down to 1× (white), and near-neutral targets
            // weigh chroma error up to 2.65× versus 1.05× once chroma reaches .25.
            return new(CameraInput(rgb), sourceTarget, weight * (1 + .65f * (1 - luma)), 1.05f + 1.6f * MathF.Max(0, 1 - chroma * 4));
        }

        // Weighted loss summed, not averaged, over the selection set; SimplifyFit divides it by
        // the sample count where an average is needed.
        double Score(CubeLut cube) => selection.Sum(sample => sample.Loss(cube.Sample(sample.Input)));
        // Unweighted mean squared distance over only the leading 1728 grid samples, excluding the
        // neutral inputs and frame samples appended after them.
        double FullGridError(CubeLut cube) => selection.Take(gridSelectionCount).Average(sample => Vector3.DistanceSquared(cube.Sample(sample.Input), sample.Target));

        // Scores a control vector without baking: it runs the global stage, adds each non-flat
        // curve's offset by linear knot interpolation, and applies the offsets with Evaluate.
        double EvaluateValues(double[] current)
        {
            LutBuilderGrade.GlobalStage global = new(Globals(current));
            double error = 0;
            foreach (var sample in samples)
            {
                var textureInput = global.Evaluate(sample.Input);
                Vector4 edits = default;
                for (int i = 0; i < Kinds.Length; i++)
                {
                    if (!flatCurves[i])
                    {
                        var (first, second, localX) = Knots(Kinds[i], curves[i].Length, textureInput);
                        edits += Contribution(Kinds[i], textureInput) * float.Lerp(curves[i][first], curves[i][second], localX);
                    }
                }
                error += Guided(sample, Evaluate(textureInput, edits));
            }

            // Adds a tiny pull toward neutral, scaled by each control's range. Example: contrast
            // 1.5 adds ((1.5-1)/1.75)² × 3e-6 ≈ 2.4e-7.
            return error / samples.Length + current.Select((value, i) => Math.Pow((value - Neutral[i]) / (Maximum[i] - Minimum[i]), 2)).Sum() * 3e-6;
        }

        // Coordinate descent over the global controls: each pass tries one step down and one step
        // up per enabled control, keeps the better value, then shrinks the scale by .72.
        void Coordinate(int passes, double scale)
        {
            for (int i = 0; i < curves.Length; i++)
            {
                // Refreshed here because EvaluateValues skips any curve marked flat.
                flatCurves[i] = curves[i].All(value => value == 0);
            }

            double best = EvaluateValues(values);
            for (int pass = 0; pass < passes; pass++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int index = 0; index < values.Length; index++)
                {
                    int control = reverse ? values.Length - 1 - index : index;
                    // Skips controls masked by RefitAppearance or outside the current stage's
                    // allowed set.
                    if ((globalMask & (1 << control)) == 0 || (saturationOnly && control != 5) ||
                        (toneAndSaturationOnly && control is not (2 or 3 or 5 or 12 or 13)))
                    {
                        continue;
                    }
                    double original = values[control], bestValue = original;
                    for (int direction = -1; direction <= 1; direction += 2)
                    {
                        double candidate = original + direction * InitialStep[control] * scale;
                        // Hue wraps outside RGB-only mode, e.g. 170+40 → (750%360)-180 = -150; all
                        // other controls are clamped to their range.
                        candidate = control == 4 && !rgbOnly ? ((candidate + 540) % 360 - 180) : Math.Clamp(candidate, Minimum[control], Maximum[control]);
                        // A step clamped back onto the current value at a bound needs no
                        // evaluation.
                        if (candidate == original)
                        {
                            continue;
                        }

                        values[control] = candidate;
                        double score = EvaluateValues(values);
                        if (score < best)
                        {
                            best = score;
                            bestValue = candidate;
                        }
                    }
                    values[control] = bestValue;
                }
                scale *= .72;
            }
        }

        // Tries the four diagonal moves of each coupled pair, which can escape points where moving
        // either control alone does not help. It does not consult globalMask or the stage flags.
        void CoupledRefinement(double scale)
        {
            double best = EvaluateValues(values);
            foreach (var (first, second) in CoupledControls)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double original1 = values[first], original2 = values[second], bestValue1 = original1, bestValue2 = original2;
                for (int first1 = -1; first1 <= 1; first1 += 2)
                for (int first2 = -1; first2 <= 1; first2 += 2)
                {
                    values[first] = Math.Clamp(original1 + first1 * InitialStep[first] * scale, Minimum[first], Maximum[first]);
                    values[second] = Math.Clamp(original2 + first2 * InitialStep[second] * scale, Minimum[second], Maximum[second]);
                    double score = EvaluateValues(values);
                    if (score < best)
                    {
                        best = score;
                        bestValue1 = values[first];
                        bestValue2 = values[second];
                    }
                }
                values[first] = bestValue1;
                values[second] = bestValue2;
            }
        }

        // Coordinate descent over curve knots with the global controls fixed; it updates losses
        // incrementally instead of re-evaluating every sample per trial.
        void RandomRestarts(int passes, float step)
        {
            LutBuilderGrade.GlobalStage global = new(Globals(values));
            // The global stage output is computed once, since only knots change inside this
            // method.
            LutBuilderGrade.CurveInput[] inputs = samples.Select(sample => global.Evaluate(sample.Input)).ToArray();
            Vector4[] current = new Vector4[samples.Length];
            float[] currentLoss = new float[samples.Length];
            // For each knot, lists the samples whose interpolated curve value uses it and with
            // what weight.
            var influence = curves.Select(curve => Enumerable.Range(0, curve.Length).Select(_ => new List<Influence>()).ToArray()).ToArray();
            for (int curveIndex = 0; curveIndex < curves.Length; curveIndex++)
            {
                for (int sampleIndex = 0; sampleIndex < inputs.Length; sampleIndex++)
                {
                    var (first, second, localX) = Knots(Kinds[curveIndex], curves[curveIndex].Length, inputs[sampleIndex]);
                    // Zero-weight entries are skipped, so a sample exactly on a knot is only
                    // listed there.
                    if (localX < 1)
                    {
                        influence[curveIndex][first].Add(new(sampleIndex, 1 - localX));
                    }
                    if (localX > 0)
                    {
                        influence[curveIndex][second].Add(new(sampleIndex, localX));
                    }
                    // current holds each sample's summed curve offsets; the later change estimates
                    // depend on it staying in sync with the knots.
                    current[sampleIndex] += Contribution(Kinds[curveIndex], inputs[sampleIndex]) * float.Lerp(curves[curveIndex][first], curves[curveIndex][second], localX);
                }
            }
            for (int sampleIndex = 0; sampleIndex < inputs.Length; sampleIndex++)
            {
                currentLoss[sampleIndex] = Guided(samples[sampleIndex], Evaluate(inputs[sampleIndex], current[sampleIndex]));
            }

            for (int pass = 0; pass < passes; pass++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int rawIndex = 0; rawIndex < curves.Length; rawIndex++)
                {
                    int curveIndex = reverse ? curves.Length - 1 - rawIndex : rawIndex;
                    if ((curveMask & (1 << curveIndex)) == 0)
                    {
                        continue;
                    }

                    LutCurveKind kind = Kinds[curveIndex];
                    // The saturation-only stage edits only the three saturation curves; the next
                    // check keeps the two hue-shifting curves fixed during the tone and saturation
                    // stage.
                    if (saturationOnly && kind is not (LutCurveKind.HueVsSaturation or LutCurveKind.LumaVsSaturation or LutCurveKind.SaturationVsSaturation))
                    {
                        continue;
                    }
                    if (toneAndSaturationOnly && kind is LutCurveKind.HueVsHue or LutCurveKind.LumaVsHue)
                    {
                        continue;
                    }

                    float[] knots = curves[curveIndex];
                    for (int knotIndex = 0; knotIndex < knots.Length; knotIndex++)
                    {
                        float original = knots[knotIndex], bestValue = original;
                        // The penalty is computed over the whole curve because smoothness depends
                        // on neighbouring knots.
                        double originalPenalty = Penalty(knots, LutBuilderGrade.UsesHue(kind));
                        double bestChange = 0;
                        for (int direction = -1; direction <= 1; direction += 2)
                        {
                            float candidate = Math.Clamp(original + direction * step, -1f, 1f);
                            if (candidate == original)
                            {
                                continue;
                            }
                            knots[knotIndex] = candidate;
                            // The penalty difference is scaled by the sample count so it weighs
                            // against a sum of per-sample losses.
                            double change = (Penalty(knots, LutBuilderGrade.UsesHue(kind)) - originalPenalty) * samples.Length;
                            foreach (var affected in influence[curveIndex][knotIndex])
                            {
                                Vector4 candidateEdits = current[affected.SampleIndex] + Contribution(kind, inputs[affected.SampleIndex]) * ((candidate - original) * affected.Weight);
                                change += Guided(samples[affected.SampleIndex], Evaluate(inputs[affected.SampleIndex], candidateEdits)) - currentLoss[affected.SampleIndex];
                            }
                            if (change < bestChange)
                            {
                                bestChange = change;
                                bestValue = candidate;
                            }
                        }
                        knots[knotIndex] = bestValue;
                        // Only affected samples need their cached offsets and losses updated
                        // before the next knot is tried.
                        if (bestValue != original)
                        {
                            foreach (var affected in influence[curveIndex][knotIndex])
                            {
                                current[affected.SampleIndex] += Contribution(kind, inputs[affected.SampleIndex]) * ((bestValue - original) * affected.Weight);
                                currentLoss[affected.SampleIndex] = Guided(samples[affected.SampleIndex], Evaluate(inputs[affected.SampleIndex], current[affected.SampleIndex]));
                            }
                        }
                    }
                }
                // Steps shrink by 24% per pass.
                step *= .76f;
            }
        }

        // Reports RMS error per channel without and with the grade, the 95th percentile and
        // maximum of per-sample worst-channel error on the report grid, and frame RMS when
        // validation frames exist.
        LutGradeFit BuildFit(LutBuilderGrade grade, CubeLut baked)
        {
            float[] differences = new float[report.Length];
            double baseError = 0, gradedError = 0;
            for (int i = 0; i < report.Length; i++)
            {
                Sample sample = report[i];
                Vector3 output = baked.Sample(sample.Input);
                Vector3 delta = Vector3.Abs(output - sample.Target);
                gradedError += delta.LengthSquared();
                baseError += Vector3.DistanceSquared(sample.Input, sample.Target);
                differences[i] = Math.Max(delta.X, Math.Max(delta.Y, delta.Z));
            }

            // Sorted so the percentile can be read by index. With 2744 samples, ceil(.95 × 2744) -
            // 1 = 2606.
            Array.Sort(differences);
            // Uses validation frames whenever present, regardless of prioritizeShot.
            double? frameError = frameValidation is { Count: > 0 }
                ? Math.Sqrt(frameValidation.Average(rgb => Vector3.DistanceSquared(baked.Sample(CameraInput(rgb)), Unit(target.Sample(rgb)))) / 3)
                : null;
            return new(grade, baked, Math.Sqrt(baseError / (differences.Length * 3)), Math.Sqrt(gradedError / (differences.Length * 3)),
                differences[(int)Math.Ceiling(0.95 * differences.Length) - 1], differences[^1], frameError);
        }

        // Training colours: the basic set followed by the neutral inputs at zero offset, 906 + 164
        // = 1070 in all.
        static IEnumerable<Vector3> TrainingInputs()
        {
            foreach (Vector3 value in BasicInputs()) yield return value;
            foreach (Vector3 value in NeutralInputs(0)) yield return value;
        }

        static IEnumerable<Vector3> BasicInputs()
        {
            // Nine steps per axis divided by 8 give levels 0, .125 … 1, covering the cube's edges
            // (729 colours).
            foreach (Vector3 value in Grid(9, 0, 0, 0, 8)) yield return value;
            for (int hue = 0; hue < 48; hue++)
            foreach (float value in new[] { .28f, .65f, .92f })
            {
                // 48 hues with a fixed .72 argument at three brightness levels add 144 colours; 33
                // greys from 0 to 1 follow.
                yield return LutBuilderGrade.Hsv(hue / 48f, .72f, value);
            }
            for (int i = 0; i <= 32; i++)
            {
                yield return new(i / 32f);
            }
        }

        static IEnumerable<Vector3> Grid(int size, float red = 0, float green = 0, float blue = 0, int scale = 0)
        {
            for (int b = 0; b < size; b++)
            for (int g = 0; g < size; g++)
            for (int r = 0; r < size; r++)
            {
                // Dividing by size with fractional offsets gives interior points: size 12, red .37
                // yields .37/12 ≈ .031 up to 11.37/12 ≈ .948.
                yield return new Vector3(r + red, g + green, b + blue) / (scale == 0 ? size : scale);
            }
        }

        static IEnumerable<Vector3> NeutralInputs(float offset)
        {
            for (int i = 0; i < 32; i++)
            {
                // The 1.55 exponent crowds greys toward black: i = 16 gives .5^1.55 ≈ .34.
                yield return new Vector3(MathF.Pow((i + offset) / 32, 1.55f));
            }

            for (int hue = 0; hue < 12; hue++)
            for (int saturation = 1; saturation < 12; saturation++)
            {
                // Low-saturation colours for 12 hues and 11 levels; saturation % 5 cycles the
                // second argument through .095, .12, .145, .17 and .07.
                yield return LutBuilderGrade.Hsv((hue + offset) / 12, .07f + .025f * (saturation % 5), (saturation + offset) / 12);
            }
        }

        static LutGlobalGrade Globals(double[] p) => new()
        {
            Temperature = p[0], Tint = p[1], Contrast = p[2], Gamma = p[3], Hue = p[4], Saturation = p[5],
            Shadows = Wheel(p[6], p[7]), Midtones = Wheel(p[8], p[9]), Highlights = Wheel(p[10], p[11]),
            BlackKnee = p[12], WhiteKnee = p[13]
        };

        // Limits a wheel to the unit disc, e.g. (.9,.9) of length 1.27 becomes about (.707,.707).
        static Vector2 Wheel(double x, double y)
        {
            var value = new Vector2((float)x, (float)y);
            return value.LengthSquared() > 1 ? Vector2.Normalize(value) : value;
        }

        // Hue curves get 16 knots that wrap around; the rest get 9 knots spanning 0 to 1.
        static float[][] Curves() => Kinds.Select(kind => new float[LutBuilderGrade.UsesHue(kind) ? 16 : 9]).ToArray();

        // Finds the two knots bracketing the curve's input and the fraction between them. Example:
        // 16 hue knots at hue .97 give position 15.52, knots 15 and 0, fraction .52.
        static (int, int, float) Knots(LutCurveKind kind, int count, LutBuilderGrade.CurveInput input)
        {
            bool wraps = LutBuilderGrade.UsesHue(kind);
            float position = Math.Clamp(wraps ? input.Hue : LutBuilderGrade.UsesSaturation(kind) ? input.Saturation : input.Luma, 0, 1) * (wraps ? count : count - 1);
            // Keeps an input of 1 inside the last span: 9 knots at luma 1 give knots 7 and 8 with
            // fraction 1.
            int first = Math.Min((int)position, wraps ? count - 1 : count - 2);
            return (first, (first + 1) % count, position - first);
        }

        // Maps a curve kind to the offset channel it drives: X hue (at half strength), Y
        // saturation, Z the remaining kinds, W luma.
        static Vector4 Contribution(LutCurveKind kind, LutBuilderGrade.CurveInput input)
        {
            // Hue-driven saturation and luma edits fade out on near-greys, reaching full effect
            // once saturation is .05.
            float saturation = Math.Min(input.Saturation * 20, 1);
            return kind switch
            {
                LutCurveKind.HueVsHue or LutCurveKind.LumaVsHue => new(.5f, 0, 0, 0),
                LutCurveKind.HueVsSaturation => new(0, saturation, 0, 0),
                LutCurveKind.LumaVsSaturation or LutCurveKind.SaturationVsSaturation => Vector4.UnitY,
                LutCurveKind.HueVsLuma => new(0, 0, saturation, 0),
                LutCurveKind.LumaVsLuma => Vector4.UnitW,
                _ => Vector4.UnitZ
            };
        }

        // Applies the luma offset first, then the hue, saturation and selective offsets, matching
        // the way Contribution fills the four channels.
        static Vector3 Evaluate(LutBuilderGrade.CurveInput input, Vector4 offsets)
        {
            float saturation = Math.Min(input.Saturation * 20, 1);
            return LutBuilderGrade.ApplySelectiveOffsets(LutBuilderGrade.ApplyOffsets(input.Hue, input.Saturation, input.Value, 0, 0, offsets.W, saturation),
                offsets.X, offsets.Y, offsets.Z, saturation);
        }

        // Penalises knot size plus the second difference at each knot. Example: [0,.5,0] without
        // wrap gives 3 × 4e-5 × .25 ≈ 1e-5 + 2e-5 × 1 = 3e-5; wrapping curves also smooth across
        // the ends.
        static double Penalty(float[] curve, bool wraps)
        {
            double result = 0;
            for (int i = 0; i < curve.Length; i++)
            {
                result += 4e-5 * curve[i] * curve[i];
                if (wraps || i > 0 && i < curve.Length - 1)
                {
                    double center = curve[(i + curve.Length - 1) % curve.Length] + curve[(i + 1) % curve.Length] - 2d * curve[i];
                    result += 2e-5 * center * center;
                }
            }
            return result;
        }

        // Turns knots into evenly spaced editable points with tangents one third of the way to
        // each neighbour. A wrapping curve repeats its first knot at x = 1, so 16 knots become 17
        // points.
        static LutAdjustmentCurve EditableCurve(LutCurveKind kind, float[] curve)
        {
            bool wraps = LutBuilderGrade.UsesHue(kind);
            int count = curve.Length + (wraps ? 1 : 0);
            LutCurvePoint[] points = new LutCurvePoint[count];
            for (int i = 0; i < count; i++)
            {
                double value = curve[i % curve.Length];
                points[i] = new LutCurvePoint((double)i / (count - 1), value, i == 0 ? 0 : (curve[(i - 1) % curve.Length] - value) / 3,
                    i == count - 1 ? 0 : (curve[(i + 1) % curve.Length] - value) / 3);
            }
            return LutAdjustmentCurve.FromPoints(points, wraps);
        }

        // Sets bits by the kind's enum value.
        static int CurveMask(params LutCurveKind[] kinds) => kinds.Aggregate(0, (mask, kind) => mask | (1 << (int)kind));

        // Converts a squared-error sum over count samples of three channels to RMS, adds the
        // allowance, and converts back. Example: .0003 at count 1 is RMS .01, which becomes .0128
        // and then .00049152.
        static double AddRmsAllowance(double squared, int count, double allowance) => 3 * count * Math.Pow(Math.Sqrt(squared / (3 * count)) + allowance, 2);

        // Each active global control costs 12 and each non-flat curve 12 plus its points beyond
        // two. Example: contrast, saturation and a five-point curve give 24 + 15 = 39.
        static int Cost(LutBuilderGrade grade)
        {
            var global = grade.Global;
            int globals = (global.Temperature != 0 ? 1 : 0) + (global.Tint != 0 ? 1 : 0) + (global.Contrast != 1 ? 1 : 0) + (global.Gamma != 1 ? 1 : 0) +
                (global.Hue != 0 ? 1 : 0) + (global.Saturation != 1 ? 1 : 0) + (global.BlackKnee != 0 ? 1 : 0) + (global.WhiteKnee != 0 ? 1 : 0) +
                (global.Shadows != Vector2.Zero ? 1 : 0) + (global.Midtones != Vector2.Zero ? 1 : 0) + (global.Highlights != Vector2.Zero ? 1 : 0);
            int result = globals * 12;
            foreach (var kind in Kinds)
            {
                var curve = grade.Curve(kind);
                if (curve is { IsFlat: false })
                {
                    result += 12 + curve.Points.Count - 2;
                }
            }
            return result;
        }

        // Recursively keeps the point farthest from each chord while it deviates by more than the
        // tolerance, as in Douglas–Peucker simplification, then resets tangents to one third of
        // the way to the kept neighbours.
        static LutAdjustmentCurve ThinCurve(LutAdjustmentCurve curve, double tolerance)
        {
            IReadOnlyList<LutCurvePoint> points = curve.Points;
            List<LutCurvePoint> kept = [points[0]];
            // The left half is added before the split point and the right half after it, so kept
            // stays in x order.
            void Retain(int first, int last)
            {
                var start = points[first];
                var end = points[last];
                double worst = tolerance;
                int worstIndex = -1;
                for (int i = first + 1; i < last; i++)
                {
                    var point = points[i];
                    double line = start.Y + (end.Y - start.Y) * ((point.X - start.X) / (end.X - start.X));
                    double error = Math.Abs(point.Y - line);
                    if (error > worst)
                    {
                        worst = error;
                        worstIndex = i;
                    }
                }
                if (worstIndex < 0)
                {
                    return;
                }
                Retain(first, worstIndex);
                kept.Add(points[worstIndex]);
                Retain(worstIndex, last);
            }
            Retain(0, points.Count - 1);
            kept.Add(points[^1]);
            // Returns the original curve when nothing was removed, leaving its tangents untouched.
            if (kept.Count == points.Count)
            {
                return curve;
            }
            for (int i = 0; i < kept.Count; i++)
            {
                double y = kept[i].Y;
                kept[i] = kept[i] with
                {
                    Incoming = i == 0 ? 0 : (kept[i - 1].Y - y) / 3,
                    Outgoing = i == kept.Count - 1 ? 0 : (kept[i + 1].Y - y) / 3
                };
            }
            return LutAdjustmentCurve.FromPoints(kept, curve.Wraps);
        }

        // Max minus min channel, e.g. (.5,.4,.45) gives .1.
        static float Chroma(Vector3 rgb) => Math.Max(rgb.X, Math.Max(rgb.Y, rgb.Z)) - Math.Min(rgb.X, Math.Min(rgb.Y, rgb.Z));

        // The RGB-only stage compares by plain squared distance; every other stage uses the
        // weighted luma/chroma loss.
        float Guided(Sample sample, Vector3 output) => rgbOnly ? Vector3.DistanceSquared(output, sample.Target) : sample.Loss(output);
    }
}
