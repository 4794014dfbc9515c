// ScopeTrace.hlsl - GPU traces of the video and audio scopes (GpuTraceProcessor through
// ScopeShaderPreparation.Trace; also ScreenVS for GpuVolumeProcessor, GpuPictureHistoryProcessor
// and GpuTemporalHistoryProcessor).
//
// GpuTraceProcessor creates the shaders, targets and small constant buffers, and Process and
// ProcessPhase bind and draw them by this contract:
//   b0  224 bytes, the Trace buffer below (GpuTraceProcessor.constants)
//   b1  16 bytes: persistence retention (0..1), 0, 0, 0 (persistenceConstants)
//   b2  64 bytes: the Phase buffer below (audio phase / waveform)
//   b3 / t15  the sample mask (GpuSampleMaskBinding)
//   b5  16 bytes: first column and column count of a waveform tile (tiledWaveConstants)
//   b6  48 bytes: vector layout (BindVectorLayout; layout present in the second int)
//   b7  16 bytes: trace contrast 0..1 (BindContrast)
//   t0  the frame as uploaded by GpuTexturePool (R32_UInt words, see VideoPixels.hlsli)
//   t1  linear-light table, 4096 x 16 R32_Float (entry n at (n % 4096, n / 4096))
//   t2  overlay: the scope's guide frame (B8G8R8A8); unbound for comparison traces
//   t3  density, R32G32B32A32_Float: colour energy and energy (additive)
//   t4  scalar density, R32_Float (vectorscope energy only)
//   t5  MRT density, R32G32_Float; t6 the MRT auxiliary target
//   t7  trace history (R16G16B16A16_Float) for persistence
//   t8  bins, Texture2DArray<uint> of 16 slices (slice 0 count, 1..3 red, green, blue sums)
//   t9  vector layout palette (B8G8R8A8, one graph)
//   t10 peak, 1 x 1 R32_UInt (largest slice-0 bin)
//   t11 audio points, R32G32_Float: one row per channel, (side, mid) (AudioAnalysis) or (sample, 0)
//   t12 audio channel colours, one texel per channel
//   t13 audio phase history (R16G16B16A16_Float)
//   u0  bins (RWTexture2DArray<uint>, cleared before AccumulateCS), u1 peak (cleared before PeakCS)
// Samples: instance i is source pixel ((i % columns) * step x + step x / 2, (i / columns) * step y
// + step y / 2), clamped to the frame; each draws a beam spot of the trace width.
// Scope geometry mirrors the CPU renderers: WaveformView.ZoomedPlotRow (level rows with zoom,
// pan and the log curve), the vectorscope's 0.43 radius and magnification
// (VectorscopeView.PrepareSourceTrace), ChromaticityReference.Project and Pixel, QuadBalanceView
// ProjectInto and Orient (four panes, quadrant colours), ChannelPlotProjection and
// ChannelPlotView.PlotColor for the Color Balance Plot, ChannelValueCalculator.Value and
// ChannelVsChannelView.ToPlot for the channel axes and histogram channels, and
// HistogramView.DrawHistogram for histogram bars, DensityRaster.PhosphorStrength for counted densities.
// Brightness follows TraceToneCurve.Map with the trace contrast; untinted traces use the CPU trace
// colour (225, 245, 225), white traces white; the vectorscope and the chromaticity scope colour
// their traces as VectorscopeView and ChromaticityScopeView do (ScopeColor).

#include "VideoPixels.hlsli"

Texture2D<uint> Raw : register(t0);
Texture2D<float> LinearLight : register(t1);
Texture2D<float4> Overlay : register(t2);
Texture2D<float4> Density : register(t3);
Texture2D<float> ScalarDensity : register(t4);
Texture2D<float2> PairDensity : register(t5);
Texture2D<float2> Auxiliary : register(t6);
Texture2D<float4> History : register(t7);
Texture2DArray<uint> Bins : register(t8);
Texture2D<float4> LayoutPalette : register(t9);
Texture2D<uint> Peak : register(t10);
Texture2D<float2> AudioPoints : register(t11);
Texture2D<float4> AudioColors : register(t12);
Texture2D<float4> PhaseHistory : register(t13);
Texture2D<uint> Mask : register(t15);
RWTexture2DArray<uint> BinsWrite : register(u0);
RWTexture2D<uint> PeakWrite : register(u1);

cbuffer Trace : register(b0)
{
    int4 Frame;       // source width, height, GpuFormat, kind (GpuTraceProcessor.PlotKind): 0 waveform,
                      // 1 vectorscope, 2 histogram, 3 channel vs channel (X against Y channel),
                      // 4 chromaticity, 5 quad balance, 6 colour balance plot (G/B over G/R)
    int4 Target;      // target width, height, sample step x, sample step y
    int4 Channels;    // X channel, Y channel (PlotChannel, -1 none), split tones, vector trace colour
    int4 Options;     // flags (below), chromaticity gamut, outline radius, persistence
    float4 View;      // magnification, horizontal pan, vertical pan, trace width in pixels
    float4 Tone;      // intensity (percent / 100), shadow split, highlight split (fractions), 0
    float4 Canvas;    // canvas width (0: the frame), canvas offset x, canvas scale, 0
    int4 Highlight;   // highlight x, y, width, height in source pixels (width 0: none)
    float4 Weights;   // kr, kb, 2 (1 - kr), 2 (1 - kb) of the frame's colour space
    float4 Xyz[3];    // linear RGB to CIE XYZ rows of the source gamut
    float4 Unused[2];
};
// Options.x flags: 1 linear light, 2 coloured, 4 logarithmic, 8 brightness, 16 white trace,
// 32 hue-saturation, 64 opponent chroma, 128 log X, 256 log Y, 512 quadrant colours,
// 1024 rotate 45, 2048 density (counts instead of beams).

