/*
 * Builds an immutable colour grade and bakes it into a CubeLut. The grade holds a global grade,
 * one adjustment curve per LutCurveKind, per-curve enable bits and an optional imported LUT. Every
 * With method returns the same instance when nothing changes, and otherwise a new one. Bake sends
 * each grid colour through GlobalStage.Evaluate, which applies white balance, contrast, gamma,
 * knees, hue, saturation and tone tints. Transform then adds curve offsets through ApplyOffsets.
 * When an imported LUT is set, the adjustment cube is sampled after it. The static preview helpers
 * build sample colours for the curve controls through the same ApplyOffsets path.
 */
using System;
using System.Linq;
using System.Numerics;

namespace BroadcastMonitor.Core;

/// <summary>Complete grade state: the global grade plus one adjustment curve per curve kind.</summary>
public sealed class LutBuilderGrade
{
    /// <summary>
    /// Holds a colour's hue, saturation and value after the global stage. Luma is kept apart from
    /// Value, so the curves keyed on luma read weighted brightness rather than the HSV maximum.
    /// </summary>
    internal readonly record struct CurveInput(float Hue, float Saturation, float Value, float Luma)
    {
        /// <summary>Optional value for channel-only mode: starts from its own full RGB source color, not from its greyscale HSV projection.</summary>
        internal Vector3? ChannelRgb { get; init; }

        /// <summary>
        /// The colour rebuilt from its HSV fields. Key uses it for the channel curves only when
        /// ChannelRgb is unset.
        /// </summary>
        internal Vector3 Rgb => Hsv(Hue, Saturation, Value);

        /// <summary>
        /// Channel curves read their own RGB component. Hue curves read Hue and the two saturation
        /// curves read Saturation. Every other kind, including LumaVsLuma, LumaVsHue and
        /// LumaVsSaturation, reads Luma.
        /// </summary>
        internal float Key(LutCurveKind kind) => kind switch
        {
            LutCurveKind.RedVsRed => (ChannelRgb ?? Rgb).X,
            LutCurveKind.GreenVsGreen => (ChannelRgb ?? Rgb).Y,
            LutCurveKind.BlueVsBlue => (ChannelRgb ?? Rgb).Z,
            _ => UsesHue(kind) ? Hue : UsesSaturation(kind) ? Saturation : Luma
        };

        /// <summary>Hue is meaningless when a colour has no saturation or is numerically black.</summary>
        internal bool HasVisibleHue(float minimumSaturation)
            => Saturation >= minimumSaturation && Value >= 0.01f;

        /// <summary>
        /// The hue distance wraps around the circle. For hue 0.99 and target 0.01 the raw distance
        /// is 0.98, and min(0.98, 0.02) = 0.02 ≤ 0.025, so it matches. A colour must also have
        /// saturation ≥ 0.05 and value ≥ 0.01 to match.
        /// </summary>
        internal bool Matches(LutCurveKind kind, float target)
        {
            if (UsesHue(kind))
            {
                var circularDistance = MathF.Abs(Hue - target);
                return HasVisibleHue(0.05f) && MathF.Min(circularDistance, 1 - circularDistance) <= 0.025f;
            }

            // Non-hue kinds match when their key lies within 0.035 of the target.
            return MathF.Abs(Key(kind) - target) <= 0.035f;
        }
    }

    /// <summary>
    /// Points per axis of the baked adjustment cube, and the minimum size of a composed export.
    /// </summary>
    public const int CubeSize = 33;

    private readonly LutAdjustmentCurve[] curves;
    /// <summary>
    /// Bit n set means the curve whose kind has integer value n is disabled. 0 means every curve is
    /// enabled.
    /// </summary>
    private readonly uint disabledCurves;

    public LutGlobalGrade Global { get; }
    public bool GlobalEnabled { get; }
    public CubeLut? OriginalLut { get; }
    /// <summary>
    /// True only when there is no imported LUT and nothing in the grade would change a colour.
    /// </summary>
    public bool IsIdentity => OriginalLut is null && !HasAdjustments;

    public bool HasAdjustments
    {
        get
        {
            // The global grade counts only while enabled and when it differs from a default
            // LutGlobalGrade. A curve counts only when it is enabled and not flat, so a shaped but
            // disabled curve adds nothing.
            if (GlobalEnabled && Global != new LutGlobalGrade()) return true;
            for (var i = 0; i < curves.Length; i++)
                if (IsCurveEnabled((LutCurveKind)i) && !curves[i].IsFlat) return true;
            return false;
        }
    }

