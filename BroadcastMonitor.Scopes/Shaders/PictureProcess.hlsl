// PictureProcess.hlsl - the Picture display and the comparison pictures on the GPU
// (GpuPictureProcessor.Dispatch; CSMain and CSComparison, cs_5_0 in 16x16 groups over the output,
// OutputWidth x OutputHeight or the frame size when those are 0).
//   t0  the frame as uploaded by GpuTexturePool (R32_UInt words, see VideoPixels.hlsli), or the
//       resident LUT result in the same layout
//   t1  (Luminance view) ComponentReader.GetLinearLightTable for the frame: 4096 x 16 R32_UInt,
//       entry n at (n % 4096, n / 4096), codes 0..scale
//   t2  (skin guide) the guide's cell mask as VideoSampleMask words (R32_UInt, bit x & 31 of word
//       x >> 5 in row y)
//   u0  the output picture, R8G8B8A8_UNorm
//   b0  176 bytes, 44 ints in the order GpuPictureProcessor.Dispatch writes them (see V[] below)
//
// CSMain mirrors VideoPreviewView.RenderPicture and the helpers it calls: broadcast limiting
// (PictureBroadcastLimiter.Clip), the channel views of RenderBgra / RenderYuv (ComponentReader
// hue, saturation and Rec. 709 luma, PictureHueSaturation, VectorscopeTraceColor chroma colours),
// PictureLuminance, false colour (ExposureColorMapping, returning early as the CPU does), skin
// isolation (PictureSkinZebra.RenderIsolation and its Matcher), PictureDetail sharpening and focus
// peaking, the RGB channel mask, PictureToneInspection, the Display P3 to sRGB conversion
// (DisplayColor), monochrome, invert and PictureTransparency's checkerboard. Scaling is nearest
// source pixel, x * width / output width, as RenderBgra does.
// The zebra overlays mirror PictureOverlays.Render: every zebra draws PictureZebraPattern's moving
// diagonal stripes (16-pixel period, half on, shifted by the phase) over the pixels it flags, in
// its colour: high (red), low (blue), band (green), hue band (yellow), saturation below the
// threshold (cyan), gamut (magenta) and the skin zebra (orange); a later one in that list wins.
// The YUV matrix comes from the c, d, e, f coefficients GpuPictureProcessor sends; luminance, the
// hue/saturation view, the Cb/Cr view colours and Luma Target follow the frame's colour space
// (flag bits 15..17, ColorSpace); skin weights are Rec. 709.
//
// CSComparison mirrors ComparisonPicture.Render for one source: the canvas places the frame
// (sample at pixel centres of the canvas, Left/Top offsets, horizontal and vertical scale), samples
// outside the frame are black, and with ComparisonLuma the intensity the tints compare is written
// as grey (ComparisonPicture.Intensity), otherwise the channel's RGB (ComparisonPicture.Rgb).

#include "VideoPixels.hlsli"

Texture2D<uint> Raw : register(t0);
Texture2D<uint> LinearTable : register(t1);
Texture2D<uint> Cells : register(t2);
RWTexture2D<unorm float4> Output : register(u0);

cbuffer Picture : register(b0) { int4 V[11]; };

// V[0] width, height, GpuFormat, channel | V[1] grayscale, flags, zebra phase, tone |
// V[2] YUV coefficients Cb->B, Cb->G, Cr->G, Cr->R (x256) | V[3] high, low, band lower, band
// upper zebra levels (offset * 100 + percent * range) | V[4] detail (-1 peaking, else strength),
// detail threshold, luma target lower, upper | V[5] canvas width, height, left, top |
// V[6] output width, height, comparison luma, peaking colour | V[7] hue start, hue end (x1536),
// saturation threshold, gamut zebra | V[8] skin hue low, high (sextants), saturation low, high
// (float bits) | V[9] luminosity low, high (float bits), skin mode, skin display |
// V[10] canvas scale, vertical scale (float bits), alpha mode, guide slot.
// Flags: 1 high, 2 low, 4 band, 8 hue band, 16 saturation zebra, 32 preserve false-colour detail,
// 64 invert, 128 monochrome, bits 8..10 RGB channels, 2048 transparency, 4096 Display P3 source,
// 8192 Display P3 conversion, 16384 broadcast limits, bits 15..17 the frame's VideoColorSpace
// (0 unknown, 1 Rec. 601, 2 Rec. 709, 3 Rec. 2020, 4 Display P3).
#define Width V[0].x
#define Height V[0].y
#define Format V[0].z
#define Channel V[0].w
#define Flags V[1].y
#define Space ((V[1].y >> 15) & 7)