cbuffer Persistence : register(b1) { float4 Retention; };

cbuffer Phase : register(b2)
{
    float4 Plot;        // centre x, centre y, half width, half height (target pixels)
    float4 Drive;       // gain, intensity (percent / 100), line width (pixels), contrast (0..1)
    int4 PhaseMode;     // points per channel, channels, flags (1 x/y axes, 2 waveform, 4 white, 8 uniform), 0
    uint4 Selection;    // selected channel bits (low, high), target width, target height
};

cbuffer SampleMask : register(b3) { uint4 MaskEnabled; };
cbuffer Tile : register(b5) { int4 Tiled; };
cbuffer VectorLayout : register(b6) { int4 LayoutA; float4 LayoutB; float4 LayoutC; };
cbuffer Contrast : register(b7) { float4 TraceContrast; };

static const float3 TraceColor = float3(225, 245, 225) / 255;

struct Beam
{
    float4 Position : SV_Position;
    float4 Color : COLOR0;      // colour energy (rgb) and energy (a)
    float2 Spot : TEXCOORD0;    // -1..1 across the beam spot
};

struct Screen
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

Screen ScreenVS(uint id : SV_VertexID)
{
    Screen output;
    output.Uv = float2((id << 1) & 2, id & 2);
    output.Position = float4(output.Uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return output;
}

bool HasFlag(int flag) { return (Options.x & flag) != 0; }

// HistogramView's bin count: one per column, at most 2^bit depth (VideoFrame.BitDepth, 16 at most).
int HistogramBins() { int scale = FormatScale(Frame.z); return min(Target.x, scale >= 32768 ? 65536 : scale + 1); }

// TraceToneCurve.Map.
float ToneMap(float strength, float contrast)
{
    float value = max(0, strength), baseline = min(1, value);
    return baseline + (1 - 1 / (1 + 1.8 * value) - baseline) * saturate(contrast);
}

struct SourceSample
{
    float3 Rgb;      // normalized R'G'B'
    float Luma;      // Y' 0..1
    float Level;     // Y' as the luma waveform and histogram plot it (LumaWaveformMode): Y'CbCr codes
                     // over their scale (v210 black 64 / 1023), else Luma
    float2 Chroma;   // Cb, Cr about 0 (-0.5..0.5)
    int3 Codes;      // native codes
    int Scale;
    bool Yuv, Included;
};

SourceSample ReadSource(int x, int y)
{
    SourceSample s;
    int format = Frame.z;
    s.Scale = FormatScale(format);
    s.Yuv = IsYuvFormat(format);
    s.Included = MaskEnabled.x == 0 || (Mask.Load(int3(x >> 5, y, 0)) & (1u << (x & 31))) != 0;
    float kr = Weights.x, kb = Weights.y;
    if (IsFloatFormat(format))
    {
        s.Rgb = RawFloats(Raw, x, y).rgb;
        s.Codes = (int3)round(saturate(s.Rgb) * 32768);
    }
    else
    {
        s.Codes = (int3)RawCodes(Raw, format, x, y, Frame.y).xyz;
        s.Rgb = (float3)s.Codes / s.Scale;
    }
    if (s.Yuv)
    {
        s.Level = (float)s.Codes.x / s.Scale;
        float m = format == 2 ? 4 : 1;
        s.Luma = (s.Codes.x - 16 * m) / (219 * m);
        s.Chroma = (float2(s.Codes.y, s.Codes.z) - 128 * m) / (224 * m);
        float red = s.Luma + Weights.z * s.Chroma.y, blue = s.Luma + Weights.w * s.Chroma.x;
        s.Rgb = float3(red, (s.Luma - kr * red - kb * blue) / (1 - kr - kb), blue);
        s.Codes = (int3)round(saturate(s.Rgb) * s.Scale);
        return s;
    }
    s.Luma = s.Level = kr * s.Rgb.r + (1 - kr - kb) * s.Rgb.g + kb * s.Rgb.b;
    s.Chroma = float2((s.Rgb.b - s.Luma) / Weights.w, (s.Rgb.r - s.Luma) / Weights.z);
    if (s.Rgb.r == s.Rgb.g && s.Rgb.g == s.Rgb.b) s.Chroma = 0;
    return s;
}

float Linear(float encoded) { int code = (int)round(saturate(encoded) * 65535); return LinearLight.Load(int3(code % 4096, code / 4096, 0)); }

// ChannelValueCalculator.Value (PlotChannel order: Y, Luma, R, G, B, Cr, Cb, H, S, Minimum,
// Maximum, Midrange, Chroma, HslSaturation, ChromaMagnitude, LinearR, LinearG, LinearB).
float ChannelValue(int channel, SourceSample s)
{
    float3 c = s.Rgb;
    float low = min(c.r, min(c.g, c.b)), high = max(c.r, max(c.g, c.b));
    switch (channel)
    {
        case 0: return Weights.x * Linear(c.r) + (1 - Weights.x - Weights.y) * Linear(c.g) + Weights.y * Linear(c.b);
        case 1: return s.Luma;
        case 2: return c.r;
        case 3: return c.g;
        case 4: return c.b;
        case 5: return .5 + s.Chroma.y;
        case 6: return .5 + s.Chroma.x;
        case 7:
        case 8:
        {
            float3 d = saturate(c);
            float top = max(d.r, max(d.g, d.b)), delta = top - min(d.r, min(d.g, d.b));
            if (delta == 0) return 0;
            if (channel == 8) return delta / top;
            float hue = top == d.r ? (d.g - d.b) / delta : top == d.g ? 2 + (d.b - d.r) / delta : 4 + (d.r - d.g) / delta;
            return frac(hue / 6 + 1);
        }
        case 9: return low;
        case 10: return high;
        case 11: return (high + low) * .5;
        case 12: return high - low;
        case 13:
        {
            float l = (high + low) * .5;
            return high == low ? 0 : (high - low) / (1 - abs(2 * l - 1));
        }
        case 14: return length(s.Chroma);
        case 15: return Linear(c.r);
        case 16: return Linear(c.g);
        default: return Linear(c.b);
    }
}

// WaveformView.ZoomedPlotRow as a fraction of the height (0 top, 1 bottom).
float PlotRow(float level, bool logarithmic)
{
    float normalized = saturate(level);
    if (logarithmic) normalized = log10(1 + 9 * normalized);
    return .5 - (normalized - .5 - View.z) * View.x;
}

// The level a waveform or histogram plots for one sample.
float Level(SourceSample s)
{
    if (Channels.x >= 0) return ChannelValue(Channels.x, s);
    if (HasFlag(1)) return ChannelValue(0, s);
    return s.Level;
}

// ChannelVsChannelView.ToPlot: excursion channels (Minimum .. Chroma) span -0.25..1.25; the log is
// mirrored below zero.
float AxisPlot(int channel, float value, bool logarithmic)
{
    if (channel >= 9 && channel <= 12) value = (value + .25) / 1.5;
    return logarithmic ? sign(value) * log10(1 + 9 * abs(value)) : value;
}

// ChannelPlotProjection.Project: G against B on the upper diamond, G against R on the lower.
float2 BalancePosition(SourceSample s, bool upper)
{
    float green = s.Rgb.g, other = upper ? s.Rgb.b : s.Rgb.r, rise = (green + other) * .2;
    return float2(((other - green) * .3 - View.y) * View.x + .5, ((upper ? -rise : rise) - View.z) * View.x + .5);
}

// ChannelPlotView.PlotColor: the hue a colour balance position stands for, at full brightness.
float3 BalanceColor(float2 pixel)
{
    float2 plane = (pixel - Target.xy * .5) / View.x + Target.xy * (.5 + View.yz);
    bool upper = plane.y < Target.y * .5;
    float difference = (plane.x - Target.x * .5) / (Target.x * .3);
    float sum = 1 + (upper ? -1 : 1) * (plane.y - Target.y * (upper ? .3 : .7)) / (Target.y * .2);
    float2 pair = float2(sum - difference, sum + difference) * .5;
    pair = saturate(pair / max(1e-6, max(pair.x, pair.y)));
    return upper ? float3(0, pair.x, pair.y) : float3(pair.y, pair.x, 0);
}

// HsvHue.FromBoundedRgb in degrees (0 without chroma).
float HueDegrees(float3 c)
{
    float top = max(c.r, max(c.g, c.b)), delta = top - min(c.r, min(c.g, c.b));
    if (delta == 0) return 0;
    float hue = 60 * (top == c.r ? (c.g - c.b) / delta : top == c.g ? 2 + (c.b - c.r) / delta : 4 + (c.r - c.g) / delta);
    return hue < 0 ? hue + 360 : hue;
}

// VectorscopeLayoutTransform.Project of a chroma pair into a custom layout's graph (b6: layout,
// present, rotation bits, expanded | kr, kb, 2 (1 - kr), 2 (1 - kb) | radial expansion, hue focus,
// 1 / ln(1 + expansion); magnification is View.x, and the hue is the chroma's own for Y'CbCr traces
// outside the circular layout, as VectorscopeView.DisplayTransformFor sets ChromaHue).
float2 LayoutProject(float2 chroma)
{
    float radius = 2 * length(chroma) * View.x;
    if (LayoutA.w != 0) radius = log(1 + LayoutC.x * max(0, radius)) * LayoutC.z;
    float angle = 90 - atan2(chroma.y, chroma.x) * 57.2957795;
    if (!HasFlag(32) && !HasFlag(64) && LayoutA.x != 0)
    {
        float red = LayoutB.z * chroma.y, blue = LayoutB.w * chroma.x;
        angle = HueDegrees(float3(red, -(LayoutB.x * red + LayoutB.y * blue) / (1 - LayoutB.x - LayoutB.y), blue));
    }
    angle += asfloat(LayoutA.z);
    angle -= 360 * floor(angle / 360);
    angle -= LayoutC.y * 57.2957795 * sin(radians(angle));
    float theta = radians(angle);
    if (LayoutA.x == 1) return float2(radius == 0 ? .5 : .07 + .86 * angle / 360, .9 - .8 * radius);
    if (LayoutA.x == 2) return float2(.5 - .43 * radius * cos(theta / 2), .9 - .8 * radius * sin(theta / 2));
    if (LayoutA.x == 3) return float2(.07 + .86 * radius * sin(theta / 4), .93 - .86 * radius * cos(theta / 4));
    return float2(.5 + .43 * radius * sin(theta), .5 - .43 * radius * cos(theta));
}

// Position of a sample in the target as fractions (x right, y down); outside 0..1 is not drawn.
float2 PlotPosition(SourceSample s, int x)
{
    int kind = Frame.w;
    if (kind == 1)
    {
        // VectorscopeOpponent.Project and VectorscopeHsv.Project (hue 0 up, clockwise).
        float2 chroma = s.Chroma;
        if (HasFlag(64)) chroma = float2((s.Rgb.g - s.Rgb.b) * sqrt(3.0) / 4, (2 * s.Rgb.r - s.Rgb.g - s.Rgb.b) / 4);
        if (HasFlag(32))
        {
            float hue = ChannelValue(7, s) * 6.2831853, saturation = ChannelValue(8, s) * .5;
            chroma = float2(sin(hue), cos(hue)) * saturation;
        }
        float2 position = LayoutA.y != 0 ? LayoutProject(chroma)
            : float2(.5 + 2 * .43 * View.x * chroma.x + View.y, .5 - 2 * .43 * View.x * chroma.y + View.z);
        // Split tones: one graph per Y' band (VectorscopeView.TonalBand), side by side.
        if (Channels.z != 0)
        {
            float percent = s.Luma * 100;
            int band = percent < round(Tone.y * 100) ? 0 : percent < round(Tone.z * 100) ? 1 : 2;
            position.x = position.x >= 0 && position.x <= 1 ? (band + position.x) / 3 : -1;
        }
        return position;
    }
    if (kind == 3)
    {
        float vx = AxisPlot(Channels.x, ChannelValue(Channels.x, s), HasFlag(128));
        float vy = AxisPlot(Channels.y, ChannelValue(Channels.y, s), HasFlag(256));
        return float2((vx - .5 - View.y) * View.x + .5, 1 - ((vy - .5 - View.z) * View.x + .5));
    }
    if (kind == 4)
    {
        float3 light = float3(Linear(s.Rgb.r), Linear(s.Rgb.g), Linear(s.Rgb.b));
        float3 xyz = float3(dot(Xyz[0].xyz, light), dot(Xyz[1].xyz, light), dot(Xyz[2].xyz, light));
        float sum = xyz.x + xyz.y + xyz.z;
        float2 xy = sum > 1e-12 ? xyz.xy / sum : float2(0.3127, 0.3290);
        float horizontal = (xy.x / .8 - .5 - View.y) * View.x + .5, vertical = (xy.y / .9 - .5 - View.z) * View.x + .5;
        return float2(.08 + horizontal * .84, .95 - vertical * .9);
    }
    // Waveform: the source column on the canvas, the level on ZoomedPlotRow.
    float width = Canvas.x > 0 ? Canvas.x : Frame.x;
    float column = Canvas.x > 0 ? Canvas.y + x * Canvas.z : x;
    return float2(column / max(1, width - 1), PlotRow(Level(s), HasFlag(4)));
}

float3 SampleColor(SourceSample s, int x, int y)
{
    if (HasFlag(16)) return 1;
    bool highlighted = Highlight.z > 0 && x >= Highlight.x && y >= Highlight.y && x < Highlight.x + Highlight.z && y < Highlight.y + Highlight.w;
    if (highlighted) return float3(1, 1, 0);
    return HasFlag(2) ? saturate(s.Rgb) : TraceColor;
}

int2 SamplePixel(uint index)
{
    int columns = (Frame.x + Target.z - 1) / Target.z;
    int2 pixel = int2(index % columns * Target.z + Target.z / 2, index / columns * Target.w + Target.w / 2);
    return min(pixel, Frame.xy - 1);
}

// Corner of a two-triangle quad: (0,0) (1,0) (0,1) (1,0) (1,1) (0,1), as -1..1.
float2 Corner(uint corner) { return float2(corner == 1 || corner == 3 || corner == 4 ? 1 : -1, corner == 2 || corner >= 4 ? 1 : -1); }

Beam Spot(float2 position, float3 color, float energy, float2 corner)
{
    float radius = max(.5, View.w * .5) + .5;
    float2 pixel = position * (Target.xy - 1) + .5 + corner * radius;
    Beam output;
    output.Position = float4(pixel.x / Target.x * 2 - 1, 1 - pixel.y / Target.y * 2, 0, 1);
    output.Color = float4(color * energy, energy);
    output.Spot = corner;
    return output;
}

Beam SampleBeam(int2 pixel, float2 corner)
{
    SourceSample s = ReadSource(pixel.x, pixel.y);
    float2 position = PlotPosition(s, pixel.x);
    bool visible = s.Included && all(position >= 0) && all(position <= 1);
    return Spot(visible ? position : -10, SampleColor(s, pixel.x, pixel.y), visible ? 1 : 0, corner);
}

Beam TraceVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID) { return SampleBeam(SamplePixel(instance), Corner(vertex % 6)); }

