// VideoInspection.hlsl - GPU engineering analysis for the HDR Luminance and Video Level / Gamut
// displays (GpuVideoInspectionProcessor; Analyze, ReduceStatistics and Resolve, all cs_5_0,
// compiled with IEEE strictness).
//   Analyze           Dispatch(groups, 1, 1), 256 threads per group, one thread per source pixel
//   ReduceStatistics  Dispatch(1, 1, 1), folds the per-group records into one
//   Resolve           Dispatch((width + 15) / 16, (height + 15) / 16, 1) over the scope raster
// Bindings:
//   t0  the frame as uploaded by GpuTexturePool (R32_UInt words, see VideoPixels.hlsli)
//   t1  StructuredBuffer<double> light: 65536 entries of VideoInspectionAnalysis.LightTable for the
//       transfer, then 0, then 1/x for x = 1..39 (used for the double series below)
//   t2  StructuredBuffer<uint> density colours: entry n is the cell colour after n blends of
//       HdrPlotDensity's colour (red in the low byte)
//   t3  (ReduceStatistics) the per-group records
//   u0  R32_UInt scope-sized bins, cleared before Analyze: HDR hit counts, or for the violation map
//       the dimmed preview (rgb in bits 0..23, bit 24 = present) and flags (bits 25..27)
//   u1  (Resolve) the scope output, R8G8B8A8_UNorm
//   u2  (Analyze) per-group records / (ReduceStatistics) the single GpuInspectionStatistics record:
//       first, second, third, sample counts (uint), maximum nits, minimum RGB, maximum RGB, unused
//   t15 / b3  the frame's sample mask words and its enable flag (GpuSampleMaskBinding)
//   b0  288 bytes, GpuVideoInspectionProcessor.Constants (offsets in the declaration below)
// Shader model 5.0 doubles have only add, multiply, compare, min/max and float conversions, so
// division, logarithm and exponential are built from those: reciprocals by Newton steps from a
// float seed, ln by the atanh series and exp by its Taylor series, both with the 1/x table.
//
// Mirrors VideoInspectionView.RenderHdr / HdrDensityRenderer (nits per pixel from
// VideoInspectionAnalysis.Read + Nits, the HdrPlotAxis row, counts resolved with
// HdrPlotDensity; first = pixels over the limit, second = pixels with a component at or above
// full scale, maximum nits) and RenderViolations (VideoInspectionAnalysis.Read, IllegalCodes or
// the legal-RGB test, RGB excursions beyond the tolerance, OutsideGamut; the preview dimmed to
// 70/255 and red / yellow / magenta flags; first = illegal codes, second = RGB excursions,
// third = outside the target gamut, minimum and maximum RGB).

#include "VideoPixels.hlsli"

Texture2D<uint> Source : register(t0);
StructuredBuffer<double> Light : register(t1);
StructuredBuffer<uint> DensityColors : register(t2);
Texture2D<uint> Mask : register(t15);
RWTexture2D<uint> Bins : register(u0);
RWTexture2D<unorm float4> Output : register(u1);

struct Statistics
{
    uint First, Second, Third, Samples;
    double MaximumNits, MinimumRgb, MaximumRgb, Unused;
};

StructuredBuffer<Statistics> Partial : register(t3);
RWStructuredBuffer<Statistics> Records : register(u2);

cbuffer Inspection : register(b0)
{
    int4 Frame;         //   0: width, height, GpuFormat, HDR
    int4 Scope;         //  16: scope width, height, image width, image height
    int4 Map;           //  32: image left, image top, map height, groups
    int4 Signal;        //  48: transfer (1 PQ, 2 HLG), legal RGB, code range (HDR only), Display P3
    double2 Weights;    //  64: kr, kb
    double2 Hlg;        //  80: HLG peak, system gamma
    double2 Limits;     //  96: nit limit, RGB tolerance
    double2 Logs;       // 112: ln 2, 1 / ln 10001
    double4 Matrix[3];  // 128: source RGB to XYZ rows
    double2 EdgeA;      // 224: target edge terms a, b
    double2 EdgeB;      // 240: c, d
    double2 Corner;     // 256: primary 2 x, y
    double2 Area;       // 272: determinant, 0
};

cbuffer SampleMask : register(b3) { uint4 MaskEnabled; };

static const uint Threads = 256;

double Int(int value) { return (double)(float)value; }

double Reciprocal(double value)
{
    double r = (double)(1.0f / (float)value);
    r = r * (2 - value * r);
    return r * (2 - value * r);
}

