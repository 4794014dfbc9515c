/*
 * Builds image-space evidence masks for one analysed frame and returns them as a
 * ShotSpatialEvidence. It scans the whole frame on a coarse grid for clipped, crushed and
 * low-saturation pixels. It then walks each face box on two grids to mark skin exposure, lighting
 * and surface cells, and scores Laplacian detail in blocks for faces that carry a focus value.
 * Later passes mark background cells outside face boxes and isolated noisy pixels. Data from the
 * context's skin and subject analysis is merged in when present. FocusChanges reads histories of
 * the stored focus samples to find blocks whose detail swung sharply, and the helpers map pixels
 * to luma percentages, mask membership and 0–1 coordinates.
 */
using System.Windows;
using BroadcastMonitor.Core;
using OpenCvSharp;
using Rect = System.Windows.Rect;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Immutable bundle of mask lists; every property defaults to an empty collection, so readers of
/// any list that Measure leaves unset get an empty list rather than null.
/// </summary>
internal sealed class ShotSpatialEvidence
{
    /// <summary>
    /// Whole-frame clipped or crushed cells plus per-face skin exposure masks, followed by the
    /// context's skin exposure masks when those exist.
    /// </summary>
    internal IReadOnlyList<ShotMask> Exposure { get; init; } =
        [];
    /// <summary>
    /// The context's WithinGuide masks when skin data exists, otherwise per-face cells whose luma
    /// sits inside the style's ideal band.
    /// </summary>
    internal IReadOnlyList<ShotMask> ExposureSamples { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> FocusSamples { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> LightingSamples { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> ColorSamples { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> Lighting { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> Color { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> Separation { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> Focus { get; init; } =
        [];
    /// <summary>
    /// One entry per face that had a focus value, holding its block grid of detail scores;
    /// FocusChanges compares these across frames.
    /// </summary>
    internal IReadOnlyList<ShotFocusSample> FocusScores { get; init; } =
        [];
    internal IReadOnlyList<ShotMask> Noise { get; init; } =
        [];
    /// <summary>
    /// Two short normalised lines per eye, one horizontal and one vertical, forming a cross.
    /// </summary>
    internal IReadOnlyList<ShotLine> Eyes { get; init; } =
        [];

    /// <summary>
    /// nativeGray is read at frame pixel coordinates, so it must match the frame's size;
    /// measurements is indexed in step with c.Faces; noiseLuma and noiseIncluded are row-major
    /// arrays of noiseWidth × noiseHeight laid over c.NoiseRegion.
    /// </summary>
    internal static ShotSpatialEvidence Measure(
        ShotContext c,
        Mat nativeGray,
        Mat smallGray,
        FaceMeasurements?[] measurements,
        byte[] noiseLuma, byte[] noiseIncluded,
        int noiseWidth, int noiseHeight)
    {
        var broad = new List<ShotMask>();
        var lighting = new List<ShotMask>();
        var color = new List<ShotMask>();
        var separation = new List<ShotMask>();
        var focus = new List<ShotMask>();
        var focusScores = new List<ShotFocusSample>();
        var eyes = new List<ShotLine>();
        var noise = new List<ShotMask>();
        var lightingSamples = new List<ShotMask>();
        var colorSamples = new List<ShotMask>();
        var exposureSamples = new List<ShotMask>();
        var focusSamples = new List<ShotMask>();
        var transform = LuminanceTransform.For(c.Frame, false);
        // The coarse grid has at most 128 × 72 cells, and each cell samples the frame pixel at its
        // centre: on a 1920-wide frame, cell 0 reads x = (int)(0.5 × 1920 / 128) = 7.
        var broadWidth = Math.Min(128, c.Frame.Width);
        var broadHeight = Math.Min(72, c.Frame.Height);
        var clippedOrCrushed = new ShotMaskBuilder(new Rect(0, 0, 1, 1),
            broadWidth, broadHeight);
        var limitedColour = new ShotMaskBuilder(new Rect(0, 0, 1, 1),
            broadWidth, broadHeight);
        for (var y = 0; y < broadHeight; y++)
        {
            for (var x = 0; x < broadWidth; x++)
            {
                var pixelX = (int)((x + 0.5) * c.Frame.Width / broadWidth);
                var pixelY = (int)((y + 0.5) * c.Frame.Height / broadHeight);
                if (!Includes(c, pixelX, pixelY))
                    continue;
                ReadNative(c.Frame, transform, pixelX, pixelY,
                    out var luma, out var red, out var green, out var blue);
                // Luma from ReadNative is a percentage, so ≥ 98 or ≤ 2 means near white or near
                // black. It only counts when exposure guidance is set and is not Okay.
                if (c.Guidance.Exposure != FaceAdjustment.Okay &&
                    c.Guidance.Exposure != default &&
                    (luma >= 98 || luma <= 2))
                    clippedOrCrushed.Set(x, y);
                var high = Math.Max(red, Math.Max(green, blue));
                var low = Math.Min(red, Math.Min(green, blue));
                // Marks mid-tone (35–90 %), unsaturated pixels: no channel at zero, the brightest
                // channel below 98 % of full scale, and (high − low) / high ≤ 0.25. For example,
                // RGB 200/180/170 gives 30/200 = 0.15. Because low > 0, high is never zero in the
                // division.
                if (luma >= 35 && luma <= 90 && low > 0 &&
                    high < transform.Scale * 0.98 &&
                    (high - low) / (double)high <= 0.25)
                    limitedColour.Set(x, y);
            }
        }
        Add(broad, clippedOrCrushed.Build());
        // The low-saturation mask always feeds ColorSamples but joins Color only when temperature
        // guidance is not Okay.
        var lowContrast = limitedColour.Build();
        Add(colorSamples, lowContrast);
        if (c.Guidance.Temperature != FaceAdjustment.Okay)
            Add(color, lowContrast);
        for (var index = 0; index < c.Faces.Length; index++)
        {
            var face = c.Faces[index];
            var qualities = c.Quality.Faces;
            // ElementAtOrDefault yields null when the quality or measurement arrays are shorter
            // than Faces, and later checks treat null as absent data.
            var quality = qualities.ElementAtOrDefault(index);
            var measured = measurements.ElementAtOrDefault(index);
            // The face box is clipped to the frame, and faces with less than one pixel of overlap
            // on a side are skipped entirely.
            var faceBounds = Rect.Intersect(face.Bounds,
                new Rect(0, 0, c.Frame.Width, c.Frame.Height));
            if (faceBounds.IsEmpty || faceBounds.Width < 1 ||
                faceBounds.Height < 1)
                continue;
            // The step gives about 70 cells across the shorter side. A 350 × 420 face gets step 5,
            // 70 columns and 84 rows.
            var faceStep = Math.Max(1, (int)(Math.Min(faceBounds.Width,
                faceBounds.Height) / 70));
            var faceColumns = Math.Max(1,
                (int)Math.Ceiling(faceBounds.Width / faceStep));
            var faceRows = Math.Max(1,
                (int)Math.Ceiling(faceBounds.Height / faceStep));
            var skinExposure = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                faceColumns, faceRows);
            var skinLighting = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                faceColumns, faceRows);
            var identityExposure = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                faceColumns, faceRows);
            var identityLighting = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                faceColumns, faceRows);
            // Wide and creative shots accept luma from 10 to 90 %; other styles accept 20 to 80 %.
            var ideal = c.Style == ShotStyle.Wide ||
                c.Style == ShotStyle.Creative ? 10d : 20;
            var idealHigh = c.Style == ShotStyle.Wide ||
                c.Style == ShotStyle.Creative ? 90d : 80;
            for (var row = 0; row < faceRows; row++)
            for (var column = 0; column < faceColumns; column++)
            {
                // Each cell samples the top-left pixel of its step, clamped so that rounding never
                // leaves the frame.
                var x = Math.Clamp(
                    (int)faceBounds.X + column * faceStep,
                    0, c.Frame.Width - 1);
                var y = Math.Clamp(
                    (int)faceBounds.Y + row * faceStep,
                    0, c.Frame.Height - 1);
                var region = FacesAnalysis.SkinRegion(face, x, y);
                // These per-pixel identity checks run only without a subject mask, when a
                // measurement exists, and when the pixel's skin region overlaps the measured
                // selected regions.
                if (c.Subject == null && measured != null &&
                    (region & measured.SelectedRegions) != 0 &&
                    Includes(c, x, y))
                {
                    ReadNative(c.Frame, transform, x, y,
                        out var selectedLuma,
                        out _, out _, out _);
                    if (selectedLuma >= ideal && selectedLuma <= idealHigh)
                        identityExposure.Set(column, row);
                    if (selectedLuma >= 2 && selectedLuma <= 98)
                        identityLighting.Set(column, row);
                    // && binds tighter than ||, so there are three alternatives: the face median
                    // is dark and this pixel is dark; the median is bright and the pixel is
                    // bright; or the face's high value exceeds 95 and the pixel does too.
                    if (measured.Exposure.Median < ideal &&
                        selectedLuma < ideal ||
                        measured.Exposure.Median > idealHigh &&
                        selectedLuma > idealHigh ||
                        measured.Exposure.High > 95 &&
                        selectedLuma > 95)
                        skinExposure.Set(column, row);
                    if (c.Guidance.WhiteBalance != FaceAdjustment.Okay ||
                        c.Guidance.Temperature != FaceAdjustment.Okay)
                    {
                        if (selectedLuma >= 2 && selectedLuma <= 98)
                            skinLighting.Set(column, row);
                    }
                }
            }
            Add(broad, skinExposure.Build());
            Add(color, skinLighting.Build());
            Add(exposureSamples, identityExposure.Build());
            Add(colorSamples, identityLighting.Build());
            // The second grid uses the unclipped face size divided by 160, so it is finer than the
            // exposure grid. A 350 × 420 face gets step 2 and, if unclipped, 175 × 210 cells.
            var sampleStep = Math.Max(1,
                (int)(Math.Max(face.Bounds.Width, face.Bounds.Height) / 160));
            var sampleColumns = Math.Max(1,
                (int)Math.Ceiling(faceBounds.Width / sampleStep));
            var sampleRows = Math.Max(1,
                (int)Math.Ceiling(faceBounds.Height / sampleStep));
            var faceClip = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                sampleColumns, sampleRows);
            var faceRegions = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                sampleColumns, sampleRows);
            var selectedSurface = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                sampleColumns, sampleRows);
            for (var row = 0; row < sampleRows; row++)
            for (var column = 0; column < sampleColumns; column++)
            {
                var x = Math.Clamp(
                    (int)faceBounds.X + column * sampleStep,
                    0, c.Frame.Width - 1);
                var y = Math.Clamp(
                    (int)faceBounds.Y + row * sampleStep,
                    0, c.Frame.Height - 1);
                var region = FacesAnalysis.SkinRegion(face, x, y);
                // Cells are skipped when they are not skin, are excluded by the mask, or lie
                // outside the subject's face when a subject exists.
                if (region == FaceSkinRegion.None || !Includes(c, x, y) ||
                    !(c.Subject == null || c.Subject.IsFace(x, y)))
                    continue;
                // The raw grey byte (0–255) is used here, unlike the percentage luma above, which
                // is why the clip test below compares against 248.
                var luma = nativeGray.At<byte>(y, x);
                selectedSurface.Set(column, row);
                if (quality?.LightingDifference is double &&
                    (region & FaceSkinRegion.Cheeks) != 0)
                    faceRegions.Set(column, row);
                // When the shot's overall face clip is at least 0.5, only pixels brighter than 248
                // on faces whose own clip is at least 0.5 are marked. Otherwise, cheek cells are
                // marked on faces whose lighting difference exceeds 20.
                if (c.Quality.FaceClipPercent >= 0.5 ?
                    quality != null && quality.ClipPercent >= 0.5 &&
                    luma > 248 :
                    quality?.LightingDifference is > 20 &&
                    (region & FaceSkinRegion.Cheeks) != 0)
                    faceClip.Set(column, row);
            }
            Add(lighting, faceClip.Build());
            Add(separation, selectedSurface.Build());
            Add(lightingSamples, faceRegions.Build());
            // Faces without a focus value skip both block scoring and the eye markers below.
            if (quality?.Focus is not double)
                continue;
            using var cropped = new Mat(nativeGray,
                new OpenCvSharp.Rect((int)faceBounds.X, (int)faceBounds.Y,
                    (int)faceBounds.Width, (int)faceBounds.Height));
            using var clickAnalysis = new Mat();
            // Area resampling only shrinks the crop so that neither side exceeds 256; smaller
            // crops keep their size.
            Cv2.Resize(cropped, clickAnalysis,
                new OpenCvSharp.Size(Math.Min(256, cropped.Width),
                    Math.Min(256, cropped.Height)),
                0, 0, InterpolationFlags.Area);
            using var detail = new Mat();
            // The Laplacian output is float so that negative responses survive for the detail
            // measure.
            Cv2.Laplacian(clickAnalysis, detail, MatType.CV_32F, 1, 1, 0,
                BorderTypes.Reflect101);
            using var subjectDetail = c.Subject == null ? null :
                ShotQualityChecks.FocusMask(faceBounds,
                    clickAnalysis.Width, clickAnalysis.Height,
                    c.Frame.Width, c.Frame.Height, c.Mask, c.Subject);
            // Blocks are roughly 16 pixels square. A 256 × 200 analysis image gives 16 × 12
            // blocks.
            var columns = Math.Max(1, clickAnalysis.Width / 16);
            var rows = Math.Max(1, clickAnalysis.Height / 16);
            var faceSoft = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                columns, rows);
            var identitySoft = new ShotMaskBuilder(NormalisedRect(c, faceBounds),
                columns, rows);
            var scores = new double[columns * rows];
            for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                // Edges are computed as k × size / count, so blocks tile the image exactly with
                // widths differing by at most one. With a width of 250 and 15 columns, block 0
                // spans 0–16 and block 1 spans 16–33.
                using var block = new Mat(detail, new OpenCvSharp.Rect(
                    column * clickAnalysis.Width / columns,
                    row * clickAnalysis.Height / rows,
                    (column + 1) * clickAnalysis.Width / columns -
                    column * clickAnalysis.Width / columns,
                    (row + 1) * clickAnalysis.Height / rows -
                    row * clickAnalysis.Height / rows));
                // The subject block uses the same origin and size, so its cells line up with the
                // detail block.
                using var subjectBlock = subjectDetail == null ? null :
                    new Mat(subjectDetail, new OpenCvSharp.Rect(
                        column * clickAnalysis.Width / columns,
                        row * clickAnalysis.Height / rows,
                        block.Width, block.Height));
                var score = ShotQualityChecks.Detail(
                    block, subjectBlock);
                // A null score is stored as NaN so that every block keeps its row-major slot.
                scores[row * columns + column] = score ?? double.NaN;
                // The same block is expressed in frame pixels so that it can be tested against the
                // shot mask and the subject's face.
                var patch = new Rect(
                    faceBounds.X + (double)column *
                        faceBounds.Width / columns,
                    faceBounds.Y + (double)row *
                        faceBounds.Height / rows,
                    faceBounds.Width / columns,
                    faceBounds.Height / rows);
                var withinFace = Includes(c, patch) &&
                    (c.Subject == null || c.Subject.IncludesFacePatch(patch));
                // A block is soft only when both the face's focus and its own score are below 35.
                // A null score fails both comparisons, so it marks neither mask.
                if (quality.Focus < 35 && score < 35 &&
                    withinFace)
                    faceSoft.Set(column, row);
                if (score >= 35 && withinFace)
                    identitySoft.Set(column, row);
            }
            Add(focus, faceSoft.Build());
            Add(focusSamples, identitySoft.Build());
            focusScores.Add(new ShotFocusSample(NormalisedRect(c, faceBounds),
                columns, rows, scores));
            // Eye crosses are drawn only for soft faces detected with at least 0.9 confidence, and
            // only for eyes inside the clipped box.
            if (quality.Focus < 35 && face.Confidence >= 0.9)
            {
                foreach (var point in new[] { face.EyeLeft, face.EyeRight })
                {
                    if (!faceBounds.Contains(point))
                        continue;
                    // The arm length is 3.5 % of the face width but at least 2 pixels, so a
                    // 400-pixel face gets 14-pixel arms on each side.
                    var reach = Math.Max(2, faceBounds.Width * 0.035);
                    eyes.Add(new ShotLine(
                        new(
                            (point.X - reach) / c.Frame.Width,
                            point.Y / c.Frame.Height),
                        new((point.X + reach) / c.Frame.Width,
                            point.Y / c.Frame.Height),
                        false, false, false));
                    eyes.Add(new ShotLine(
                        new(
                            point.X / c.Frame.Width,
                            (point.Y - reach) / c.Frame.Height),
                        new(point.X / c.Frame.Width,
                            (point.Y + reach) / c.Frame.Height),
                        false, false, false));
                }
            }
        }
        // The background mask uses smallGray's own resolution and excludes every cell inside any
        // face box scaled to that grid, edges included.
        var width = smallGray.Width;
        var height = smallGray.Height;
        var background = new ShotMaskBuilder(new Rect(0, 0, 1, 1),
            width, height);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // Integer scaling maps each small cell to the top-left frame pixel it covers.
            var pixelX = x * c.Frame.Width / smallGray.Width;
            var pixelY = y * c.Frame.Height / smallGray.Height;
            if (!Includes(c, pixelX, pixelY) ||
                c.Faces.Any(face => x >= (int)(face.Bounds.Left *
                    smallGray.Width / c.Frame.Width) &&
                    x <= (int)(face.Bounds.Right *
                    smallGray.Width / c.Frame.Width) &&
                    y >= (int)(face.Bounds.Top *
                    smallGray.Height / c.Frame.Height) &&
                    y <= (int)(face.Bounds.Bottom *
                    smallGray.Height / c.Frame.Height)))
                continue;
            background.Set(x, y);
        }
        // The background joins Separation only when the shot has a separation quality; with a
        // subject, the result uses the subject's separation instead.
        if (c.Quality.Separation != null)
            Add(separation, background.Build());
        var noiseSamples = new ShotMaskBuilder(c.NoiseRegion,
            noiseWidth, noiseHeight);
        // This pass runs only when the shot noise level exceeds 3. Border pixels are skipped
        // because each test reads all four neighbours.
        if (c.Noise > 3)
        {
            for (var y = 1; y < noiseHeight - 1; y++)
            for (var x = 1; x < noiseWidth - 1; x++)
            {
                var index = y * noiseWidth + x;
                if (noiseIncluded[index] == 0 ||
                    noiseIncluded[index - 1] == 0 ||
                    noiseIncluded[index + 1] == 0 ||
                    noiseIncluded[index - noiseWidth] == 0 ||
                    noiseIncluded[index + noiseWidth] == 0)
                    continue;
                var left = noiseLuma[index - 1];
                var right = noiseLuma[index + 1];
                var above = noiseLuma[index - noiseWidth];
                var below = noiseLuma[index + noiseWidth];
                // Range of the four neighbours; a small range means a locally flat area where
                // remaining variation is likely noise rather than texture.
                var neighbourhood = Math.Max(Math.Max(left, right),
                    Math.Max(above, below)) - Math.Min(Math.Min(left, right),
                    Math.Min(above, below));
                // The centre minus its neighbour mean, scaled by the fixed constant, estimates the
                // pixel's own deviation.
                var shortTermResidual = Math.Abs(
                    4 * noiseLuma[index] - left - right - above - below) /
                    4.0 / 0.754;
                // A pixel is kept if its area is flat (range ≤ 12), it is away from the extremes
                // (8–247), and its residual exceeds 3. For a centre of 100 with neighbours 96, 98,
                // 97 and 99, the range is 3 and the residual is 10 / 4 / 0.754 ≈ 3.32, so it is
                // marked.
                if (neighbourhood > 12 ||
                    noiseLuma[index] < 8 || noiseLuma[index] > 247 ||
                    shortTermResidual <= 3)
                    continue;
                noiseSamples.Set(x, y);
            }
        }
        Add(noise, noiseSamples.Build());
        // Exposure and Color append the skin analysis masks. Separation and ExposureSamples are
        // replaced outright by subject or skin data when present.
        return new ShotSpatialEvidence
        {
            Exposure = broad.Concat(c.Skin?.Exposure ?? []).ToArray(),
            Lighting = lighting.ToArray(),
            Color = color.Concat(c.Skin?.Color ?? []).ToArray(),
            Separation = c.Subject != null ?
                c.SubjectSeparation : [.. separation],
            Focus = [.. focus],
            FocusScores = [.. focusScores],
            Eyes = [.. eyes],
            Noise = [.. noise],
            ExposureSamples = c.Skin?.WithinGuide ?? [.. exposureSamples],
            FocusSamples = [.. focusSamples],
            LightingSamples = [.. lightingSamples],
            ColorSamples = colorSamples.Concat(c.Skin?.Color ?? []).ToArray()
        };
    }

    /// <summary>
    /// Needs at least three frames of history, with the last frame as reference. Each current face
    /// must be found as exactly one sample, with the same grid and bounds within 0.015, in at least
    /// three frames; frames with no match or several matches are ignored.
    /// </summary>
    internal static ShotMask[] FocusChanges(IEnumerable<ShotFocusSample[]> history)
    {
        var frames = history.ToArray();
        if (frames.Length < 3)
            return [];
        var masks = new List<ShotMask>();
        var current = frames[^1];
        for (var faceIndex = 0; faceIndex < current.Length; faceIndex++)
        {
            var sample = current[faceIndex];
            var tracked = frames.Select(frame =>
                frame.Where(candidate =>
                    candidate.Columns == sample.Columns &&
                    candidate.Rows == sample.Rows &&
                    Math.Abs(candidate.Bounds.X - sample.Bounds.X) < 0.015 &&
                    Math.Abs(candidate.Bounds.Y - sample.Bounds.Y) < 0.015 &&
                    Math.Abs(candidate.Bounds.Width -
                        sample.Bounds.Width) < 0.015 &&
                    Math.Abs(candidate.Bounds.Height -
                        sample.Bounds.Height) < 0.015).ToArray()).
                Where(matches => matches.Length == 1).
                Select(matches => matches[0]).ToArray();
            if (tracked.Length < 3)
                continue;
            var builder = new ShotMaskBuilder(sample.Bounds,
                sample.Columns, sample.Rows);
            // The index decodes as column = index % Columns and row = index / Columns, matching
            // how Measure stored the scores.
            for (var index = 0; index < sample.Detail.Length; index++)
            {
                var highest = tracked.Max(face =>
                    face.Detail[index]);
                var lowest = tracked.Min(face =>
                    face.Detail[index]);
                // A block is marked when its best detail exceeds 80 and its worst falls below 40 %
                // of that; for example, 90 and 30 qualify because 30 < 36.
                if (highest > 80 && lowest < highest * 0.4)
                    builder.Set(index % sample.Columns,
                        index / sample.Columns);
            }
            var mask = builder.Build();
            if (mask != null)
                masks.Add(mask);
        }
        return [.. masks];
    }

    /// <summary>
    /// Returns luma as a percentage of the transform's full scale, using BT.709 weights on the
    /// unclamped RGB read from row y.
    /// </summary>
    internal static void ReadNative(VideoFrame frame,
        LuminanceTransform transform, int x, int y,
        out double luma, out int r, out int g, out int b)
    {
        transform.ReadRgbUnclamped(frame,
            frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x,
            frame.PixelFormat, out r, out g, out b);
        luma = (0.2126 * r + 0.7152 * g + 0.0722 * b) * 100 / transform.Scale;
        // Packed YUV formats instead map the stored Y code through video range: 16–235 for 8-bit,
        // or 64–940 (scale 4) for V210. For example, 8-bit Y = 126 gives (126 − 16) × 100 / 219 ≈
        // 50.2. Values outside the range give results below 0 or above 100.
        if (frame.PixelFormat == VideoPixelFormat.Uyvy8 ||
            frame.PixelFormat == VideoPixelFormat.V210)
        {
            PackedYuvReader.Read(frame, x, y, out var y10, out _, out _, out _);
            var scale = frame.PixelFormat == VideoPixelFormat.V210 ? 4 : 1;
            luma = (y10 - 16.0 * scale) * 100 / (219.0 * scale);
        }
    }

    /// <summary>
    /// Null mask results are dropped so that the lists hold only built masks.
    /// </summary>
    private static void Add(List<ShotMask> target, ShotMask? mask)
    {
        if (mask != null)
            target.Add(mask);
    }

    /// <summary>
    /// Converts frame pixels to fractions of the frame, the coordinate space every mask uses.
    /// </summary>
    private static Rect NormalisedRect(ShotContext c, Rect r) => new(
        r.X / c.Frame.Width, r.Y / c.Frame.Height,
        r.Width / c.Frame.Width, r.Height / c.Frame.Height);

    /// <summary>
    /// Without a shot mask, every pixel counts as included.
    /// </summary>
    private static bool Includes(ShotContext c, int x, int y) =>
        c.Mask == null || c.Mask.Includes(
            x, y, c.Frame.Width, c.Frame.Height);

    /// <summary>
    /// The patch is mapped onto a 192 × 108 mask grid, rounding outward, and every covered cell
    /// must be included. On a 1920-wide frame, a patch spanning 960–1024 covers columns 96 to 102.
    /// </summary>
    private static bool Includes(ShotContext c, Rect patch)
    {
        if (c.Mask == null)
            return true;
        const int maskWidth = 192;
        const int maskHeight = 108;
        var left = (int)(patch.Left / c.Frame.Width * maskWidth);
        var top = (int)(patch.Top / c.Frame.Height * maskHeight);
        var right = (int)Math.Ceiling(
            patch.Right / c.Frame.Width * maskWidth);
        var bottom = (int)Math.Ceiling(
            patch.Bottom / c.Frame.Height * maskHeight);
        for (var y = top; y < bottom; y++)
        for (var x = left; x < right; x++)
            if (!c.Mask.Includes(x, y, maskWidth, maskHeight))
                return false;
        return true;
    }
}