// Prepared geometry: the same beams.
Beam PreparedTraceVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID) { return TraceVS(vertex, instance); }

// Triangle-strip beams: four vertices per instance.
Beam TraceStripVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    uint corner = vertex % 4;
    return SampleBeam(SamplePixel(instance), float2(corner & 1 ? 1 : -1, corner & 2 ? 1 : -1));
}

// Waveform tiles: the instance walks the tile's column window row by row.
Beam TiledWaveVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    int count = max(Tiled.y, 1);
    int2 pixel = int2(Tiled.x + (int)instance % count, (int)instance / count * Target.w + Target.w / 2);
    return SampleBeam(min(pixel, Frame.xy - 1), Corner(vertex % 6));
}

// Point beams expanded by TraceGS.
Beam TracePointVS(uint instance : SV_VertexID) { return SampleBeam(SamplePixel(instance), 0); }

[maxvertexcount(4)]
void TraceGS(point Beam input[1], inout TriangleStream<Beam> stream)
{
    float radius = max(.5, View.w * .5) + .5;
    [unroll] for (uint corner = 0; corner < 4; corner++)
    {
        Beam output = input[0];
        output.Spot = float2(corner & 1 ? 1 : -1, corner & 2 ? 1 : -1);
        output.Position.xy += output.Spot * radius * 2 / Target.xy * float2(1, -1);
        stream.Append(output);
    }
}

