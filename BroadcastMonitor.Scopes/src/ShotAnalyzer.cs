/*
 * Rates the picture quality of video frames and returns one result per shot check in
 * ShotChecks.All. Analyze takes one of three paths. It returns null when a frozen or paused frame
 * is unchanged since the last pass. On live frames it reuses the cached results between
 * evaluations and only refreshes Steadiness. Otherwise it runs a full evaluation: graphics mask,
 * faces, camera region, subject segmentation, quality, roll, a noise sample and focus history are
 * combined into a ShotContext. Calls share the temporal tracker, the focus queues, the cached
 * results and the frozen-snapshot key, and Reset clears all of them except that key. Camera roll
 * comes from a perspective fit of near-vertical lines, or else from a length-weighted median of a
 * consensus band of level lines.
 */
using System.Buffers;
using System.Numerics;
using System.Threading;
using System.Windows;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using OpenCvSharp;
using static BroadcastMonitor.Scopes.PictureExposedSkin;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = OpenCvSharp.Size;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Bundles the Shot pass's graphics exclusion mask with its content analysis.
/// </summary>
internal sealed class ShotAnalyzer : IDisposable
{
    /// <summary>
    /// Face detection for the Shot pass; its ShotChanged flag counts as a cut alongside the
    /// temporal one.
    /// </summary>
    private readonly FacesDetector detector = new(EvaluatorConsumer.Shot);
    private readonly ShotTemporal temporal = new();
    /// <summary>
    /// Up to five focus values from live full evaluations; frozen passes never add to it, and a cut
    /// clears it.
    /// </summary>
    private readonly Queue<double> focusHistory = new();
    /// <summary>
    /// Up to five per-patch focus score arrays from live full evaluations, read by
    /// ShotSpatialEvidence.FocusChanges.
    /// </summary>
    private readonly Queue<ShotFocusSample[]> focusSamples = new();
    /// <summary>
    /// Identity of the frozen frame last evaluated, or -1 after a live pass, so a live pass can
    /// never match the frozen snapshot.
    /// </summary>
    private long frozenIdentity = -1;
    private bool previouslyFrozen;
    private Rect[] frozenManual = [];
    private readonly Func<VideoFrame, Regions> readSubject;
    private readonly Func<VideoFrame, Regions> readLiveSubject;
    private readonly Func<VideoFrame, bool, ShotPoseReading> readPose;
    private object? modelConfiguration;
    private object? poseConfiguration;
    /// <summary>
    /// Set to 1 through Interlocked on the first Dispose.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Tick-based time after which a live pass runs a full evaluation again.
    /// </summary>
    private TimeSpan nextEvaluation;
    /// <summary>
    /// Results of the last full evaluation; null forces the next pass to evaluate fully.
    /// </summary>
    private ShotResult[]? latestResults;
    private long analysisRevision;
    private ShotStyle frozenStyle;
    private bool frozenAutoGraphics;
    private bool frozenAutoCamera;
    private Rect? frozenCamera;

    /// <summary>
    /// Mask from the last full evaluation; live passes hand it to temporal.Observe before a new
    /// mask is built.
    /// </summary>
    internal ShotGraphicsMask GraphicsMask { get; private set; } =
        new(Array.Empty<ShotGraphicsRegion>());

    /// <summary>
    /// Frozen frames use readSubject and live frames use readLiveSubject; readPose also receives
    /// the frozen flag.
    /// </summary>
    internal ShotAnalyzer(Func<VideoFrame, Regions>? readSubject = null,
        Func<VideoFrame, Regions>? readLiveSubject = null,
        Func<VideoFrame, bool, ShotPoseReading>? readPose = null) =>
        (this.readSubject, this.readLiveSubject, this.readPose) =
            (readSubject ?? (frame => PicturePausedSapiens.TryReadNativeCached(frame, CancellationToken.None)!),
             readLiveSubject ?? PicturePausedSapiens.TryReadLive,
             readPose ?? ShotPoseInference.TryRead);

    /// <summary>Whether local subject segmentation is active on this pass.</summary>
    internal bool UsedSubjectSegmentation { get; private set; }

    // Whether this pass was a full interval evaluation (vs. carried forward).
    internal bool FullEvaluation { get; private set; }