static const int Rgb = 0, Red = 1, Green = 2, Blue = 3, Alpha = 4, LumaView = 5, Hue = 6, Saturation = 7, Cb = 8,
    Cr = 9, FalseColor = 10, HueSaturationView = 11, FalseColorB = 12, FalseColorC = 13, LumaTarget = 14, Luminance = 15;

int DivideRound(int numerator, int denominator)
{
    return numerator >= 0 ? (numerator + denominator / 2) / denominator : -((-numerator + denominator / 2) / denominator);
}

// ComponentReader.Rec709Luma on codes.
int Rec709Luma(int3 rgb) { return (int)((13933u * (uint)rgb.r + 46871u * (uint)rgb.g + 4732u * (uint)rgb.b + 32768u) >> 16); }

struct Pixel
{
    int3 Codes;       // native R'G'B' (RGB formats) or Y'CbCr (YUV formats)
    float3 Display;   // 8-bit R'G'B' before clamping (the BGRA conversion of the frame)
    float3 Signal;    // Display without the conversion's clamp of sub-black Y' (the gamut zebra)
    float Alpha;      // 0..1, 1 where the format has none or the frame is opaque
    int Luma, Black, Range, Scale;
    bool Yuv;
};

Pixel Decode(int x, int y)
{
    Pixel pixel;
    int format = Format;
    pixel.Yuv = IsYuvFormat(format);
    pixel.Scale = FormatScale(format);
    pixel.Alpha = 1;
    if (IsFloatFormat(format))
    {
        float4 value = RawFloats(Raw, x, y);
        if ((Flags & 16384) != 0) value.rgb = saturate(value.rgb);
        pixel.Codes = (int3)round(saturate(value.rgb) * 32768);
        pixel.Alpha = format == 6 ? saturate(value.a) : 1;
    }
    else
    {
        uint4 codes = RawCodes(Raw, format, x, y, Height);
        if ((Flags & 16384) != 0)
        {
            if (pixel.Yuv) codes.x = clamp(codes.x, format == 2 ? 64u : 16u, format == 2 ? 940u : 235u);
            if (format == 5 || format == 7) codes.rgb = min(codes.rgb, 32768u);
        }
        pixel.Codes = (int3)codes.xyz;
        if (format == 0 || format == 5) pixel.Alpha = codes.a / (format == 0 ? 255.0 : 32768.0);
    }
    if (V[10].z == 0) pixel.Alpha = 1;
    if (pixel.Yuv)
    {
        int m = format == 2 ? 4 : 1;
        float y8 = pixel.Codes.x / (float)m - 16, cb8 = pixel.Codes.y / (float)m - 128, cr8 = pixel.Codes.z / (float)m - 128;
        float luma = y8 * 255 / 219;
        float3 chroma = float3(cr8 * V[2].w, cb8 * V[2].y + cr8 * V[2].z, cb8 * V[2].x) / 256;
        pixel.Signal = luma + chroma;
        // DisplayConversion.WritePixel: max(0, Y' - black) before the chroma is added.
        pixel.Display = max(0, luma) + chroma;
        pixel.Luma = pixel.Codes.x;
        pixel.Black = 16 * m;
        pixel.Range = 219 * m;
        return pixel;
    }
    pixel.Display = pixel.Scale == 255 ? (float3)pixel.Codes : round((float3)pixel.Codes * 255 / pixel.Scale);
    pixel.Signal = pixel.Display;
    pixel.Luma = Rec709Luma(pixel.Codes);
    pixel.Black = 0;
    pixel.Range = pixel.Scale;
    return pixel;
}

int3 Bytes(float3 display) { return (int3)clamp(round(display), 0, 255); }