    /// <summary>
    /// Creates one curve per kind in GetValues order. Curve indexes this array by (int)kind, so the
    /// enum values must run 0..n-1 in that order.
    /// </summary>
    public LutBuilderGrade()
        : this(new(), Enum.GetValues<LutCurveKind>().Select(kind => new LutAdjustmentCurve(UsesHue(kind))).ToArray(), true, 0)
    { }

    private LutBuilderGrade(LutGlobalGrade global, LutAdjustmentCurve[] curves, bool globalEnabled, uint disabledCurves, CubeLut? originalLut = null)
    {
        Global = global;
        this.curves = curves;
        GlobalEnabled = globalEnabled;
        this.disabledCurves = disabledCurves;
        OriginalLut = originalLut;
    }

    public static bool UsesHue(LutCurveKind kind) => kind is LutCurveKind.HueVsHue or LutCurveKind.HueVsSaturation or LutCurveKind.HueVsLuma;
    public static bool UsesChannel(LutCurveKind kind) => kind is LutCurveKind.RedVsRed or LutCurveKind.GreenVsGreen or LutCurveKind.BlueVsBlue;
    internal static bool UsesSaturation(LutCurveKind kind) => kind is LutCurveKind.SaturationVsSaturation or LutCurveKind.SaturationVsLuma;
    public LutAdjustmentCurve Curve(LutCurveKind kind) => curves[(int)kind];
    public bool IsCurveEnabled(LutCurveKind kind) => (disabledCurves & (1u << (int)kind)) == 0;
    /// <summary>
    /// Compares by reference, so an equal but separately loaded LUT still yields a new grade.
    /// </summary>
    public LutBuilderGrade WithOriginalLut(CubeLut? lut) => ReferenceEquals(lut, OriginalLut) ? this : new(Global, curves, GlobalEnabled, disabledCurves, lut);
    public LutBuilderGrade WithGlobal(LutGlobalGrade global) => global == Global ? this : new(global, curves, GlobalEnabled, disabledCurves, OriginalLut);
    public LutBuilderGrade WithGlobalEnabled(bool enabled) => enabled == GlobalEnabled ? this : new(Global, curves, enabled, disabledCurves, OriginalLut);

    public LutBuilderGrade WithCurveEnabled(LutCurveKind kind, bool enabled)
    {
        var bit = 1u << (int)kind;
        // Enabling clears the kind's bit and disabling sets it. If the bit is already in that
        // state, the same instance is returned.
        var next = enabled ? disabledCurves & ~bit : disabledCurves | bit;
        return next == disabledCurves ? this : new(Global, curves, GlobalEnabled, next, OriginalLut);
    }

    public LutBuilderGrade WithCurve(LutCurveKind kind, LutAdjustmentCurve curve)
    {
        if (ReferenceEquals(curves[(int)kind], curve)) return this;
        // Copies the array rather than writing into it, because earlier grade instances share the
        // old array.
        var next = curves.ToArray();
        next[(int)kind] = curve;
        return new(Global, next, GlobalEnabled, disabledCurves, OriginalLut);
    }

    public CubeLut Bake()
    {
        var hasAdjustments = HasAdjustments;
        // With only an imported LUT and no adjustments, that LUT is returned as is, with no
        // resampling loss.
        if (!hasAdjustments && OriginalLut is not null) return OriginalLut;

        var stage = new GlobalStage(GlobalEnabled ? Global : new LutGlobalGrade());
        // Without adjustments this bakes an identity cube, which is returned directly when no
        // imported LUT is set.
        var adjustments = CubeLut.Bake("Color Grade / LUT Builder", CubeSize, rgb => hasAdjustments ? Transform(stage.Evaluate(rgb)) : rgb);

        var original = OriginalLut;
        if (original is null) return adjustments;

        // The adjustment cube is resampled over the imported LUT on a grid aligned to its points.
        var originalLevels = original.Size - 1;
        // Rounds the grid up to a whole number of steps per imported-LUT interval, so every
        // original point is also a grid point. Size 17 gives 16 levels, (32+15)/16 = 2, and 2·16+1
        // = 33. Size 10 gives 9 levels, 40/9 = 4, and 37.
        var originalAlignedSize = Math.Max(1, (CubeSize - 1 + originalLevels - 1) / originalLevels) * originalLevels + 1;
        // Samples the imported LUT first and then the adjustments, keeping the imported LUT's
        // domain.
        return CubeLut.Bake(adjustments.Name, originalAlignedSize, original.DomainMin, original.DomainMax, rgb => adjustments.Sample(original.Sample(rgb)));
    }