// Beam energy across the spot: full at the centre, fading over the last pixel.
float Falloff(float2 spot)
{
    float radius = max(.5, View.w * .5) + .5;
    return saturate((1 - length(spot)) * radius + .5);
}

float4 TracePS(Beam input) : SV_Target { return input.Color * Falloff(input.Spot); }
float4 PreparedTracePS(Beam input) : SV_Target { return TracePS(input); }
float4 DiscardTracePS(Beam input) : SV_Target
{
    float4 energy = TracePS(input);
    if (energy.a <= 0) discard;
    return energy;
}
float ScalarTracePS(Beam input) : SV_Target { return input.Color.a * Falloff(input.Spot); }
float PreparedScalarTracePS(Beam input) : SV_Target { return ScalarTracePS(input); }
float DiscardScalarTracePS(Beam input) : SV_Target
{
    float energy = ScalarTracePS(input);
    if (energy <= 0) discard;
    return energy;
}

struct WaveTargets
{
    float2 Density : SV_Target0;
    float2 Auxiliary : SV_Target1;
};

// MRT waveform rasterizers: energy in the first channel; the pair keeps whiteness in the second.
WaveTargets WaveMonoPS(Beam input)
{
    float energy = input.Color.a * Falloff(input.Spot);
    WaveTargets output;
    output.Density = float2(energy, 0);
    output.Auxiliary = float2(energy, 0);
    return output;
}