double Inverse(int n) { return Light[65536 + n]; }

double Power2(int k) { return asdouble(0u, (uint)(k + 1023) << 20); }

// Natural logarithm of a positive finite value.
double Ln(double x)
{
    int e = (int)((asuint((float)x) >> 23) & 255) - 127;
    double m = x * Power2(-e);
    if (m > 1.4142135623730951) { m *= 0.5; e++; }
    if (m < 0.7071067811865476) { m *= 2; e--; }
    double s = (m - 1) * Reciprocal(m + 1), s2 = s * s, sum = 0;
    for (int n = 39; n >= 1; n -= 2) sum = sum * s2 + Inverse(n);
    return 2 * s * sum + Int(e) * Logs.x;
}

double Exp(double y)
{
    int k = (int)round((float)y * 1.44269504f);
    double r = y - Int(k) * Logs.x, sum = 1;
    for (int n = 27; n >= 1; n--) sum = 1 + sum * r * Inverse(n);
    return sum * Power2(k);
}

// VideoInspectionAnalysis.Linear: table interpolation, NaN read as 0.
double Linear(double encoded)
{
    double position = min(max(encoded, 0), 1) * 65535;
    int low = (int)(float)position, high = min(low + 1, 65535);
    return Light[low] + (Light[high] - Light[low]) * (position - Int(low));
}

bool Included(int x, int y)
{
    return MaskEnabled.x == 0 || (Mask.Load(int3(x >> 5, y, 0)) & (1u << (x & 31))) != 0;
}

struct SourceValue
{
    double3 Rgb;
    int3 Codes;   // red, green, blue codes, or Y', Cb, Cr
    int Scale;
    bool Yuv, Extended;
};

// VideoInspectionAnalysis.Read (with the signalled range for HDR, as ReadHdr does).
SourceValue Read(int x, int y)
{
    int format = Frame.z;
    bool signal = Frame.w != 0, limited = signal && Signal.z == 1;
    SourceValue read;
    read.Scale = FormatScale(format);
    read.Yuv = IsYuvFormat(format);
    read.Extended = format >= 5 && format <= 8;
    read.Codes = 0;
    if (read.Extended)
    {
        float3 values = IsFloatFormat(format) ? RawFloats(Source, x, y).rgb
            : (float3)RawCodes(Source, format, x, y, Frame.y).rgb / 32768;
        read.Rgb = (double3)values;
        if (limited) read.Rgb = (read.Rgb * 256 - 16) * Reciprocal(219);
        return read;
    }
    read.Codes = (int3)RawCodes(Source, format, x, y, Frame.y).rgb;
    double3 codes = double3(Int(read.Codes.x), Int(read.Codes.y), Int(read.Codes.z));
    if (format == 9)
    {
        read.Rgb = codes * Reciprocal(65535);
        if (limited) read.Rgb = (read.Rgb * 256 - 16) * Reciprocal(219);
        return read;
    }
    // VideoInspectionAnalysis.Range: YUV with no signalled range is limited, RGB is full.
    int multiplier = (read.Scale + 1) / 256;
    bool narrow = limited || (read.Yuv && !(signal && Signal.z == 2));
    double offset = narrow ? Int(16 * multiplier) : 0;
    double range = Reciprocal(narrow ? Int(219 * multiplier) : Int(read.Scale));
    if (!read.Yuv)
    {
        read.Rgb = (codes - offset) * range;
        return read;
    }
    double chroma = Reciprocal(narrow ? Int(224 * multiplier) : Int(read.Scale));
    double luma = (codes.x - offset) * range;
    double cb = (codes.y - Int(128 * multiplier)) * chroma, cr = (codes.z - Int(128 * multiplier)) * chroma;
    // DecodeWeights: Display P3 video decodes with the Rec. 709 weights.
    double kr = Signal.w != 0 ? Int(2126) * Reciprocal(10000) : Weights.x;
    double kb = Signal.w != 0 ? Int(722) * Reciprocal(10000) : Weights.y;
    double red = luma + 2 * (1 - kr) * cr, blue = luma + 2 * (1 - kb) * cb;
    read.Rgb = double3(red, (luma - kr * red - kb * blue) * Reciprocal(1 - kr - kb), blue);
    return read;
}

