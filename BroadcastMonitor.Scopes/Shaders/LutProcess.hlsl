// LutProcess.hlsl - resident source LUT (GpuLutProcessor.Dispatch; entries CSMain, CSMain12 for
// Rgb12 and CSMain16 for Bgra16, all cs_5_0 in 16x16 groups).
//   t0  the source frame as uploaded by GpuTexturePool (R32_UInt words, see VideoPixels.hlsli)
//   t1  the table: R32G32B32A32_Float, Size*Size texels wide and Size high; entry (r, g, b) is the
//       texel (r + Size * g, b), red fastest as in the Cube file
//   u0  the result as R32_UInt words in the layout LutFrameProcessor.RentResult gives the frame:
//       Bgra8 stays Bgra8, Rgb10 stays Rgb10, Rgb12 stays Rgb12 (9 words per 8 pixels), Bgra16
//       stays Bgra16 (2 words), BgraFloat stays BgraFloat and Gbrp16 becomes BgraFloat (4 words)
//   b0  64 bytes of floats: width, height, GpuFormat, size, domain min (xyz, pad), domain max
//       (xyz, pad), colour space, full range, pad, pad
// One thread per pixel (CSMain, CSMain16) or per 8 pixels (CSMain12, whose dispatch width is
// (width + 7) / 8). Mirrors LutFrameProcessor.ApplyCpu / ApplyBgra16 / ApplyPlanar16: codes are
// normalized by the format scale, sampled with CubeLut.Sample, clamped to 0..1 and rounded half up
// back to codes; stored alpha is kept (Gbrp16 gets alpha 1).

#include "VideoPixels.hlsli"

Texture2D<uint> Source : register(t0);
Texture2D<float4> Table : register(t1);
RWTexture2D<uint> Result : register(u0);

cbuffer Lut : register(b0)
{
    float4 Shape;      // width, height, format, size
    float4 DomainMin;
    float4 DomainMax;
    float4 Signal;     // colour space, full range (the resident formats are RGB and need neither)
};

float3 Entry(int3 index, int size) { return Table.Load(int3(index.x + size * index.y, index.z, 0)).rgb; }

// CubeLut.Sample followed by the clamp every CPU path applies.
float3 LutSample(float3 rgb)
{
    int size = (int)Shape.w;
    float3 position = saturate((rgb - DomainMin.xyz) / (DomainMax.xyz - DomainMin.xyz)) * (size - 1);
    int3 cell = min((int3)position, size - 2);
    float3 t = position - cell;
    float3 low = lerp(lerp(Entry(cell, size), Entry(cell + int3(1, 0, 0), size), t.x),
        lerp(Entry(cell + int3(0, 1, 0), size), Entry(cell + int3(1, 1, 0), size), t.x), t.y);
    float3 high = lerp(lerp(Entry(cell + int3(0, 0, 1), size), Entry(cell + int3(1, 0, 1), size), t.x),
        lerp(Entry(cell + int3(0, 1, 1), size), Entry(cell + int3(1, 1, 1), size), t.x), t.y);
    return saturate(lerp(low, high, t.z));
}

uint3 Codes(float3 rgb, float scale) { return (uint3)floor(LutSample(rgb / scale) * scale + 0.5f); }

[numthreads(16, 16, 1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    int x = id.x, y = id.y, format = (int)Shape.z;
    if (x >= (int)Shape.x || y >= (int)Shape.y) return;
    if (IsFloatFormat(format) || format == 9)
    {
        float4 value;
        if (format == 9)
            value = float4(LutSample((float3)RawCodes(Source, 9, x, y, (int)Shape.y).rgb / 65535.0f), 1);
        else
        {
            float4 input = RawFloats(Source, x, y);
            value = float4(LutSample(input.rgb), input.a);
        }
        Result[int2(x * 4, y)] = asuint(value.b);
        Result[int2(x * 4 + 1, y)] = asuint(value.g);
        Result[int2(x * 4 + 2, y)] = asuint(value.r);
        Result[int2(x * 4 + 3, y)] = asuint(value.a);
        return;
    }
    uint4 input = RawCodes(Source, format, x, y, (int)Shape.y);
    if (format == 3)
    {
        uint3 codes = Codes((float3)input.rgb, 1023);
        Result[int2(x, y)] = ByteSwap(codes.r << 20 | codes.g << 10 | codes.b);
        return;
    }
    uint3 codes = Codes((float3)input.rgb, 255);
    Result[int2(x, y)] = codes.b | codes.g << 8 | codes.r << 16 | input.a << 24;
}

[numthreads(16, 16, 1)]
void CSMain12(uint3 id : SV_DispatchThreadID)
{
    int first = id.x * 8, y = id.y, width = (int)Shape.x;
    if (first >= width || y >= (int)Shape.y) return;
    // Eight pixels are 288 bits, nine whole words; pixels past the row end stay zero, as the CPU
    // clears the row before packing.
    uint words[9] = { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
    [unroll] for (int pixel = 0; pixel < 8; pixel++)
    {
        if (first + pixel < width)
        {
            uint3 codes = Codes((float3)RawCodes(Source, 4, first + pixel, y, (int)Shape.y).rgb, 4095);
            [unroll] for (int component = 0; component < 3; component++)
            {
                uint bit = pixel * 36 + component * 12, word = bit >> 5, shift = bit & 31;
                words[word] |= codes[component] << shift;
                if (shift > 20) words[word + 1] |= codes[component] >> (32 - shift);
            }
        }
    }
    [unroll] for (int word = 0; word < 9; word++) Result[int2(id.x * 9 + word, y)] = words[word];
}

[numthreads(16, 16, 1)]
void CSMain16(uint3 id : SV_DispatchThreadID)
{
    int x = id.x, y = id.y;
    if (x >= (int)Shape.x || y >= (int)Shape.y) return;
    uint4 input = RawCodes(Source, 5, x, y, (int)Shape.y);
    uint3 codes = Codes((float3)input.rgb, 32768);
    Result[int2(x * 2, y)] = codes.b | codes.g << 16;
    Result[int2(x * 2 + 1, y)] = codes.r | input.a << 16;
}