WaveTargets WavePairPS(Beam input)
{
    float4 energy = input.Color * Falloff(input.Spot);
    WaveTargets output;
    output.Density = float2(energy.a, (energy.r + energy.g + energy.b) / 3);
    output.Auxiliary = float2(energy.a, energy.g);
    return output;
}

// Trace brightness from accumulated energy, with intensity, logarithmic and brightness options.
float Brightness(float energy)
{
    float drive = energy * Tone.x;
    float level = HasFlag(8) ? saturate(drive) : 1 - exp(-drive);
    if (HasFlag(4)) level = log2(1 + level) ;
    return ToneMap(level, TraceContrast.x);
}

// The trace over the guides; without guides the coverage goes to alpha (comparison traces).
float4 OverGuides(float3 color, float level, float2 position)
{
    float4 guides = Overlay.Load(int3(position, 0));
    return float4(guides.rgb * (1 - level) + color * level, max(level, guides.a));
}

// Colour of a vectorscope position (VectorscopeView.TraceColorAt): the layout palette of a custom
// layout, VectorscopeOpponent.Color, VectorscopeHsv.Color (white to the hue), or the chroma rebuilt
// at mid luma (VectorscopeTraceColor.FromChroma). Split tones repeat one graph three times.
float3 PositionColor(int2 pixel)
{
    int width = Channels.z != 0 ? Target.x / 3 : Target.x;
    int2 graph = int2(pixel.x % width, pixel.y);
    if (LayoutA.y != 0) return LayoutPalette.Load(int3(graph, 0)).rgb;
    float2 position = (graph + .5) / float2(width, Target.y);
    float2 chroma = (float2(position.x, 1 - position.y) - .5 - float2(View.y, -View.z)) / (2 * .43 * View.x);
    if (HasFlag(64))
        return saturate(.5 + float3(4 * chroma.y / 3, -2 * chroma.y / 3 + 2 * chroma.x / sqrt(3.0), -2 * chroma.y / 3 - 2 * chroma.x / sqrt(3.0)));
    if (HasFlag(32))
    {
        float hue = (90 - atan2(chroma.y, chroma.x) * 57.2957795) / 360;
        float3 unit = saturate(abs(frac(hue + float3(1, 2.0 / 3, 1.0 / 3)) * 6 - 3) - 1);
        return lerp((float3)1, unit, min(1, 2 * length(chroma)));
    }
    float kr = Weights.x, kb = Weights.y;
    float red = .5 + Weights.z * chroma.y, blue = .5 + Weights.w * chroma.x;
    return saturate(float3(red, (.5 - kr * red - kb * blue) / (1 - kr - kb), blue));
}