    /// <summary>Resample one requested-format grade over the transfer selected in the same Export dialog.</summary>
    public static CubeLut ComposeExport(CubeLut grade, CubeLut? baseLut)
    {
        ArgumentNullException.ThrowIfNull(grade);
        if (baseLut is null) return grade;

        var size = Math.Max(CubeSize, grade.Size);
        // The base transfer runs first and is clamped to 0..1 before the grade samples it. The
        // grid never drops below 33 points.
        return CubeLut.Bake(grade.Name, size, rgb => grade.Sample(Vector3.Clamp(baseLut.Sample(rgb), Vector3.Zero, Vector3.One)));
    }

    /// <summary>
    /// Rebuilds RGB from Value, not ChannelRgb, and applies only the LumaVsLuma offset, keyed by
    /// luma. The hue weight, saturation·20 capped at 1, limits how much a positive saturation delta
    /// can add to near-grey colours.
    /// </summary>
    internal Vector3 ChannelInput(CurveInput input)
        => ApplyOffsets(input.Hue, input.Saturation, input.Value, 0, 0, Offset(LutCurveKind.LumaVsLuma, input.Luma), MathF.Min(input.Saturation * 20, 1));

    private Vector3 Transform(CurveInput input)
    {
        var (hue, saturation, _, luma) = input;
        // Both hue offsets are averaged, so two curves each set to 0.2 turn the hue by 0.2, not
        // 0.4.
        var hueDelta = (Offset(LutCurveKind.HueVsHue, hue) + Offset(LutCurveKind.LumaVsHue, luma)) * 0.5f;
        // Reaches full weight at saturation 0.05. At 0.02 the weight is 0.4, which fades the
        // hue-keyed saturation and luma deltas on near-greys.
        var hueWeight = MathF.Min(saturation * 20, 1);
        var saturationDelta = Offset(LutCurveKind.HueVsSaturation, hue) * hueWeight
            + Offset(LutCurveKind.LumaVsSaturation, luma)
            + Offset(LutCurveKind.SaturationVsSaturation, saturation);
        var lumaDelta = Offset(LutCurveKind.HueVsLuma, hue) * hueWeight + Offset(LutCurveKind.SaturationVsLuma, saturation);

        // All selective deltas are read from the pre-curve colour. LumaVsLuma goes first, then the
        // channel curves act on its result and the outcome is clamped. The selective offsets come
        // last, on re-read HSV.
        var rgb = ChannelInput(input);
        rgb = Vector3.Clamp(
            rgb + new Vector3(Offset(LutCurveKind.RedVsRed, rgb.X), Offset(LutCurveKind.GreenVsGreen, rgb.Y), Offset(LutCurveKind.BlueVsBlue, rgb.Z)),
            Vector3.Zero, Vector3.One);
        return ApplySelectiveOffsets(rgb, hueDelta, saturationDelta, lumaDelta, hueWeight);
    }

    internal static Vector3 ApplySelectiveOffsets(Vector3 rgb, float hueDelta, float saturationDelta, float lumaDelta, float hueWeight)
    {
        // With all deltas zero the colour skips the HSV round trip and comes back unchanged.
        if (hueDelta == 0 && saturationDelta == 0 && lumaDelta == 0) return rgb;
        ReadHsv(rgb, out var hue, out var saturation, out var value);
        return ApplyOffsets(hue, saturation, value, hueDelta, saturationDelta, lumaDelta, hueWeight);
    }