// VideoInspectionAnalysis.Nits.
double Nits(double3 rgb)
{
    double luminance = Weights.x * Linear(rgb.x) + (1 - Weights.x - Weights.y) * Linear(rgb.y) + Weights.y * Linear(rgb.z);
    if (Signal.x == 1) return luminance * 10000;
    return luminance > 0 ? Hlg.x * Exp(Hlg.y * Ln(luminance)) : 0;
}

// HdrPlotAxis.Row: 0 and below at the bottom, 10000 and above at the top, log10(1 + nits) between.
int HdrRow(double nits, int bottom, int height)
{
    if (!(nits > 0)) return bottom;
    if (nits >= 10000) return bottom - height;
    return bottom - (int)round((float)(Ln(1 + nits) * Logs.y * Int(height)));
}

// VideoInspectionAnalysis.OutsideGamut (the RGB excursion part is tested by the caller).
bool OutsideGamut(double3 rgb)
{
    double3 lightRgb = double3(Linear(rgb.x), Linear(rgb.y), Linear(rgb.z));
    if (lightRgb.x + lightRgb.y + lightRgb.z < 1e-12) return false;
    double3 xyz;
    [unroll] for (int row = 0; row < 3; row++)
        xyz[row] = Matrix[row].x * lightRgb.x + Matrix[row].y * lightRgb.y + Matrix[row].z * lightRgb.z;
    double sum = xyz.x + xyz.y + xyz.z;
    double2 chromaticity = sum > 1e-12 ? xyz.xy * Reciprocal(sum) : double2(0.3127, 0.3290);
    double2 d = chromaticity - Corner;
    double inverse = Reciprocal(Area.x);
    double red = (EdgeA.x * d.x + EdgeA.y * d.y) * inverse, blue = (EdgeB.x * d.x + EdgeB.y * d.y) * inverse;
    return red < -1e-5 || blue < -1e-5 || red + blue > 1 + 1e-5;
}

groupshared uint SharedCounts[4][Threads];
groupshared double SharedValues[3][Threads];

void Store(uint index, uint first, uint second, uint third, uint samples, double nits, double low, double high)
{
    SharedCounts[0][index] = first; SharedCounts[1][index] = second;
    SharedCounts[2][index] = third; SharedCounts[3][index] = samples;
    SharedValues[0][index] = nits; SharedValues[1][index] = low; SharedValues[2][index] = high;
}

// Tree reduction of the group's values; thread 0 writes the record.
void Reduce(uint index, uint record)
{
    GroupMemoryBarrierWithGroupSync();
    for (uint stride = Threads / 2; stride > 0; stride >>= 1)
    {
        if (index < stride)
        {
            [unroll] for (int i = 0; i < 4; i++) SharedCounts[i][index] += SharedCounts[i][index + stride];
            SharedValues[0][index] = max(SharedValues[0][index], SharedValues[0][index + stride]);
            SharedValues[1][index] = min(SharedValues[1][index], SharedValues[1][index + stride]);
            SharedValues[2][index] = max(SharedValues[2][index], SharedValues[2][index + stride]);
        }
        GroupMemoryBarrierWithGroupSync();
    }
    if (index == 0)
    {
        Statistics result;
        result.First = SharedCounts[0][0]; result.Second = SharedCounts[1][0];
        result.Third = SharedCounts[2][0]; result.Samples = SharedCounts[3][0];
        result.MaximumNits = SharedValues[0][0]; result.MinimumRgb = SharedValues[1][0];
        result.MaximumRgb = SharedValues[2][0]; result.Unused = 0;
        Records[record] = result;
    }
}