// ChromaticityScopeView.PlotColor: the xy a pixel stands for, as full-brightness sRGB.
float3 ChromaticityColor(int2 pixel)
{
    float2 plot = float2((pixel.x - Target.x * .08) / max(1, Target.x * .84), (Target.y * .95 - pixel.y) / max(1, Target.y * .9));
    float2 xy = ((plot - .5) / View.x + .5 + View.yz) * float2(.8, .9);
    if (xy.y <= 1e-6) return float3(170, 255, 150) / 255;
    float3 xyz = float3(xy.x / xy.y, 1, (1 - xy.x - xy.y) / xy.y);
    float3 rgb = float3(dot(float3(3.2406, -1.5372, -.4986), xyz), dot(float3(-.9689, 1.8758, .0415), xyz), dot(float3(.0557, -.204, 1.057), xyz));
    float bright = max(rgb.r, max(rgb.g, rgb.b));
    if (bright > 0) rgb /= bright;
    return sqrt(saturate(rgb));
}

// The vectorscope's trace colour (Channels.w: 0 green, 1 the position's colour, 2 white, 3 the
// source colour; VectorscopeView's RenderRow) and the chromaticity scope's (ChromaticityColor
// when coloured); both are green (170, 255, 150) untinted.
float3 ScopeColor(int2 pixel, float3 source)
{
    if (Channels.w == 2) return 1;
    if (Channels.w == 0 || !HasFlag(2)) return float3(170, 255, 150) / 255;
    if (Frame.w == 4) return ChromaticityColor(pixel);
    return Channels.w == 3 ? source : PositionColor(pixel);
}

// The trace colour and brightness CompositePS draws at a pixel.
float4 BeamTrace(int2 pixel)
{
    float4 energy = Density.Load(int3(pixel, 0));
    float3 source = energy.a > 0 ? saturate(energy.rgb / energy.a) : 0;
    float3 color = HasFlag(16) ? 1 : Frame.w == 1 || Frame.w == 4 ? ScopeColor(pixel, source) : HasFlag(2) ? source : TraceColor;
    return float4(color, Brightness(energy.a));
}

// Count-based density (histograms and density scopes): bins and peak from AccumulateCS / PeakCS.
// HistogramView.DrawHistogram: the bins (at most 2^bit depth, HistogramBins) share the width, each
// bar (int)(log1p(count) / log1p(peak) or count / peak * (height - 2)) + 1 rows high; densities
// light as DensityRaster.PhosphorStrength, 22 log2(1 + hits at the sample gain) of 255.
float4 CountTrace(int2 pixel)
{
    float peak = max(1, Peak.Load(int3(0, 0, 0)));
    float3 color;
    float level;
    if (Frame.w == 2)
    {
        int bins = HistogramBins();
        uint count = Bins.Load(int4(((pixel.x + 1) * bins - 1) / Target.x, 0, 0, 0));
        int bar = (int)((HasFlag(4) ? log(1.0 + count) / log(1 + peak) : count / peak) * max(0, Target.y - 2));
        level = count > 0 && pixel.y >= Target.y - 1 - bar ? Tone.x > 0 ? min(1, Tone.x) : 1 : 0;
        color = HasFlag(16) ? 1 : TraceColor;
    }
    else
    {
        uint count = Bins.Load(int4(pixel, 0, 0));
        float gain = max(1, (float)Frame.x * Frame.y / (((Frame.x + Target.z - 1) / Target.z) * ((Frame.y + Target.w - 1) / Target.w)));
        level = count == 0 ? 0 : ToneMap(22 * log2(1 + count * gain) * Tone.x / 255, TraceContrast.x);
        float3 source = count == 0 ? 1 : float3(Bins.Load(int4(pixel, 1, 0)), Bins.Load(int4(pixel, 2, 0)), Bins.Load(int4(pixel, 3, 0))) / (255.0 * count);
        color = HasFlag(16) || count == 0 ? 1 : Frame.w == 1 || Frame.w == 4 ? ScopeColor(pixel, source)
            : !HasFlag(2) ? TraceColor : Frame.w == 6 ? BalanceColor(pixel) : source;
    }
    return float4(color, level);
}

float4 Trace(int2 pixel, bool counts)
{
    if (counts) return CountTrace(pixel);
    return BeamTrace(pixel);
}