    /// <summary>
    /// True only on the pass where the temporal tracker or the face detector reported a cut.
    /// </summary>
    internal bool SceneChanged { get; private set; }
    /// <summary>
    /// Camera picture in normalized coordinates, either supplied or auto-detected on the last full
    /// evaluation.
    /// </summary>
    internal Rect? CameraRegion { get; private set; }

    /// <summary>
    /// Because latestResults becomes null, the next Analyze call runs a full evaluation even for an
    /// unchanged frozen frame.
    /// </summary>
    internal void Reset()
    {
        temporal.Reset();
        focusHistory.Clear();
        focusSamples.Clear();
        nextEvaluation = TimeSpan.Zero;
        latestResults = null;
        FullEvaluation = false;
        detector.Reset();
        GraphicsMask = new ShotGraphicsMask(Array.Empty<ShotGraphicsRegion>());
        CameraRegion = null;
        SceneChanged = false;
        UsedSubjectSegmentation = false;
    }

    /// <summary>
    /// One pass over a frame: live frames feed the temporal state on every call (≤10 Hz) and get a
    /// full evaluation at most once a second, in between the last results with a fresh Steadiness;
    /// frozen or paused frames get static measurements only. Null when a frozen or paused frame
    /// was already evaluated with the same options and models, so its snapshot stays in place.
    /// </summary>
    internal ShotResult[]? Analyze(VideoFrame frame, ShotStyle style, bool autoGraphics,
        IReadOnlyList<Rect> manualExclusions, bool autoCamera, Rect? cameraRegion, bool paused)
    {
        // A paused player is treated like a frozen frame: no temporal evidence, and the full path
        // on every pass.
        bool frozen = frame.IsAnalysisFrozen || paused;
        // An AnalysisFrameIdentity of 0 means none was given, so the frame's own Identity is used.
        long identity = frame.AnalysisFrameIdentity is 0 ? frame.Identity : frame.AnalysisFrameIdentity;
        // Configurations are compared by reference below, so swapping in a new model object forces
        // a re-evaluation.
        object? model = PicturePausedSapiens.ConfigurationIdentity, pose = ShotPoseInference.ConfigurationIdentity;
        // Every option has to match the snapshot key; manual exclusions are compared element by
        // element against the copy stored on the previous pass.
        if (frozen && previouslyFrozen && latestResults is not null && identity == frozenIdentity &&
            frame.AnalysisRevision == analysisRevision && style == frozenStyle && autoGraphics == frozenAutoGraphics &&
            autoCamera == frozenAutoCamera && cameraRegion == frozenCamera && manualExclusions.SequenceEqual(frozenManual) &&
            ReferenceEquals(model, modelConfiguration) && ReferenceEquals(pose, poseConfiguration))
            return null;
        // Going between live and frozen/paused drops the live evidence and evaluates at once.
        if (frozen != previouslyFrozen) { temporal.Reset(); focusHistory.Clear(); focusSamples.Clear(); latestResults = null; }
        (previouslyFrozen, frozenIdentity, analysisRevision, frozenStyle, frozenAutoGraphics, frozenAutoCamera, frozenCamera,
            frozenManual, modelConfiguration, poseConfiguration) = (frozen, frozen ? identity : -1, frame.AnalysisRevision, style,
            autoGraphics, autoCamera, cameraRegion, [.. manualExclusions], model, pose);
        // The snapshot key is stored before any measuring, so a later frozen call with the same
        // inputs returns null.
        int width = frame.Width, height = frame.Height;
        // The small copy is at most 640 wide and keeps the aspect ratio, e.g. 1920x1080 gives
        // 640x360 and 720x576 gives 640x512.
        int smallWidth = Math.Min(640, width), smallHeight = Math.Max(1, (int)Math.Round((double)height * smallWidth / width));
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        using var nativeGray = new Mat();
        using var smallBgra = new Mat();
        using var smallBgr = new Mat();
        using var smallGray = new Mat();
        // TickCount64 is monotonic, so wall-clock changes do not move the schedule.
        var now = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Frozen frames always take the full path; live frames do so only when no results exist or
        // the interval has passed.
        bool full = frozen || latestResults is null || now >= nextEvaluation;
        // Native-size gray is made only for full passes, because the carried path never reads it.
        Read(bgra, full ? nativeGray : null, smallBgra, new Size(smallWidth, smallHeight));
        Cv2.CvtColor(smallBgra, smallBgr, ColorConversionCodes.BGRA2BGR);
        Cv2.CvtColor(smallBgra, smallGray, ColorConversionCodes.BGRA2GRAY);
        SceneChanged = false;
        if (!frozen)
        {
            // The temporal state is fed on every live pass, including carried ones, using the mask
            // from the previous full evaluation.
            temporal.Observe(smallGray, smallBgr, frame.Timestamp, frame.Sequence, width, height, GraphicsMask);
            // A cut starts a new shot: its focus history is dropped and it is evaluated at once.
            if (temporal.SceneChanged) { SceneChanged = full = true; focusHistory.Clear(); focusSamples.Clear(); }
        }
        // The carried path reuses the cached array and replaces only the Steadiness slot with a
        // fresh motion reading.
        if (!full)
        {
            FullEvaluation = false;
            var reading = temporal.MotionReading();
            // The array is cloned so that replacing Steadiness leaves latestResults unchanged.
            var carried = (ShotResult[])latestResults!.Clone();
            carried[ShotChecks.SteadinessIndex] = ShotLocations.WithMotion(ShotChecks.Steadiness(reading.Shake, style), reading);
            return carried;
        }
        // The next full evaluation is scheduled one second from now, counted from this pass rather
        // than from the previous schedule.
        FullEvaluation = true;
        nextEvaluation = now + TimeSpan.FromSeconds(1);
        // Exclusions are the auto-detected graphics areas found on the small frame plus every
        // manual rectangle.
        var excluded = (autoGraphics ? ShotGraphicsDetection.Detect(smallBgra) : [])
            .Concat(manualExclusions.Select(rectangle => ShotGraphicsMask.Rectangle(rectangle))).ToList();
        var mask = new ShotGraphicsMask(excluded);
        // Faces that the graphics mask does not allow are dropped before any face measurement.
        var faces = detector.Detect(frame).Where(face => mask.AllowsFace(face, width, height)).ToArray();
        // A detector cut clears the focus evidence just like a temporal cut; this pass is already
        // full.
        if (!frozen && detector.ShotChanged) { SceneChanged = true; focusHistory.Clear(); focusSamples.Clear(); }
        // A supplied camera region wins; auto-detection runs only without one and uses the faces
        // already kept.
        CameraRegion = cameraRegion ?? (autoCamera ? ShotCameraRegion.Detect(smallBgra, faces, width, height) : null);
        // Outside the camera picture counts as graphics for every measurement below.
        if (CameraRegion is { } camera)
        {
            // The mask is rebuilt with the areas outside the camera picture, and faces are
            // filtered again against it.
            mask = new ShotGraphicsMask([.. excluded, .. ShotCameraRegion.Outside(camera)]);
            faces = faces.Where(face => mask.AllowsFace(face, width, height)).ToArray();
        }
        // The temporal comparison only holds over one included area.
        if (!mask.SamePixels(GraphicsMask)) temporal.Reset();
        // Stored only after the pixel comparison with the old mask, which resets the temporal
        // tracker when the included area changes.
        GraphicsMask = mask;
        ShotSubjectSegmentation? subject = null;
        // Regions with an Error are ignored, and an ArgumentException from ShotSubjectSegmentation
        // also leaves subject null.
        if ((frozen ? readSubject(frame) : readLiveSubject(frame)) is { Error: null } regions)
            try { subject = new ShotSubjectSegmentation(regions, width, height); } catch (ArgumentException) { }
        UsedSubjectSegmentation = subject is not null;
        // subject may be null here despite the null-forgiving operator.
        var quality = ShotQualityChecks.Measure(nativeGray, smallGray, faces, width, height, mask, subject!);
        var (subjectSeparation, separationMasks) = subject?.Separation(frame, faces, mask) ?? (null, []);
        // Separation is replaced with the subject-based value only when segmentation succeeded.
        if (subject is not null) quality = quality with { Separation = subjectSeparation };
        // Inclusion test in native pixel coordinates, shared by face and scene measurements.
        Func<int, int, bool> include = (x, y) => mask.Includes(x, y, width, height);
        var measurements = faces.Select(face => FacesAnalysis.Measure(frame, face, true, include)).ToArray();
        // Wide and Creative styles widen the first target pair from 20–80 to 10–90; the other four
        // values are the same for every style.
        var targets = style is ShotStyle.Wide or ShotStyle.Creative
            ? new FacesTargets(10, 90, 10, 45, 10, 55)
            : new FacesTargets(20, 80, 10, 45, 10, 55);
        var guidance = FacesAnalysis.QuickGuidance(measurements.OfType<FaceMeasurements>().ToArray(), targets,
            FacesAnalysis.MeasureScene(frame, include));
        // Roll is read on the small gray image; rollLines holds the masked line runs used as
        // evidence.
        var roll = MeasureRoll(smallGray, mask, frame, out var rollLines);
        // Noise is read on native luma sampled without averaging, so the residual keeps its
        // per-pixel size; only the camera picture is read when there is one.
        var noiseRegion = CameraRegion ?? new Rect(0, 0, 1, 1);
        // The normalized region is scaled to native pixels with at least 3 per side, e.g. (0.1,
        // 0.1, 0.8, 0.8) on 1920x1080 gives x 192, y 108, 1536x864.
        var roi = new OpenCvSharp.Rect((int)(noiseRegion.X * width), (int)(noiseRegion.Y * height),
            Math.Max(3, (int)(noiseRegion.Width * width)), Math.Max(3, (int)(noiseRegion.Height * height)));
        // Clamped to the frame so the Mat view below stays inside nativeGray.
        roi = roi.Intersect(new OpenCvSharp.Rect(0, 0, width, height));
        // The sample is at most 640 wide with at least 3 rows, e.g. 1536x864 becomes 640x360.
        int noiseWidth = Math.Min(640, roi.Width), noiseHeight = Math.Max(3, roi.Height * noiseWidth / Math.Max(1, roi.Width));
        using var noiseMat = new Mat();
        // Nearest-neighbour sampling picks single pixels instead of averaging them, so noise is
        // not smoothed away.
        using (var crop = new Mat(nativeGray, roi))
            Cv2.Resize(crop, noiseMat, new Size(noiseWidth, noiseHeight), 0, 0, InterpolationFlags.Nearest);
        var noiseLuma = new byte[noiseWidth * noiseHeight];
        noiseMat.GetArray(out byte[] read);
        read.CopyTo(noiseLuma, 0);
        // Each sample's centre is mapped back to native coordinates; 255 marks a pixel inside the
        // mask and 0 a pixel outside.
        var noiseIncluded = new byte[noiseLuma.Length];
        for (int y = 0; y < noiseHeight; y++)
            for (int x = 0; x < noiseWidth; x++)
                noiseIncluded[y * noiseWidth + x] = mask.Includes(roi.X + (x + 0.5) * roi.Width / noiseWidth,
                    roi.Y + (y + 0.5) * roi.Height / noiseHeight, width, height) ? (byte)255 : (byte)0;
        // Focus hunting: the softest face's detail peaks above 80 and falls under 40% of that peak
        // within the last five evaluations, the same swing FocusChanges marks per patch.
        if (!frozen && quality.Focus is { } focus)
        {
            // Only live passes add focus values; the queue is then trimmed to the five newest.
            focusHistory.Enqueue(focus);
            while (focusHistory.Count > 5) focusHistory.Dequeue();
        }
        // Needs at least three values: for [100, 90, 35] the peak is 100, which is above 80, and
        // 35 is below 40, so the result is hunting.
        bool hunting = focusHistory.Count >= 3 && focusHistory.Max() > 80 && focusHistory.Min() < focusHistory.Max() * 0.4;
        // Frozen frames get only the motion reading, since no temporal history is kept while
        // frozen.
        var context = new ShotContext(frame, faces, guidance, roll, ShotChecks.EstimateNoise(noiseLuma, noiseWidth, noiseHeight, noiseIncluded),
            style, quality, frozen ? temporal.MotionReading() : temporal.Reading(), hunting, CameraRegion)
        {
            RollLines = rollLines,
            Mask = mask,
            NoiseRegion = noiseRegion,
            Subject = subject!,
            Skin = subject?.MeasureSkin(frame, mask, style)!,
            SubjectSeparation = separationMasks,
            Pose = readPose(frame, frozen),
            Frozen = frozen,
        };
        // Spatial evidence uses the full-resolution gray image, the small gray image and the
        // unaveraged noise sample.
        var evidence = ShotSpatialEvidence.Measure(context, nativeGray, smallGray, measurements, noiseLuma, noiseIncluded, noiseWidth, noiseHeight);
        if (!frozen)
        {
            // The focus scores are copied into a new array before queuing, and the queue keeps the
            // five newest.
            focusSamples.Enqueue([.. evidence.FocusScores]);
            while (focusSamples.Count > 5) focusSamples.Dequeue();
        }
        // The record is rebuilt with evidence and focus changes, which depend on the context built
        // above.
        context = context with { Evidence = evidence, FocusChanges = ShotSpatialEvidence.FocusChanges(focusSamples) };
        latestResults = ShotChecks.All.Select(check => check.Evaluate(context)).ToArray();
        // Callers get a copy of the array, so editing its slots does not touch the cache used by
        // carried passes.
        return (ShotResult[])latestResults.Clone();
    }