    /// <summary>
    /// Turns a LutGlobalGrade into float constants once per bake. Evaluate then runs once per grid
    /// point.
    /// </summary>
    internal readonly struct GlobalStage
    {
        private readonly Vector3 whiteBalance;
        private readonly float contrast, exponent, hueShift, saturation, blackKnee, whiteKnee;
        private readonly ToneTints tints;

        internal GlobalStage(LutGlobalGrade global)
        {
            // Gains are powers of two. Temperature 1 with Tint 0 gives red ×2, green ×1 and blue
            // ×0.5. Tint 1 gives red and blue ×√2 and green ×0.5.
            whiteBalance = new(
                MathF.Pow(2, (float)(global.Temperature + 0.5 * global.Tint)),
                MathF.Pow(2, (float)-global.Tint),
                MathF.Pow(2, (float)(-global.Temperature + 0.5 * global.Tint)));
            blackKnee = (float)global.BlackKnee;
            whiteKnee = (float)global.WhiteKnee;
            contrast = (float)global.Contrast;
            // Gamma is inverted, so gamma 2 maps 0.25 to 0.5 and lifts the midtones.
            exponent = 1 / (float)global.Gamma;
            // Degrees to turns, the hue unit used throughout.
            hueShift = (float)(global.Hue / 360);
            saturation = (float)global.Saturation;
            tints = new(
                TintDirection(global.Shadows),
                TintDirection(global.Midtones),
                TintDirection(global.Highlights));
        }

        internal CurveInput Evaluate(Vector3 rgb)
        {
            // Contrast pivots on 0.5 after white balance. With contrast 2, 0.25 falls to 0 and
            // 0.75 rises to 1.
            rgb = Vector3.Clamp((rgb * whiteBalance - new Vector3(0.5f)) * contrast + new Vector3(0.5f), Vector3.Zero, Vector3.One);
            if (exponent != 1)
                rgb = new(MathF.Pow(rgb.X, exponent), MathF.Pow(rgb.Y, exponent), MathF.Pow(rgb.Z, exponent));
            if (blackKnee != 0 || whiteKnee != 0)
                rgb = new(Knee(rgb.X), Knee(rgb.Y), Knee(rgb.Z));

            ReadHsv(rgb, out var h, out var s, out var v);
            h = Wrap(h + hueShift);
            s = Math.Clamp(s * saturation, 0, 1);
            rgb = Hsv(h, s, v);
            // Luma comes from the colour after hue and saturation but before tints. The returned
            // luma therefore ignores the tint, while the HSV includes it.
            var luma = Vector3.Dot(rgb, LumaWeights);
            if (!tints.IsNeutral) ReadHsv(tints.Apply(rgb, luma), out h, out s, out v);
            return new(h, s, v, luma);
        }

        /// <summary>
        /// Lifts values below 0.25 by up to blackKnee/8, fading to nothing at 0.25. With blackKnee
        /// 1, 0 becomes 0.125 and 0.125 becomes 0.15625. Values above 0.75 are lowered the same
        /// way.
        /// </summary>
        private float Knee(float value) => value switch
        {
            < 0.25f => value + blackKnee * 0.125f * MathF.Pow(1 - 4 * value, 2),
            > 0.75f => value - whiteKnee * 0.125f * MathF.Pow(4 * value - 3, 2),
            _ => value
        };
    }

    private readonly record struct ToneTints(Vector3 Shadows, Vector3 Midtones, Vector3 Highlights)
    {
        /// <summary>
        /// Neutral only when all three tint vectors are zero.
        /// </summary>
        internal bool IsNeutral => this == default;

        internal Vector3 Apply(Vector3 rgb, float luma)
        {
            // The shadow mask is full at luma 0 and zero from 0.5 up. The highlight mask is the
            // mirror image, and midtones take the rest. At luma 0.25 the shadow mask is
            // smooth(0.5) = 0.5 and the midtone share is 0.5.
            var shadowMask = Smooth(Math.Clamp(1 - 2 * luma, 0, 1));
            var highlightMask = Smooth(Math.Clamp(2 * luma - 1, 0, 1));
            var shift = Shadows * shadowMask + Midtones * (1 - shadowMask - highlightMask) + Highlights * highlightMask;
            // One scalar keeps the colour's per-pixel hue/luma ordering intact.
            var headroom = MathF.Min(1, MathF.Min(Headroom(rgb.X, shift.X), MathF.Min(Headroom(rgb.Y, shift.Y), Headroom(rgb.Z, shift.Z))));
            return Vector3.Clamp(rgb + shift * headroom, Vector3.Zero, Vector3.One);
        }

        /// <summary>
        /// Smoothstep, with 0 and 1 fixed and a zero slope at both ends.
        /// </summary>
        private static float Smooth(float value) => value * value * (3 - 2 * value);
        private static float Headroom(float value, float shift)
            => shift > 0 ? (1 - value) / shift : shift < 0 ? -value / shift : 1;
    }