// ComponentReader.HueSaturation at scale 255: hue 0..1535, saturation 0..255.
int2 HueSaturation(int3 rgb)
{
    rgb = max(rgb, 0);
    int maximum = max(rgb.r, max(rgb.g, rgb.b)), chroma = maximum - min(rgb.r, min(rgb.g, rgb.b));
    if (chroma == 0) return 0;
    int hue = maximum == rgb.r ? DivideRound((rgb.g - rgb.b) * 256, chroma)
        : maximum == rgb.g ? 512 + DivideRound((rgb.b - rgb.r) * 256, chroma)
        : 1024 + DivideRound((rgb.r - rgb.g) * 256, chroma);
    hue += hue < 0 ? 1536 : hue >= 1536 ? -1536 : 0;
    return int2(hue, (chroma * 255 + maximum / 2) / maximum);
}

int3 HueColor(int hue)
{
    hue = (hue % 1536 + 1536) % 1536;
    int fraction = hue & 255;
    switch (hue >> 8)
    {
        case 0: return int3(255, fraction, 0);
        case 1: return int3(255 - fraction, 255, 0);
        case 2: return int3(0, 255, fraction);
        case 3: return int3(0, 255 - fraction, 255);
        case 4: return int3(fraction, 0, 255);
        default: return int3(255, 0, 255 - fraction);
    }
}

// VectorscopeTraceColor.FromFullRangeChroma at scale 255 (the frame's weights), as R, G, B.
int3 ChromaColor(int cb, int cr)
{
    int u = cb - 128, v = cr - 128;
    float4 weights = Space == 1 ? float4(91881, -22553, -46802, 116130) : Space == 3 ? float4(96639, -10784, -37444, 123299)
        : float4(103206, -12275, -30677, 121609);
    float denominator = 255.0 * 65536;
    return clamp(int3(128 + (int)round(v * weights.x * 255 / denominator),
        128 + (int)round((u * weights.y + v * weights.z) * 255 / denominator),
        128 + (int)round(u * weights.w * 255 / denominator)), 0, 255);
}

// PictureHueSaturation.FromRgb (PictureHueSaturation.Coefficients): the chroma alone, rebuilt at luma 0.5.
int3 HueSaturationColor(int3 rgb)
{
    if (rgb.r == rgb.g && rgb.g == rgb.b) return 128;
    float kr = Space == 1 ? .299 : Space == 3 ? .2627 : .2126, kb = Space == 1 ? .114 : Space == 3 ? .0593 : .0722, kg = 1 - kr - kb;
    float3 value = rgb / 255.0;
    float luma = kr * value.r + kg * value.g + kb * value.b;
    float cb = (value.b - luma) / (2 * (1 - kb)), cr = (value.r - luma) / (2 * (1 - kr));
    float red = .5 + 2 * (1 - kr) * cr, blue = .5 + 2 * (1 - kb) * cb;
    float green = (.5 - kr * red - kb * blue) / kg;
    return (int3)floor(saturate(float3(red, green, blue)) * 255 + .5);
}

// ExposureColorMapping.Map and its palettes (A, B, C and Luma Target).
int3 Shade(int3 color, int level, int range, int lower, int upper, bool preserve)
{
    if (!preserve) return color;
    int progress = clamp(level - lower * range, 0, (upper - lower) * range);
    int scale = 166 + (int)((float)progress * 89 / ((upper - lower) * range));
    return (color * scale + 127) / 255;
}