    // Converts the BGRA picture to native-size gray (when asked) and a small BGRA copy.
    private static unsafe void Read(VideoFrame bgra, Mat? nativeGray, Mat small, Size size)
    {
        // The Mat wraps the pinned pixel buffer with its row stride and does not copy it, so both
        // conversions must finish inside the fixed block.
        fixed (byte* pixels = &bgra.Pixels.GetPinnableReference())
        using (var source = Mat.FromPixelData(bgra.Height, bgra.Width, MatType.CV_8UC4, (IntPtr)pixels, bgra.RowBytes))
        {
            if (nativeGray is not null) Cv2.CvtColor(source, nativeGray, ColorConversionCodes.BGRA2GRAY);
            // Area interpolation averages source pixels when shrinking to the small size.
            Cv2.Resize(source, small, size, 0, 0, InterpolationFlags.Area);
        }
    }

    /// <summary>Camera roll in degrees from straight scene lines outside the
    /// graphics mask. Consensus-filtered; null when there is no dominant
    /// line family.</summary>
    internal static double? MeasureRoll(
        Mat gray, ShotGraphicsMask mask, VideoFrame frame) =>
        MeasureRoll(gray, mask, frame, out _);

    /// <summary>
    /// Candidates must be sorted by angle. A window narrower than 6 degrees slides over them, and
    /// the band of at least three lines with the largest length sum wins. It is accepted only if it
    /// holds at least 60% of all length. Example: angles -1, 0, 1, 15 with length 10 each give
    /// first 0, count 3, 30 of 40.
    /// </summary>
    internal static bool TryRollConsensus(
        IReadOnlyList<(double Angle, double Length)> candidates,
        out int first, out int count)
    {
        first = count = 0;
        double total = candidates.Sum(item => item.Length);
        double best = 0;
        int i = 0;
        double sum = 0;
        for (int j = 0; j < candidates.Count; j++)
        {
            while (candidates[j].Angle - candidates[i].Angle >= 6) sum -= candidates[i++].Length;
            sum += candidates[j].Length;
            if (j - i + 1 >= 3 && sum > best) (best, first, count) = (sum, i, j - i + 1);
        }
        return count >= 3 && best >= total * 0.6 && total > 0;
    }