    private float Offset(LutCurveKind kind, float input)
    {
        var curve = Curve(kind);
        // A flat or disabled curve contributes exactly 0.
        return !curve.IsFlat && IsCurveEnabled(kind) ? (float)curve.Evaluate(input) : 0;
    }

    /// <summary>
    /// Keeps hue in [0, 1), so -0.1 becomes 0.9.
    /// </summary>
    private static float Wrap(float hue) => hue - MathF.Floor(hue);
    private static readonly Vector3 LumaWeights = new(0.2126f, 0.7152f, 0.0722f);

    /// <summary>The UI draws partial HSV planes at the panel's nominal full-foreground/full-background values.</summary>
    public static LutCurvePreviewParameter PreviewParameter(LutCurveKind kind) => kind switch
    {
        LutCurveKind.LumaVsLuma or LutCurveKind.RedVsRed or LutCurveKind.GreenVsGreen or LutCurveKind.BlueVsBlue
            => LutCurvePreviewParameter.None,
        LutCurveKind.HueVsHue or LutCurveKind.HueVsLuma => LutCurvePreviewParameter.Saturation,
        LutCurveKind.HueVsSaturation => LutCurvePreviewParameter.Brightness,
        _ => LutCurvePreviewParameter.Hue
    };

    /// <summary>Pick a visible start slice for controls compare against a non-Hue key.</summary>
    public static float DefaultPreviewSample(LutCurveKind kind) => PreviewParameter(kind) == LutCurvePreviewParameter.Hue ? 0.58f : 1;

    /// <summary>Plausible full-intensity source colour used only to explain the controlling curve.</summary>
    public static Vector3 PreviewCurveColor(LutCurveKind kind, float input, float offset)
        => PreviewCurveColor(kind, input, offset, DefaultPreviewSample(kind));

    /// <summary>Full-intensity preview colour for the available Hue, Saturation/Brightness, or selective Luma control.</summary>
    public static Vector3 PreviewCurveColor(LutCurveKind kind, float input, float offset, float sample)
    {
        // Channel mode is one-dimensional: every source colour whose specified
        // channel carries this value follows that channel to its offset value.
        if (UsesChannel(kind))
        {
            // The channel level is clamped, so input 0.8 with offset 0.3 shows a full-strength
            // primary.
            var level = Math.Clamp(input + offset, 0, 1);
            return kind switch
            {
                LutCurveKind.GreenVsGreen => new(0, level, 0),
                LutCurveKind.RedVsRed => new(level, 0, 0),
                _ => new(0, 0, level)
            };
        }

        // Saturation-keyed kinds take their hue from the sample and their saturation from the
        // input, at value 0.9.
        var hue = sample;
        var saturation = input;
        var value = 0.9f;
        if (UsesHue(kind))
        {
            hue = input;
            // HueVsSaturation fixes saturation at 0.65 and uses the sample as brightness. The
            // other hue kinds use the sample as saturation at full value.
            saturation = kind is LutCurveKind.HueVsSaturation ? 0.65f : sample;
            value = kind is LutCurveKind.HueVsSaturation ? sample : 1;
        }
        else if (kind is LutCurveKind.LumaVsLuma)
        {
            saturation = 0;
            value = input;
        }
        else if (kind is LutCurveKind.LumaVsHue or LutCurveKind.LumaVsSaturation)
        {
            // Chooses saturation and value so the preview's luma equals the input, with luma =
            // v·(1 − s·(1 − gray)). For gray 0.5, fullLuma is 0.675. Input 0.9 gives s = 0.2, v =
            // 1 and luma 0.9. Input 0.3 gives s = 0.65 and v ≈ 0.444.
            var gray = Vector3.Dot(Hsv(hue, 1, 1), LumaWeights);
            var fullLuma = 1 - (1 - gray) * 0.65f;
            saturation = MathF.Min(0.65f, (1 - input) / (1 - gray));
            value = MathF.Min(1, input / fullLuma);
        }

        var hueWeight = MathF.Min(saturation * 20, 1);
        // Puts each offset into the delta slot Transform uses. Hue offsets are halved to match its
        // averaging, and hue-keyed saturation and luma offsets are scaled by hueWeight.
        return kind switch
        {
            LutCurveKind.HueVsHue or LutCurveKind.LumaVsHue => ApplyOffsets(hue, saturation, value, offset * 0.5f, 0, 0, hueWeight),
            LutCurveKind.HueVsSaturation => ApplyOffsets(hue, saturation, value, 0, offset * hueWeight, 0, hueWeight),
            LutCurveKind.HueVsLuma => ApplyOffsets(hue, saturation, value, 0, 0, offset * hueWeight, hueWeight),
            LutCurveKind.LumaVsSaturation or LutCurveKind.SaturationVsSaturation => ApplyOffsets(hue, saturation, value, 0, offset, 0, hueWeight),
            _ => ApplyOffsets(hue, saturation, value, 0, 0, offset, hueWeight)
        };
    }

