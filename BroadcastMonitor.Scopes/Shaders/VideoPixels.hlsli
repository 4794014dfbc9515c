// VideoPixels.hlsli - raw frame readers shared by PictureProcess, LutProcess, VideoInspection,
// ScopeTrace and VolumeScope (included from the shader directory, see NativeShaderCompiler).
//
// A frame reaches the GPU through GpuTexturePool.Rent as an R32_UInt texture with one texel per
// four bytes of a row (rows padded to whole words); Gbrp16 stacks its planes as rows: green
// 0..H-1, blue H..2H-1, red 2H..3H-1. The format selector is VideoPixelLayoutInfo.GpuFormat(frame):
//   0 Bgra8, 1 Uyvy8, 2 V210, 3 Rgb10 (big-endian words), 4 Rgb12 (36-bit little-endian bit stream),
//   5 Bgra16 (32768 = 1.0), 6 BgraFloat, 7 opaque Bgra16, 8 opaque BgraFloat, 9 Gbrp16.
// The component layouts follow Core's PixelBufferReader and VideoInspectionAnalysis.Read.

bool IsYuvFormat(int format) { return format == 1 || format == 2; }
bool IsFloatFormat(int format) { return format == 6 || format == 8; }

// Code scale of a format (VideoPixelLayoutInfo.Scale).
int FormatScale(int format)
{
    return format == 2 || format == 3 ? 1023 : format == 4 ? 4095 : format == 9 ? 65535
        : format == 5 || format == 6 || format == 7 || format == 8 ? 32768 : 255;
}

uint ByteSwap(uint word)
{
    return (word << 24) | ((word & 0xff00) << 8) | ((word >> 8) & 0xff00) | (word >> 24);
}

// `count` (at most 24) bits starting at bit `bit` of a row read as a little-endian bit stream.
uint RawBits(Texture2D<uint> raw, uint bit, int row, uint count)
{
    uint word = bit >> 5, shift = bit & 31;
    uint value = raw.Load(int3(word, row, 0)) >> shift;
    if (shift + count > 32) value |= raw.Load(int3(word + 1, row, 0)) << (32 - shift);
    return value & ((1u << count) - 1);
}

// Component codes of pixel (x, y) of an integer format: red, green, blue, alpha for RGB formats
// (alpha 255 where the format has none), Y', Cb, Cr, 0 for Uyvy8 and V210.
uint4 RawCodes(Texture2D<uint> raw, int format, int x, int y, int height)
{
    if (format == 1)
    {
        uint pair = raw.Load(int3(x >> 1, y, 0));
        return uint4((x & 1) != 0 ? pair >> 24 : (pair >> 8) & 255, pair & 255, (pair >> 16) & 255, 0);
    }
    if (format == 2)
    {
        int local = x % 6, base = x / 6 * 4;
        int components[3] = { local * 2 + 1, local / 2 * 4, local / 2 * 4 + 2 };
        uint4 codes = 0;
        [unroll] for (int i = 0; i < 3; i++)
            codes[i] = (raw.Load(int3(base + components[i] / 3, y, 0)) >> (components[i] % 3 * 10)) & 1023;
        return codes;
    }
    if (format == 3)
    {
        uint word = ByteSwap(raw.Load(int3(x, y, 0)));
        return uint4((word >> 20) & 1023, (word >> 10) & 1023, word & 1023, 255);
    }
    if (format == 4)
        return uint4(RawBits(raw, x * 36, y, 12), RawBits(raw, x * 36 + 12, y, 12), RawBits(raw, x * 36 + 24, y, 12), 255);
    if (format == 5 || format == 7)
    {
        uint low = raw.Load(int3(x * 2, y, 0)), high = raw.Load(int3(x * 2 + 1, y, 0));
        return uint4(high & 0xffff, low >> 16, low & 0xffff, high >> 16);
    }
    if (format == 9)
    {
        uint shift = (x & 1) * 16;
        return uint4((raw.Load(int3(x >> 1, y + 2 * height, 0)) >> shift) & 0xffff,
            (raw.Load(int3(x >> 1, y, 0)) >> shift) & 0xffff,
            (raw.Load(int3(x >> 1, y + height, 0)) >> shift) & 0xffff, 65535);
    }
    uint word = raw.Load(int3(x, y, 0));
    return uint4((word >> 16) & 255, (word >> 8) & 255, word & 255, word >> 24);
}

// Red, green, blue, alpha of a BgraFloat pixel.
float4 RawFloats(Texture2D<uint> raw, int x, int y)
{
    return float4(asfloat(raw.Load(int3(x * 4 + 2, y, 0))), asfloat(raw.Load(int3(x * 4 + 1, y, 0))),
        asfloat(raw.Load(int3(x * 4, y, 0))), asfloat(raw.Load(int3(x * 4 + 3, y, 0))));
}