int3 Exposure(int luma, int black, int range, bool preserve, int channel, int lower, int upper)
{
    int scaled = (luma - black) * 200;
    if (channel == LumaTarget)
    {
        int y = clamp((int)(((float)scaled * 255 + 100.0 * range) / (200.0 * range)), 0, 255);
        int minimum = lower * 2 * range, maximum = upper * 2 * range;
        bool below = scaled < minimum;
        if (!below && scaled <= maximum) return y;
        int distance = below ? minimum - scaled : scaled - maximum, span = below ? minimum : 200 * range - maximum;
        int saturation = span <= 0 ? 255 : 51 + (int)((float)clamp(distance, 0, span) * 204 / span);
        int weight = Space == 3 ? below ? 593 : 2627 : Space == 1 ? below ? 1140 : 2990 : below ? 722 : 2126;
        int unclipped = min(y * 10000 / weight, (255 - y) * 10000 / (10000 - weight)) * saturation / 255;
        int red = y - (unclipped * weight + 5000) / 10000, blue = y + (unclipped * (10000 - weight) + 5000) / 10000;
        return below ? int3(blue, red, red) : int3(red, red, blue);
    }
    if (channel == FalseColorC)
    {
        int3 stops[5] = { int3(255, 0, 255), int3(255, 0, 0), int3(0, 255, 0), int3(0, 255, 255), int3(0, 0, 255) };
        int value = clamp(scaled, 0, 200 * range), width = 50 * range;
        int index = min(value / width, 3), remainder = value - index * width;
        return (int3)(((float3)stops[index] * (width - remainder) + (float3)stops[index + 1] * remainder + width / 2) / width);
    }
    int top = channel == FalseColorB ? 190 : 198, clip = channel == FalseColorB ? 160 : 194;
    if (scaled < 5 * range) return Shade(int3(255, 0, 179), scaled, range, -20, 5, preserve);
    if (scaled <= 8 * range) return Shade(int3(255, 0, 0), scaled, range, 5, 8, preserve);
    if (scaled >= top * range) return Shade(int3(0, 0, 255), scaled, range, top, 220, preserve);
    if (scaled >= clip * range) return Shade(int3(0, 255, 255), scaled, range, clip, top, preserve);
    if (scaled >= 104 * range && scaled <= 112 * range) return Shade(int3(179, 179, 255), scaled, range, 104, 112, preserve);
    if (scaled >= 76 * range && scaled <= 84 * range) return Shade(int3(0, 255, 0), scaled, range, 76, 84, preserve);
    return clamp(((luma - black) * 255 + range / 2) / range, 0, 255);
}

// The channel view of one pixel (RenderBgra / RenderYuv / PictureLuminance).
int3 View(Pixel pixel, int channel, bool grayscale)
{
    int3 rgb = Bytes(pixel.Display);
    switch (channel)
    {
        // RenderYuv: grayscale RGB of Y'CbCr is Y' expanded from video levels; the Luma view is
        // the Rec. 709 luma of the converted picture (RenderBgra).
        case Rgb:
            if (!grayscale) return rgb;
            return pixel.Yuv ? clamp(((pixel.Luma - pixel.Black) * 255 + pixel.Range / 2) / pixel.Range, 0, 255) : Rec709Luma(rgb);
        case LumaView: return Rec709Luma(rgb);
        case Red: return grayscale ? rgb.r : int3(rgb.r, 0, 0);
        case Green: return grayscale ? rgb.g : int3(0, rgb.g, 0);
        case Blue: return grayscale ? rgb.b : int3(0, 0, rgb.b);
        case Alpha: return (int)round(pixel.Alpha * 255);
        case Hue:
        {
            int2 hs = HueSaturation(rgb);
            if (grayscale) return (hs.x * 255 + 767) / 1535;
            return hs.y == 0 ? 0 : HueColor(hs.x) * hs.y / 255;
        }
        case Saturation: return HueSaturation(rgb).y;
        case HueSaturationView: return HueSaturationColor(rgb);
        case Cb:
        {
            int q = clamp(128 + DivideRound((rgb.b - Rec709Luma(rgb)) * 35318, 65536), 0, 255);
            return grayscale ? q : ChromaColor(q, 128);
        }
        case Cr:
        {
            int q = clamp(128 + DivideRound((rgb.r - Rec709Luma(rgb)) * 41615, 65536), 0, 255);
            return grayscale ? q : ChromaColor(128, q);
        }
        case Luminance:
        {
            int scale = pixel.Scale == 32768 || pixel.Scale == 65535 || pixel.Scale == 4095 || pixel.Scale == 1023 ? pixel.Scale : 255;
            int3 codes = pixel.Yuv ? (int3)round(saturate(pixel.Display / 255) * scale) : clamp(pixel.Codes, 0, scale);
            uint3 light = uint3(LinearTable.Load(int3(codes.r % 4096, codes.r / 4096, 0)),
                LinearTable.Load(int3(codes.g % 4096, codes.g / 4096, 0)), LinearTable.Load(int3(codes.b % 4096, codes.b / 4096, 0)));
            // VectorscopeReference.LumaWeights of the frame's colour space (LuminanceTransform).
            float3 weights = Space == 1 ? float3(19595, 38470, 7471) : Space == 3 ? float3(17216, 44433, 3887)
                : Space == 4 ? float3(15006, 45334, 5196) : float3(13933, 46871, 4732);
            float level = floor((dot(weights, (float3)light) + 32768) / 65536);
            return (int)floor((level * 255 + scale / 2) / scale);
        }
        default: return rgb;
    }
}