    internal static Vector3 ApplyOffsets(float hue, float sat, float value, float hueDelta, float saturationDelta, float lumaDelta, float hueWeight)
    {
        // Only positive saturation deltas are scaled by hueWeight. A negative delta removes
        // saturation at full strength.
        var rgb = Hsv(Wrap(hue + hueDelta), Math.Clamp(sat + saturationDelta * (saturationDelta > 0 ? hueWeight : 1), 0, 1), value);

        if (lumaDelta == 0) return rgb;
        // Rec.709 luma weights.
        var luma = Vector3.Dot(rgb, LumaWeights);
        // Lerping toward white changes luma by t·(1 − luma), so t = lumaDelta/(1 − luma) raises
        // luma by exactly lumaDelta until it reaches white. Luma 0.6 with delta 0.2 gives t = 0.5
        // and new luma 0.8. The 1e-6 floor avoids dividing by zero at pure white or black.
        return lumaDelta >= 0
            ? Vector3.Lerp(rgb, Vector3.One, Math.Min(1, lumaDelta / Math.Max(1 - luma, 1e-6f)))
            : Vector3.Lerp(rgb, Vector3.Zero, Math.Min(1, -lumaDelta / Math.Max(luma, 1e-6f)));
    }

    public static Vector3 Hsv(float hue, float saturation, float value)
    {
        // Hue is in turns. h selects one of six sectors, and the last arm covers sector 5. Hue 0.5
        // gives h = 3, secondary = chroma and a cyan of (0, chroma, chroma).
        var h = Wrap(hue) * 6;
        var chroma = value * saturation;
        var secondary = chroma * (1 - MathF.Abs(h % 2 - 1));
        Vector3 raw = (int)h switch
        {
            0 => new(chroma, secondary, 0),
            1 => new(secondary, chroma, 0),
            2 => new(0, chroma, secondary),
            3 => new(0, secondary, chroma),
            4 => new(secondary, 0, chroma),
            _ => new(chroma, 0, secondary)
        };
        return raw + new Vector3(value - chroma);
    }

    // Inverse of Hsv above; achromatic colours get hue 0 and saturation 0.
    private static void ReadHsv(Vector3 rgb, out float hue, out float saturation, out float value)
    {
        value = MathF.Max(rgb.X, MathF.Max(rgb.Y, rgb.Z));
        var chroma = value - MathF.Min(rgb.X, MathF.Min(rgb.Y, rgb.Z));
        // The hue formula follows whichever channel is largest, with red then green winning ties.
        hue = chroma == 0 ? 0 : Wrap(((value == rgb.X ? (rgb.Y - rgb.Z) / chroma : value == rgb.Y ? 2 + (rgb.Z - rgb.X) / chroma : 4 + (rgb.X - rgb.Y) / chroma) / 6));
        saturation = value == 0 ? 0 : chroma / value;
    }

    // Subtracting the colour's own luma leaves an equal-luminance tint direction.
    private static Vector3 TintDirection(Vector2 point)
    {
        // The point's length sets the amount, capped at 1. Its angle sets the hue, and negative
        // angles wrap through Hsv. A zero or non-finite point gives no tint.
        var amount = MathF.Min(point.Length(), 1);
        if (amount == 0 || !float.IsFinite(point.X) || !float.IsFinite(point.Y)) return Vector3.Zero;
        var color = Hsv(MathF.Atan2(point.Y, point.X) / (2 * MathF.PI), 1, 1);
        // Scaled to at most 0.45. Point (1, 0) gives red, whose luma is 0.2126, and a direction of
        // (0.7874, −0.2126, −0.2126)·0.45.
        return (color - new Vector3(Vector3.Dot(color, LumaWeights))) * (0.45f * amount);
    }
}
