// AudioRta.hlsl - the spectrum analyser panel drawn in one full-screen triangle
// (GpuRtaProcessor.Draw; ScreenVS vs_5_0 and RtaPS ps_5_0, Draw(3, 0) over the whole surface).
//   t0  Texture2DArray<float> (R32_Float) of dB magnitudes, bins wrapped into rows of the texture
//       width: slices 0..899 the waterfall ring (the newest at `head`, older rows after it), 900
//       the current spectrum (or 900 + i for channel i), 901 the second (Stereo / M-S) spectrum
//   t1  Texture2DArray<float> (R16_Float) 512 x 900, one slice per channel: the multichannel
//       waterfall ring, 512 log-spaced frequency columns, the newest row at `history head`
//   b0  1088 bytes: logical width, height, dpi x, dpi y | sample rate (0 = no spectrum), FFT size,
//       head, filled | trace width, enhanced-bass bins (137 or 0), trace count, per-channel mode |
//       history head, history filled, history channels, 512 | 64 channel colours (rgb, 0)
// Everything the WPF layer draws over the surface (grid, labels, borders) is left to it; this
// pass draws what AudioScopeView.DrawSpectrum leaves to the hardware path:
//  - the background (11, 16, 20);
//  - the spectra as DrawAdditiveSpectra does: 1.25 x trace width lines at 70 % opacity through
//    one point per DIP column (BinForFrequency of the log-spaced column frequency), each adding
//    its channel colour by coverage, the background dimmed by the highest coverage (one trace
//    thus looks like the single outline the CPU draws in channel colour 0);
//  - the waterfall as AudioWaterfallBitmap.Image (mean power over the rows a pixel covers on the
//    AudioWaterfallTimeScale, mapped -100..0 dB onto the blue-cyan-green-orange-red palette) or,
//    with channel history, as AudioChannelWaterfallBitmap (per-channel mean power blended by
//    AudioChannelWaterfallAnalysis.Composite).

Texture2DArray<float> Spectra : register(t0);
Texture2DArray<float> ChannelHistory : register(t1);

cbuffer Rta : register(b0)
{
    float4 Surface;    // logical width, logical height, dpi x, dpi y
    float4 Spectrum;   // sample rate, FFT size, head, filled
    float4 Traces;     // trace width, bass bins, trace count, per-channel mode
    float4 History;    // history head, history filled, channels, 512
    float4 ChannelColors[64];
};

static const float3 Background = float3(11, 16, 20) / 255;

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

// AudioSpectrumReading.BinForFrequency.
int BinForFrequency(float frequency)
{
    float rate = Spectrum.x, size = Spectrum.y;
    int bass = (int)Traces.y;
    if (bass > 0 && frequency < bass * rate / (size * 4))
        return clamp((int)round(frequency * size * 4 / rate), 0, bass - 1);
    return bass + clamp((int)round(frequency * size / rate), 0, (int)size / 2);
}

float Magnitude(int bin, int slice)
{
    uint width, rows, slices;
    Spectra.GetDimensions(width, rows, slices);
    return Spectra.Load(int4(bin % width, bin / width, slice, 0));
}

// 10 log10 of the overlap-weighted mean power of the waterfall rows one pixel row covers
// (AudioWaterfallTimeScale.RowAtPixel: 15 (61^(pixel / height) - 1)).
float RowAtPixel(float pixel, float height) { return 15 * (exp(saturate(pixel / max(1, height)) * log(61)) - 1); }

// AudioWaterfallBitmap palette, -100..0 dB over 256 entries.
float3 Palette(int index)
{
    float position = index / 255.0;
    float3 color;
    if (position < .25) color = float3(0, 0, round(position * 4 * 180));
    else if (position < .5) color = float3(0, round((position - .25) * 4 * 220), 180);
    else if (position < .75) color = float3(round((position - .5) * 4 * 245), 220, round((.75 - position) * 4 * 180));
    else color = float3(255, round((1 - position) * 4 * 220), 0);
    return color / 255;
}

float3 SpectrumWaterfall(float2 dip, float left, float right, float top, float height, float maximum)
{
    int width = (int)ceil(right - left);
    int x = (int)floor(dip.x - left), y = (int)floor(dip.y - top);
    float start = RowAtPixel(y, height), end = min(Spectrum.w, RowAtPixel(y + 1, height));
    if (end <= start) return Background;
    int bins = (int)Spectrum.y / 2 + 1 + (int)Traces.y;
    int bin = min(BinForFrequency(20 * pow(maximum / 20, x / (float)max(1, width - 1))), bins - 1);
    float sum = 0;
    for (int row = (int)floor(start); row < (int)ceil(end); row++)
    {
        float duration = max(0, min(end, row + 1) - max(start, row));
        sum += duration * pow(10, Magnitude(bin, ((int)Spectrum.z + row) % 900) / 10);
    }
    float displayed = 10 * log10(max(1e-12, sum / (end - start)));
    return Palette(clamp((int)round((displayed + 100) * 2.55), 0, 255));
}