[numthreads(256, 1, 1)]
void Analyze(uint3 group : SV_GroupID, uint index : SV_GroupIndex)
{
    double infinity = asdouble(0u, 0x7ff00000u);
    uint first = 0, second = 0, third = 0, samples = 0;
    double nits = 0, low = infinity, high = -infinity;
    int pixel = group.x * Threads + index;
    if (pixel < Frame.x * Frame.y)
    {
        int x = pixel % Frame.x, y = pixel / Frame.x;
        bool included = Included(x, y);
        SourceValue read = Read(x, y);
        double minimum = min(read.Rgb.x, min(read.Rgb.y, read.Rgb.z));
        double maximum = max(read.Rgb.x, max(read.Rgb.y, read.Rgb.z));
        if (Frame.w != 0)
        {
            if (included)
            {
                samples = 1;
                low = minimum; high = maximum;
                nits = Nits(read.Rgb);
                first = nits > Limits.x ? 1 : 0;
                second = maximum >= 1 ? 1 : 0;
                int left = 55, right = Scope.x - 12, bottom = Scope.y - 42;
                int column = left + x * (right - left) / max(1, Frame.x - 1);
                int row = HdrRow(nits, bottom, bottom - 36);
                if ((uint)row < (uint)Scope.y) InterlockedAdd(Bins[int2(column, row)], 1);
                nits = max(nits, 0);
            }
        }
        else
        {
            uint flags = 0;
            if (included)
            {
                samples = 1;
                low = minimum; high = maximum;
                int m = read.Scale;
                bool illegal;
                if (read.Yuv)
                {
                    int k = m == 1023 ? 4 : 1;
                    illegal = read.Codes.x < 16 * k || read.Codes.x > 235 * k || read.Codes.y < 16 * k
                        || read.Codes.y > 240 * k || read.Codes.z < 16 * k || read.Codes.z > 240 * k;
                }
                else if (Signal.y == 0) illegal = false;
                else if (read.Extended)
                    illegal = !(minimum >= 0.0004730224609375) || !(maximum < 0.0071868896484375);
                else
                {
                    int k = m == 65535 ? 256 : m == 4095 ? 16 : m == 1023 ? 4 : 1;
                    illegal = min(read.Codes.x, min(read.Codes.y, read.Codes.z)) < 16 * k
                        || max(read.Codes.x, max(read.Codes.y, read.Codes.z)) > 235 * k;
                }
                bool outside = minimum < -Limits.y - 1e-9 || maximum > 1 + Limits.y + 1e-9;
                bool gamut = outside || OutsideGamut(read.Rgb);
                first = illegal ? 1 : 0; second = outside ? 1 : 0; third = gamut ? 1 : 0;
                flags = (illegal ? 1u : 0) | (outside ? 2u : 0) | (gamut ? 4u : 0);
            }
            // Each source pixel covers the map cells between its scaled edges; a source pixel
            // that shares its cells with the next one leaves the preview to that one.
            int imageWidth = Scope.z, imageHeight = Scope.w;
            int left = x * imageWidth / Frame.x, right = (x + 1) * imageWidth / Frame.x;
            int top = y * imageHeight / Frame.y, bottom = (y + 1) * imageHeight / Frame.y;
            bool preview = top < bottom && left < right;
            if (flags != 0 || preview)
            {
                float3 dim = floor(saturate((float3)read.Rgb) * 70);
                uint value = flags << 25 | (preview ? 1u << 24 | (uint)dim.r | (uint)dim.g << 8 | (uint)dim.b << 16 : 0);
                for (int row = top; row < max(top + 1, bottom); row++)
                    for (int column = left; column < max(left + 1, right); column++)
                        InterlockedOr(Bins[int2(column + Map.x, row + Map.y)], value);
            }
        }
    }
    Store(index, first, second, third, samples, nits, low, high);
    Reduce(index, group.x);
}

[numthreads(256, 1, 1)]
void ReduceStatistics(uint index : SV_GroupIndex)
{
    double infinity = asdouble(0u, 0x7ff00000u);
    uint first = 0, second = 0, third = 0, samples = 0;
    double nits = 0, low = infinity, high = -infinity;
    for (int record = index; record < Map.w; record += Threads)
    {
        Statistics part = Partial[record];
        first += part.First; second += part.Second; third += part.Third; samples += part.Samples;
        nits = max(nits, part.MaximumNits);
        low = min(low, part.MinimumRgb);
        high = max(high, part.MaximumRgb);
    }
    Store(index, first, second, third, samples, nits, low, high);
    Reduce(index, 0);
}

[numthreads(16, 16, 1)]
void Resolve(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Scope.x || (int)id.y >= Scope.y) return;
    uint cell = Bins[id.xy];
    float4 color = 0;
    if (Frame.w != 0)
    {
        if (cell != 0)
        {
            uint packed = DensityColors[min(cell, 255)];
            color = float4(packed & 255, (packed >> 8) & 255, (packed >> 16) & 255, 255) / 255;
        }
    }
    else
    {
        uint flags = cell >> 25;
        if ((flags & 1) != 0) color = float4(255, 50, 50, 255) / 255;
        else if ((flags & 2) != 0) color = float4(255, 230, 25, 255) / 255;
        else if (flags != 0) color = float4(230, 60, 230, 255) / 255;
        else if ((cell & (1u << 24)) != 0) color = float4(cell & 255, (cell >> 8) & 255, (cell >> 16) & 255, 255) / 255;
    }
    Output[id.xy] = color;
}