// PictureSkinZebra.Matcher.Matches on the pixel's Rec. 709 luma and chroma.
bool SkinMatches(Pixel pixel, int x, int y)
{
    if ((V[9].z & 4) != 0 && (Cells.Load(int3(x >> 5, y, 0)) & (1u << (x & 31))) == 0) return false;
    float3 rgb = pixel.Display / 255;
    float kr = .2126, kb = .0722;
    float luma = pixel.Yuv ? (pixel.Codes.x - pixel.Black) / (float)pixel.Range : kr * rgb.r + (1 - kr - kb) * rgb.g + kb * rgb.b;
    float cb = pixel.Yuv ? (pixel.Codes.y / (pixel.Scale == 1023 ? 4.0 : 1.0) - 128) / 224 : (rgb.b - luma) / (2 * (1 - kb));
    float cr = pixel.Yuv ? (pixel.Codes.z / (pixel.Scale == 1023 ? 4.0 : 1.0) - 128) / 224 : (rgb.r - luma) / (2 * (1 - kr));
    float lowLuminosity = asfloat(V[9].x), highLuminosity = asfloat(V[9].y);
    if (luma <= 0 || (cb == 0 && cr == 0)) return false;
    if ((V[9].z & 2) != 0 && (luma * 100 < lowLuminosity || luma * 100 > highLuminosity)) return false;
    float chroma = cb * cb + cr * cr, low = asfloat(V[8].z) * luma, high = asfloat(V[8].w) * luma;
    if (chroma < low * low || chroma > high * high) return false;
    float red = saturate(luma + 2 * (1 - kr) * cr), blue = saturate(luma + 2 * (1 - kb) * cb);
    float green = saturate((luma - kr * (luma + 2 * (1 - kr) * cr) - kb * (luma + 2 * (1 - kb) * cb)) / (1 - kr - kb));
    float hueLow = asfloat(V[8].x), hueHigh = asfloat(V[8].y);
    float maximum = max(red, max(green, blue)), delta = maximum - min(red, min(green, blue));
    if (delta == 0) return hueLow > hueHigh ? hueLow <= 0 || hueHigh >= 0 : hueLow <= 0 && hueHigh >= 0;
    float raw = maximum == red ? green - blue : maximum == green ? 2 * delta + blue - red : 4 * delta + red - green;
    if (raw < 0) raw += 6 * delta;
    return hueLow > hueHigh ? raw >= hueLow * delta || raw <= hueHigh * delta : raw >= hueLow * delta && raw <= hueHigh * delta;
}

// PictureToneInspection.Map.
int Tone(int value, int mode)
{
    if (mode == 0) return value;
    if (mode == 2) return (int)(((uint)(value * value) * (uint)(765 - 2 * value) + 32512) / 65025);
    int t = mode > 0 ? value : 255 - value;
    int output = (int)(((uint)(t * t * t) + 32512) / 65025);
    return mode > 0 ? output : 255 - output;
}

// DisplayColor's Display P3 to sRGB mapping of 8-bit codes.
float SrgbDecode(float code) { float e = code / 255; return e <= 0.04045 ? e / 12.92 : pow((e + 0.055) / 1.055, 2.4); }
float SrgbEncode(float light)
{
    light = saturate(light);
    return round((light <= 0.0031308 ? 12.92 * light : 1.055 * pow(light, 1.0 / 2.4) - 0.055) * 255);
}

int3 DisplayP3ToSrgb(int3 rgb)
{
    float r = SrgbDecode(rgb.r), g = SrgbDecode(rgb.g), b = SrgbDecode(rgb.b);
    return int3(SrgbEncode(1.2249401763 * r - 0.2249401763 * g), SrgbEncode(-0.0420569547 * r + 1.0420569547 * g),
        SrgbEncode(-0.0196375546 * r - 0.0786360456 * g + 1.0982736001 * b));
}