// The trace over the guides. Within the outline radius (Options.z) of a lit waveform trace pixel
// the video background under it darkens by up to 20 % (WaveformView.ApplyVideoBackground,
// WaveformBackgroundShade: by the brightest trace channel there, full at 32 of 255).
float4 Present(int2 pixel, bool counts)
{
    float4 trace = Trace(pixel, counts);
    int radius = Frame.w == 0 ? Options.z : 0;
    float shade = 0;
    for (int dy = -radius; radius > 0 && dy <= radius; dy++)
        for (int dx = -radius; dx <= radius; dx++)
        {
            int2 near = pixel + int2(dx, dy);
            if (dx * dx + dy * dy > radius * radius || any(near < 0) || any(near >= Target.xy)) continue;
            float4 other = Trace(near, counts);
            shade = max(shade, floor(255 * other.a * max(other.r, max(other.g, other.b))));
        }
    float4 guides = Overlay.Load(int3(pixel, 0));
    guides.rgb *= 1 - .2 * min(1, shade * 8 / 255);
    return float4(guides.rgb * (1 - trace.a) + trace.rgb * trace.a, max(trace.a, guides.a));
}

float4 CompositePS(Screen input) : SV_Target { return Present(int2(input.Position.xy), false); }

float4 ScalarCompositePS(Screen input) : SV_Target
{
    float level = Brightness(ScalarDensity.Load(int3(input.Position.xy, 0)));
    float3 color = HasFlag(16) ? 1 : ScopeColor(int2(input.Position.xy), 1);
    return OverGuides(color, level, input.Position.xy);
}

float4 WaveMonoCompositePS(Screen input) : SV_Target
{
    float level = Brightness(PairDensity.Load(int3(input.Position.xy, 0)).x);
    return OverGuides(HasFlag(16) ? 1 : TraceColor, level, input.Position.xy);
}

float4 WavePairCompositePS(Screen input) : SV_Target
{
    float2 energy = PairDensity.Load(int3(input.Position.xy, 0));
    float whiteness = energy.x > 0 ? saturate(energy.y / energy.x) : 0;
    return OverGuides(HasFlag(16) ? 1 : lerp(TraceColor, 1, whiteness), Brightness(energy.x), input.Position.xy);
}

// Masked monochrome target: blue is left unwritten, so energy is read from alpha.
float4 WaveMaskedCompositePS(Screen input) : SV_Target
{
    float4 energy = Density.Load(int3(input.Position.xy, 0));
    return OverGuides(HasFlag(16) ? 1 : TraceColor, Brightness(energy.a), input.Position.xy);
}

// Persistence: the new trace energy or the faded history, whichever is stronger.
float4 TracePresentPS(Screen input) : SV_Target
{
    int3 at = int3(input.Position.xy, 0);
    return max(Density.Load(at), History.Load(at) * Retention.x);
}

float4 DensityPS(Screen input) : SV_Target { return Present(int2(input.Position.xy), true); }

void Deposit(float2 position, float3 color)
{
    if (any(position < 0) || any(position > 1)) return;
    int2 cell = (int2)round(position * (Target.xy - 1));
    if (Frame.w == 2) cell.y = 0;
    uint3 bytes = (uint3)round(saturate(color) * 255);
    InterlockedAdd(BinsWrite[int3(cell, 0)], 1);
    InterlockedAdd(BinsWrite[int3(cell, 1)], bytes.r);
    InterlockedAdd(BinsWrite[int3(cell, 2)], bytes.g);
    InterlockedAdd(BinsWrite[int3(cell, 3)], bytes.b);
}

// QuadBalanceView.ProjectInto then Orient: four panes (B/G, B/R, G/R, G/Y') about the centre.
float2 QuadPane(SourceSample s, uint pane)
{
    float3 c = s.Rgb;
    float2 position = pane == 0 ? float2(.5 + c.b * .4, .5 - c.g * .4) : pane == 1 ? float2(.5 + c.b * .4, .5 + c.r * .4)
        : pane == 2 ? float2(.5 - c.g * .4, .5 + c.r * .4) : float2(.5 - c.g * .4, .5 - s.Luma * .4);
    if (HasFlag(1024)) position = float2(.5 + (position.x - .5 + position.y - .5) * .5, .5 + (position.y - .5 - (position.x - .5)) * .5);
    return position;
}

// Quadrant colours keep each pane's own channels.
float3 QuadColor(float3 color, uint pane)
{
    if (!HasFlag(512)) return color;
    return color * float3(pane == 0 || pane == 3 ? 0 : 1, pane == 1 ? 0 : 1, pane >= 2 ? 0 : 1);
}

// Histogram and density accumulation: one thread per sampled source pixel.
[numthreads(16, 16, 1)]
void AccumulateCS(uint3 id : SV_DispatchThreadID)
{
    int2 pixel = int2(id.xy) * Target.zw + Target.zw / 2;
    if (any(pixel >= Frame.xy)) return;
    SourceSample s = ReadSource(pixel.x, pixel.y);
    if (!s.Included) return;
    float3 color = SampleColor(s, pixel.x, pixel.y);
    if (Frame.w == 5)
    {
        [unroll] for (uint pane = 0; pane < 4; pane++) Deposit(QuadPane(s, pane), QuadColor(color, pane));
        return;
    }
    if (Frame.w == 2)
    {
        // HistogramBinLookup: bin level * (bins - 1) / scale of the level's code.
        uint scale = FormatScale(Frame.z), code = (uint)round(saturate(Level(s)) * scale);
        Deposit(float2(code * (HistogramBins() - 1) / scale / max(1.0, Target.x - 1), 0), color);
        return;
    }
    if (Frame.w == 6)
    {
        Deposit(BalancePosition(s, true), color);
        Deposit(BalancePosition(s, false), color);
        return;
    }
    Deposit(PlotPosition(s, pixel.x), color);
}