    /// <summary>
    /// Each line becomes x = X + Slope·y around the frame centre, with x scaled by the display
    /// aspect. Lines meeting at a common point have a Slope that is linear in X. Line pairs at
    /// least 0.2·aspect apart propose such a relation, and lines within 1.5 degrees of it are
    /// inliers. The heaviest inlier set needs at least 60% of total length. It must also straddle
    /// the centre and span 0.25·aspect. A weighted least-squares refit follows, and the roll is the
    /// negated fitted angle at the centre. It is rejected when the fan spans under 2 degrees or the
    /// roll reaches 12 degrees.
    /// </summary>
    internal static bool TryPerspectiveRoll(
        IReadOnlyList<ShotLine> lines, double aspect,
        out double roll, out int[] inliers)
    {
        roll = 0;
        inliers = [];
        if (lines.Count < 3) return false;
        var samples = lines.Select(line =>
        {
            double dx = (line.End.X - line.Start.X) * aspect;
            double dy = line.End.Y - line.Start.Y;
            // dy is never zero here because callers pass only lines taller than they are wide.
            double slope = dx / dy;
            double x = ((line.Start.X + line.End.X) / 2 - 0.5) * aspect;
            double y = (line.Start.Y + line.End.Y) / 2 - 0.5;
            return (X: x - slope * y, Slope: slope,
                Length: Math.Sqrt(dx * dx + dy * dy));
        }).ToArray();
        double mass = 0;
        int[] best = [];
        for (int a = 0; a < samples.Length; a++)
            for (int b = a + 1; b < samples.Length; b++)
            {
                double run = samples[b].X - samples[a].X;
                if (Math.Abs(run) < aspect * 0.2) continue;
                double slope = (samples[b].Slope - samples[a].Slope) / run;
                double intercept = samples[a].Slope - slope * samples[a].X;
                var delimiting = Enumerable.Range(0, samples.Length)
                    .Where(index => Math.Abs(Math.Atan(samples[index].Slope) -
                        Math.Atan(slope * samples[index].X + intercept)) *
                        180 / Math.PI < 1.5)
                    .ToArray();
                double total = delimiting.Sum(index => samples[index].Length);
                if (delimiting.Length >= 3 && total > mass)
                    (mass, best) = (total, delimiting);
            }
        if (mass < samples.Sum(sample => sample.Length) * 0.6 || best.Length < 3)
            return false;
        double left = best.Min(index => samples[index].X);
        double right = best.Max(index => samples[index].X);
        if (left > 0 || right < 0 || right - left < aspect * 0.25) return false;
        double moment00 = best.Sum(index => samples[index].Length);
        double meanX = best.Sum(index => samples[index].Length * samples[index].X) / moment00;
        double meanSlope = best.Sum(index => samples[index].Length * samples[index].Slope) / moment00;
        double variance = best.Sum(index => samples[index].Length *
            Math.Pow(samples[index].X - meanX, 2));
        double covariance = best.Sum(index => samples[index].Length *
            (samples[index].X - meanX) *
            (samples[index].Slope - meanSlope)) / variance;
        double fittedIntercept = meanSlope - covariance * meanX;
        double centerAngle = Math.Atan(fittedIntercept) * 180 / Math.PI;
        double spanAngle = Math.Abs(Math.Atan(covariance * right + fittedIntercept) -
            Math.Atan(covariance * left + fittedIntercept)) * 180 / Math.PI;
        if (spanAngle < 2) return false;
        roll = -centerAngle;
        if (!double.IsFinite(roll) || Math.Abs(roll) >= 12) return false;
        inliers = best;
        return true;
    }