// PictureTransparency.Composite: the frame's alpha over a 16-pixel light/dark checkerboard.
int3 Checkerboard(int3 rgb, float alpha, int x, int y, bool premultiplied)
{
    int a = (int)round(alpha * 255);
    int checker = ((x / 16 + y / 16) & 1) == 0 ? 255 : 192;
    int foreground = premultiplied && a != 0 ? 255 : a;
    int bias = checker * (255 - a) + 127;
    return min(255, (rgb * foreground + bias) / 255);
}

bool Stripe(int x, int y) { return ((x + V[1].z + y) & 15) < 8; }

int2 Source(int2 output, int2 size) { return int2(output.x * Width / size.x, output.y * Height / size.y); }

// Luma of the rendered RGB view at a neighbouring output pixel (PictureDetail's luma plane).
int DetailLuma(int2 output, int2 size)
{
    int2 clamped = clamp(output, 0, size - 1);
    int2 source = Source(clamped, size);
    return Rec709Luma(View(Decode(source.x, source.y), Rgb, false));
}

[numthreads(16, 16, 1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    int2 size = int2(V[6].x > 0 ? V[6].x : Width, V[6].y > 0 ? V[6].y : Height);
    int2 output = int2(id.xy);
    if (output.x >= size.x || output.y >= size.y) return;
    int2 source = Source(output, size);
    Pixel pixel = Decode(source.x, source.y);
    int channel = Channel, flags = Flags, channels = (flags >> 8) & 7;
    bool grayscale = V[1].x != 0, transparent = (flags & 2048) != 0, premultiplied = V[10].z == 2;
    int3 rgb;
    float alpha = 1;
    if (channel == FalseColor || channel == FalseColorB || channel == FalseColorC || channel == LumaTarget)
    {
        // The CPU reads ExposureColorMapping's (R, G, B) as (blue, green, red) (PictureNativeSimd).
        rgb = Exposure(pixel.Luma, pixel.Black, pixel.Range, (flags & 32) != 0, channel, V[4].z, V[4].w).bgr;
        if ((flags & 128) != 0) rgb = Rec709Luma(rgb);
        if ((flags & 64) != 0) rgb = 255 - rgb;
        if (transparent) rgb = Checkerboard(rgb, pixel.Alpha, source.x, source.y, premultiplied);
        Output[output] = float4(rgb / 255.0, 1);
        return;
    }
    bool skin = (V[9].z & 1) != 0;
    bool converts = channel == Rgb && !grayscale && channels == 0 && (flags & 8192) != 0;
    if (skin && V[9].w != 0)
    {
        // PictureSkinZebra.RenderIsolation: matches keep their colour, the rest turn grey or clear.
        rgb = Bytes(pixel.Display);
        if (!SkinMatches(pixel, source.x, source.y))
        {
            if (V[9].w == 2) { rgb = 0; alpha = 0; }
            else rgb = Rec709Luma(rgb);
        }
        if (converts) rgb = DisplayP3ToSrgb(rgb);
        if (transparent) { rgb = Checkerboard(rgb, pixel.Alpha * alpha, source.x, source.y, true); alpha = 1; }
        Output[output] = float4(rgb * alpha / 255.0, alpha);
        return;
    }
    rgb = View(pixel, channel, grayscale);
    if (channel == Rgb && V[4].x != 0)
    {
        int centre = Rec709Luma(rgb);
        int ring = DetailLuma(output + int2(-2, 0), size) + DetailLuma(output + int2(2, 0), size)
            + DetailLuma(output + int2(0, -2), size) + DetailLuma(output + int2(0, 2), size);
        int laplace = 4 * centre - ring, threshold = V[4].y * 4;
        if (V[4].x < 0)
        {
            if (abs(laplace) > threshold) rgb = int3((V[6].w >> 16) & 255, (V[6].w >> 8) & 255, V[6].w & 255);
        }
        else rgb = clamp(rgb + sign(laplace) * max(0, abs(laplace) - threshold) * V[4].x / 200, 0, 255);
    }
    if (channels != 0) rgb *= int3((channels & 1) != 0, (channels & 2) != 0, (channels & 4) != 0);
    int tone = V[1].w;
    if (tone != 0) rgb = int3(Tone(rgb.r, tone), Tone(rgb.g, tone), Tone(rgb.b, tone));
    if (converts) rgb = DisplayP3ToSrgb(rgb);
    // Zebra overlays.
    int3 codes = Bytes(pixel.Signal);
    int2 hs = HueSaturation(codes);
    int luma = pixel.Luma * 100;
    bool stripe = Stripe(source.x, source.y);
    int3 zebra = -1;
    if (skin && SkinMatches(pixel, source.x, source.y)) zebra = int3(255, 140, 0);
    else if (V[7].w != 0 && (any(pixel.Signal < -0.5) || any(pixel.Signal > 255.5))) zebra = int3(255, 0, 255);
    else if ((flags & 16) != 0 && hs.y * 100 < V[7].z * 255) zebra = int3(0, 255, 255);
    else if ((flags & 8) != 0 && hs.y > 0 && (V[7].x <= V[7].y
        ? hs.x * 360 >= V[7].x && hs.x * 360 <= V[7].y : hs.x * 360 >= V[7].x || hs.x * 360 <= V[7].y)) zebra = int3(255, 230, 0);
    else if ((flags & 1) != 0 && luma >= V[3].x) zebra = int3(255, 0, 0);
    else if ((flags & 2) != 0 && luma <= V[3].y) zebra = int3(0, 64, 255);
    else if ((flags & 4) != 0 && luma >= V[3].z && luma <= V[3].w) zebra = int3(0, 220, 0);
    if (zebra.x >= 0 && stripe) rgb = zebra;
    if ((flags & 128) != 0) rgb = Rec709Luma(rgb);
    if ((flags & 64) != 0) rgb = 255 - rgb;
    if (transparent) rgb = Checkerboard(rgb, pixel.Alpha, source.x, source.y, premultiplied);
    Output[output] = float4(rgb / 255.0, 1);
}

// ComparisonPicture.RawRgb for the comparison channels (Rgb .. Saturation).
int3 ComparisonRgb(Pixel pixel, int channel)
{
    int3 rgb = Bytes(pixel.Display);
    // ComparisonPicture.Luma: the native luma code over its scale (v210 black 64 gives 16).
    if (channel == LumaView) return clamp((pixel.Luma * 255 + pixel.Scale / 2) / pixel.Scale, 0, 255);
    if (channel == Hue || channel == Saturation)
    {
        int2 hs = HueSaturation(rgb);
        if (channel == Saturation) return hs.y;
        return hs.y == 0 ? 0 : HueColor(hs.x) * hs.y / 255;
    }
    if (channel == Rgb && (Flags & 8192) != 0) return DisplayP3ToSrgb(rgb);
    return rgb * int3(channel != Green && channel != Blue, channel != Red && channel != Blue, channel != Red && channel != Green);
}

// ComparisonPicture.Intensity: the level the tint displays compare.
int ComparisonIntensity(Pixel pixel, int channel)
{
    int3 rgb = ComparisonRgb(pixel, channel);
    if (channel == Hue)
    {
        int2 hs = HueSaturation(Bytes(pixel.Display));
        return hs.y != 0 ? (hs.x * 255 + 767) / 1535 : 0;
    }
    if (channel == LumaView || channel == Saturation) return rgb.r;
    if (channel == Rgb) return ComparisonRgb(pixel, LumaView).r;
    return min(rgb.r + rgb.g + rgb.b, 255);
}

[numthreads(16, 16, 1)]
void CSComparison(uint3 id : SV_DispatchThreadID)
{
    int2 size = int2(V[6].x > 0 ? V[6].x : Width, V[6].y > 0 ? V[6].y : Height);
    int2 output = int2(id.xy);
    if (output.x >= size.x || output.y >= size.y) return;
    float scale = asfloat(V[10].x), vertical = asfloat(V[10].y);
    int canvasX = (int)((2.0 * output.x + 1) * V[5].x / (2.0 * size.x));
    int canvasY = (int)((2.0 * output.y + 1) * V[5].y / (2.0 * size.y));
    int x = (int)floor((canvasX - V[5].z) / scale), y = (int)floor((canvasY - V[5].w) / vertical);
    float3 color = 0;
    if (x >= 0 && y >= 0 && x < Width && y < Height)
    {
        Pixel pixel = Decode(x, y);
        color = V[6].z != 0 ? (float3)ComparisonIntensity(pixel, Channel) : (float3)ComparisonRgb(pixel, Channel);
    }
    Output[output] = float4(color / 255, 1);
}