// Peak of the slice-0 counts, one thread per bin.
[numthreads(16, 16, 1)]
void PeakCS(uint3 id : SV_DispatchThreadID)
{
    uint width, height, slices;
    Bins.GetDimensions(width, height, slices);
    if (id.x >= width || id.y >= height) return;
    InterlockedMax(PeakWrite[int2(0, 0)], Bins.Load(int4(id.xy, 0, 0)));
}

// Quad balance beams: one point per sample, expanded into four pane spots by QuadGS.
struct QuadPoint
{
    float4 Position : SV_Position;
    float4 Color : COLOR0;
    float3 Rgb : RGB;
    float Luma : LUMA;
};

QuadPoint QuadVS(uint instance : SV_VertexID)
{
    int2 pixel = SamplePixel(instance);
    SourceSample s = ReadSource(pixel.x, pixel.y);
    QuadPoint output;
    output.Position = 0;
    output.Color = float4(SampleColor(s, pixel.x, pixel.y), s.Included ? 1 : 0);
    output.Rgb = s.Rgb;
    output.Luma = s.Luma;
    return output;
}

[maxvertexcount(16)]
void QuadGS(point QuadPoint input[1], inout TriangleStream<Beam> stream)
{
    if (input[0].Color.a <= 0) return;
    SourceSample s = (SourceSample)0;
    s.Rgb = input[0].Rgb;
    s.Luma = input[0].Luma;
    for (uint pane = 0; pane < 4; pane++)
    {
        float2 position = QuadPane(s, pane);
        if (any(position < 0) || any(position > 1)) continue;
        float3 color = QuadColor(input[0].Color.rgb, pane);
        [unroll] for (uint corner = 0; corner < 4; corner++)
            stream.Append(Spot(position, color, 1, float2(corner & 1 ? 1 : -1, corner & 2 ? 1 : -1)));
        stream.RestartStrip();
    }
}

// Audio phase and waveform traces: one quad per segment between successive points of a channel.
Beam PhaseVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    int count = max(PhaseMode.x, 2), segment = instance % (count - 1), channel = instance / (count - 1);
    bool waveform = (PhaseMode.z & 2) != 0;
    uint bit = channel < 32 ? Selection.x >> channel : Selection.y >> (channel - 32);
    float2 a = AudioPoints.Load(int3(segment, channel, 0)), b = AudioPoints.Load(int3(segment + 1, channel, 0));
    float2 from, to;
    if (waveform)
    {
        // Time across the plot, the sample up the plot, scaled by the gain.
        from = float2(-1 + 2.0 * segment / (count - 1), a.x * Drive.x);
        to = float2(-1 + 2.0 * (segment + 1) / (count - 1), b.x * Drive.x);
    }
    else if ((PhaseMode.z & 1) != 0)
    {
        // X/Y: the (side, mid) points turned back into (left, right) (AudioPhaseTrace).
        from = float2(a.y - a.x, a.x + a.y) * Drive.x;
        to = float2(b.y - b.x, b.x + b.y) * Drive.x;
    }
    else
    {
        // Goniometer: the points as they are, side across and mid up.
        from = a * Drive.x;
        to = b * Drive.x;
    }
    float2 p0 = Plot.xy + float2(from.x, -from.y) * Plot.zw, p1 = Plot.xy + float2(to.x, -to.y) * Plot.zw;
    float2 along = p1 - p0;
    float span = max(sqrt(dot(along, along)), 1e-4);
    along /= span;
    float2 across = float2(-along.y, along.x);
    float2 corner = Corner(vertex % 6);
    float halfWidth = max(.5, Drive.z * .5) + .5;
    float2 pixel = lerp(p0 - along * halfWidth, p1 + along * halfWidth, corner.x * .5 + .5) + across * halfWidth * corner.y;
    float3 color = (PhaseMode.z & 4) != 0 ? 1 : (PhaseMode.z & 8) != 0 ? TraceColor : AudioColors.Load(int3(channel, 0, 0)).rgb;
    bool shown = (PhaseMode.z & 2) == 0 || (bit & 1) != 0;
    Beam output;
    output.Position = float4(pixel.x / Selection.z * 2 - 1, 1 - pixel.y / Selection.w * 2, 0, 1);
    output.Color = float4(color, 1) * (shown ? Drive.y : 0);
    output.Spot = float2(0, corner.y);
    return output;
}

// Fades the previous phase history into the new history target before new segments add.
float4 PhaseHistoryPS(Screen input) : SV_Target { return PhaseHistory.Load(int3(input.Position.xy, 0)) * Retention.x; }

// Presents the phase history on the audio background (11, 16, 20).
float4 PhasePresentPS(Screen input) : SV_Target
{
    float4 energy = PhaseHistory.Load(int3(input.Position.xy, 0));
    float level = ToneMap(1 - exp(-energy.a), Drive.w);
    float3 color = energy.a > 0 ? saturate(energy.rgb / energy.a) : 0;
    return float4(lerp(float3(11, 16, 20) / 255, color, level), 1);
}