float3 ChannelWaterfall(float2 dip, float left, float right, float top, float height)
{
    int columns = (int)ceil(right - left), lines = (int)ceil(height);
    int x = min((int)floor((dip.x - left) / (right - left) * columns), columns - 1);
    int y = min((int)floor((dip.y - top) / height * lines), lines - 1);
    float start = RowAtPixel(y, height), end = min(History.y, RowAtPixel(y + 1, height));
    if (end <= start) return Background;
    int column = (int)round(x / max(1.0, columns - 1) * 511);
    float3 sum = 0;
    for (int channel = 0; channel < (int)History.z; channel++)
    {
        float power = 0;
        for (int row = (int)floor(start); row < (int)ceil(end); row++)
        {
            float duration = max(0, min(end, row + 1) - max(start, row));
            power += duration * pow(10, ChannelHistory.Load(int4(column, ((int)History.x + row) % 900, channel, 0)) / 10);
        }
        float db = 10 * log10(max(1e-12, power / (end - start)));
        float amplitude = saturate((db + 85) / 85);
        sum += ChannelColors[min(channel, 63)].rgb * amplitude * amplitude * .5;
    }
    float maximum = max(sum.r, max(sum.g, sum.b));
    if (maximum == 0) return Background;
    float gain = (1 - exp(-6 * maximum)) / maximum;
    return round(float3(11, 16, 20) + float3(244, 239, 235) * sum * gain) / 255;
}

// Distance in device pixels from `p` to the segment a-b.
float Distance(float2 p, float2 a, float2 b)
{
    float2 along = b - a;
    float t = saturate(dot(p - a, along) / max(dot(along, along), 1e-6));
    return length(p - (a + along * t));
}

float4 RtaPS(Screen input) : SV_Target
{
    float2 dpi = Surface.zw;
    float2 dip = input.Position.xy / dpi;
    float logicalWidth = Surface.x, logicalHeight = Surface.y;
    float maximum = min(20000, Spectrum.x / 2);
    if (logicalWidth < 100 || logicalHeight < 140 || Spectrum.x <= 0 || maximum <= 20) return float4(Background, 1);
    float left = 43, right = max(left + 1, logicalWidth - 12), top = 30;
    float bottom = max(top + 55, logicalHeight * .46);
    float waterfallTop = bottom + 20, waterfallBottom = logicalHeight - 17;
    if (dip.x >= left && dip.x < right && dip.y >= waterfallTop && dip.y < waterfallBottom)
        return float4(History.z > 0 ? ChannelWaterfall(dip, left, right, waterfallTop, waterfallBottom - waterfallTop)
            : SpectrumWaterfall(dip, left, right, waterfallTop, waterfallBottom - waterfallTop, maximum), 1);
    if (dip.x < left || dip.x >= right || dip.y < top || dip.y >= bottom) return float4(Background, 1);
    float width = right - left, steps = max(1, ceil(width) - 1);
    int last = (int)width, bins = (int)Spectrum.y / 2 + 1 + (int)Traces.y;
    float halfWidth = .625 * Traces.x * dpi.y;
    int reach = (int)ceil(.625 * Traces.x) + 2;
    int centre = (int)floor(dip.x - left);
    float3 added = 0;
    float strongest = 0;
    for (int trace = 0; trace < (int)Traces.z; trace++)
    {
        float nearest = 1e9;
        float2 previous = 0;
        for (int column = max(0, centre - reach); column <= min(last, centre + reach + 1); column++)
        {
            float frequency = 20 * pow(maximum / 20, min(column, steps) / steps);
            float db = clamp(Magnitude(min(BinForFrequency(frequency), bins - 1), 900 + trace), -100, 0);
            float2 here = float2(left + column, top + (bottom - top) * -db / 100) * dpi;
            if (column > max(0, centre - reach)) nearest = min(nearest, Distance(input.Position.xy, previous, here));
            previous = here;
        }
        float coverage = .7 * saturate(halfWidth + .5 - nearest);
        added += ChannelColors[min(trace, 63)].rgb * coverage;
        strongest = max(strongest, coverage);
    }
    return float4(saturate(added + Background * (1 - strongest)), 1);
}