    /// <summary>
    /// Edges outside the eroded mask are removed so mask borders do not produce lines. Perspective
    /// verticals are tried first. Otherwise near-level lines go through TryRollConsensus and a
    /// length-weighted median. Evidence is then clipped to the runs inside the mask.
    /// </summary>
    internal static double? MeasureRoll(
        Mat gray, ShotGraphicsMask mask, VideoFrame frame, out ShotLine[] evidence)
    {
        evidence = [];
        using var edges = new Mat();
        Cv2.Canny(gray, edges, 60, 140);
        using var searchMask = mask.CreateIncluded(gray.Width, gray.Height);
        // Two erosions pull the mask edge inward, so edges along graphics borders are dropped.
        Cv2.Erode(searchMask, searchMask, null, iterations: 2);
        Cv2.BitwiseAnd(edges, searchMask, edges);
        // Hough settings scale with width relative to 192 pixels; at 640 wide the vote threshold
        // is 66, the minimum length about 83 and the gap about 27.
        double scale = gray.Width / 192.0;
        var attempts = Cv2.HoughLinesP(
            edges, 1, Math.PI / 720, Math.Max(15, (int)(20 * scale)), 25 * scale, 8 * scale)
            .Select(line =>
            {
                double pixelSlope = (line.P2.Y - line.P1.Y) *
                    (double)frame.Height / gray.Height;
                double squareAspect = (line.P2.X - line.P1.X) * frame.Width *
                    frame.PixelAspectRatio / gray.Width;
                double angle = Math.Atan2(pixelSlope, squareAspect) * 180 / Math.PI;
                // Angles are measured in display geometry and folded into [-45, 45), so a line at
                // 88 degrees becomes -2 and vertical and horizontal lines read alike.
                return (Line: line, Angle: ((angle + 225) % 90) - 45);
            })
            // A 4:3 camera rotated 12 degrees has almost vertical camera
            // lines, whose clipped segment angle can remain 10-13 degrees in
            // either direction. General scene lines must fail this floor.
            .Where(item => Math.Abs(item.Angle) < 20)
            .OrderBy(item => item.Angle)
            .ToArray();
        // Near-vertical lines are those taller than wide in small-image pixels; the 80 tallest are
        // normalized for the perspective fit.
        var verticals = attempts.Select(item => item.Line)
            .Where(line => Math.Abs(line.P2.Y - line.P1.Y) > Math.Abs(line.P2.X - line.P1.X))
            .OrderByDescending(line => Math.Abs(line.P2.Y - line.P1.Y))
            .Take(80)
            .Select(item => new ShotLine(
                new Point((double)item.P1.X / gray.Width,
                    (double)item.P1.Y / gray.Height),
                new Point((double)item.P2.X / gray.Width,
                    (double)item.P2.Y / gray.Height),
                false, false, false))
            .ToArray();
        // The aspect passed in is the display width over height, including the pixel aspect ratio.
        if (TryPerspectiveRoll(verticals, frame.Width * frame.PixelAspectRatio / frame.Height,
            out double roll, out var inliers))
        {
            // On success only the inlier lines are kept as attempts, each tagged with the fitted
            // roll.
            evidence = inliers.Select(index => verticals[index]).ToArray();
            attempts = evidence.Select(line => (new LineSegmentPoint(
                    new OpenCvSharp.Point((int)Math.Round(line.Start.X * gray.Width),
                        (int)Math.Round(line.Start.Y * gray.Height)),
                    new OpenCvSharp.Point((int)Math.Round(line.End.X * gray.Width),
                        (int)Math.Round(line.End.Y * gray.Height))), roll)).ToArray();
        }
        else
        {
            // Horizontal rotation keeps horizontal camera lines nearly level
            // even under perspective. Vertical lines are non-parallel and are
            // therefore no longer a valid rectangle-roll cue.
            attempts = attempts.Where(item => Math.Abs(item.Angle) < 12).ToArray();
            // Lengths are in small-image pixels, so longer lines weigh more in the consensus.
            var lengths = attempts.Select(item => (
                Angle: item.Angle,
                Length: Math.Sqrt(Math.Pow(item.Line.P2.X - item.Line.P1.X, 2) +
                    Math.Pow(item.Line.P2.Y - item.Line.P1.Y, 2)))).ToArray();
            // No consensus band means no dominant line family, and the result is null.
            if (!TryRollConsensus(lengths, out int first, out int count)) return null;
            attempts = attempts.Skip(first).Take(count).ToArray();
            // Length-weighted median over the band: angles -1, 0, 1 with lengths 10, 40, 10 give
            // mass 60, and half passes 30 at index 1, so roll is 0.
            double mass = lengths.Skip(first).Take(count).Sum(item => item.Length), half = 0;
            roll = attempts[0].Angle;
            for (int i = 0; i < count; i++)
            {
                half += lengths[first + i].Length;
                if (half >= mass / 2) { roll = attempts[i].Angle; break; }
            }
        }
        // Each kept line is walked one pixel step at a time along its longer axis and split into
        // runs inside the mask; single-point runs are dropped.
        var kept = new List<ShotLine>();
        foreach (var (line, _) in attempts)
        {
            int steps = Math.Max(Math.Abs(line.P2.X - line.P1.X), Math.Abs(line.P2.Y - line.P1.Y));
            Point? runStart = null;
            Point end = default;
            for (int step = 0; step <= steps; step++)
            {
                double x = line.P1.X + (line.P2.X - line.P1.X) * step / (double)steps;
                double y = line.P1.Y + (line.P2.Y - line.P1.Y) * step / (double)steps;
                if (mask.Includes(x, y, gray.Width, gray.Height))
                {
                    end = new Point(x / gray.Width, y / gray.Height);
                    runStart ??= end;
                }
                else if (runStart is { } start)
                {
                    if (start != end) kept.Add(new ShotLine(start, end, false, false, false));
                    runStart = null;
                }
            }
            if (runStart is { } tail && tail != end) kept.Add(new ShotLine(tail, end, false, false, false));
        }
        // This replaces any inlier evidence set in the perspective branch with the masked runs.
        evidence = kept.ToArray();
        return roll;
    }

    public void Dispose()
    {
        // Exchange makes repeated or concurrent Dispose calls release the detector and temporal
        // state only once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        detector.Dispose();
        temporal.Dispose();
    }
}
