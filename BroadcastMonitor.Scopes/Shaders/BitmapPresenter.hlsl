// BitmapPresenter.hlsl - full-viewport presentation of scope frames, pictures and comparisons.
//
// Loaded by GpuBitmapPresenter.OnLoadContent/OnDraw (VSPictureViewport, PSMain, PSOutputOverlay,
// PSPictureGradeSplit, PSInspection, PSComparison*, PSPictureComparison*), GpuOutputCompositor
// (VSMain, PSOutput, PSOutputOverlay), GpuScopeGraphCompositor (VSMain, PSMain, PSComparison*) and
// ScopeShaderPreparation. Vertex shaders vs_4_0, pixel shaders ps_4_0 (no doubles, no SM5 ops).
//
// Draw(3, 0) with no input layout: the vertex shader builds one triangle covering the viewport.
// Bindings (all pixel-shader side):
//   t0  main input (scope frame, picture, trace, graph or inspection output)
//   t1  second input (comparison trace/picture output, or the "before" picture of a grade split)
//   t2  guides / overlay frame (B8G8R8A8, premultiplied where drawn transparent)
//   s0  LinearClamp or PointClamp sampler
//   b0  (vertex) picture viewport crop: x, y, width, height  (16 bytes)
//   b1  colour inspection: monochrome, invert, white trace, 0  (16 bytes)
//   b2  comparison: split X, split Y, vertical (+-1/0), horizontal (+-1/0), flip horizontal,
//       flip vertical, premultiplied, side-by-side mode (0 none, 1 with split, 2 without)  (32 bytes)
//       In side-by-side mode the first two values are the crop midpoint and crop left.
// Unbound constant buffers read as zero, so the output compositor gets no inspection and no split.

Texture2D<float4> Main : register(t0);
Texture2D<float4> Other : register(t1);
Texture2D<float4> Guides : register(t2);
SamplerState Linear : register(s0);

cbuffer Viewport : register(b0) { float4 Crop; };
cbuffer Inspection : register(b1) { float4 Colors; };
cbuffer Comparison : register(b2) { float4 SplitA; float4 SplitB; };

struct Screen
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

Screen FullScreen(uint id)
{
    Screen output;
    output.Uv = float2((id << 1) & 2, id & 2);
    output.Position = float4(output.Uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return output;
}

Screen VSMain(uint id : SV_VertexID) { return FullScreen(id); }

// PictureViewport.Crop: the viewport shows only the crop rectangle of the input.
Screen VSPictureViewport(uint id : SV_VertexID)
{
    Screen output = FullScreen(id);
    output.Uv = Crop.xy + output.Uv * Crop.zw;
    return output;
}

// Mirrors ScopeColorInspection.Apply: monochrome keeps the brightest channel, invert flips it.
float3 Inspect(float3 color)
{
    if (Colors.x != 0) color = max(color.r, max(color.g, color.b));
    if (Colors.y != 0) color = 1 - color;
    return color;
}

float4 Opaque(float3 color) { return float4(Inspect(color), 1); }

float4 PSMain(Screen input) : SV_Target { return Opaque(Main.SampleLevel(Linear, input.Uv, 0).rgb); }

float4 PSOutput(Screen input) : SV_Target { return float4(Main.SampleLevel(Linear, input.Uv, 0).rgb, 1); }

// Premultiplied content: returned as stored; GpuOutputCompositor blends it One/InverseSourceAlpha.
float4 PSOutputOverlay(Screen input) : SV_Target
{
    float4 color = Main.SampleLevel(Linear, input.Uv, 0);
    return float4(Inspect(color.rgb), color.a);
}

// GPU inspection plot (t0) under the guides the CPU drew transparently (t2, premultiplied).
float4 PSInspection(Screen input) : SV_Target
{
    float4 guides = Guides.SampleLevel(Linear, input.Uv, 0);
    float3 plot = Main.SampleLevel(Linear, input.Uv, 0).rgb;
    return Opaque(guides.rgb + plot * (1 - guides.a));
}

// ComparisonSplit.First with the swap flags carried as the signs of the axis values.
bool FirstSide(float2 position)
{
    bool vertical = SplitA.z != 0 && ((position.x >= SplitA.x) != (SplitA.z < 0));
    bool horizontal = SplitA.w != 0 && ((position.y >= SplitA.y) != (SplitA.w < 0));
    return vertical == horizontal;
}

// ComparisonComposition.Split / ComparisonPicture split mode: each pixel shows the first or second
// input by its side of the dividers; with a flip, the part past a divider shows the reflection
// about it, and a reflection outside the frame is opaque black.
float4 SplitPick(Texture2D<float4> first, Texture2D<float4> second, float2 uv)
{
    uint width, height;
    first.GetDimensions(width, height);
    float2 size = float2(width, height);
    float2 pixel = min(floor(saturate(uv) * size), size - 1);
    float2 centre = (pixel + .5) / size;
    float2 source = pixel;
    if (SplitA.z != 0 && SplitB.x != 0 && centre.x >= SplitA.x) source.x = floor((2 * SplitA.x - centre.x) * size.x);
    if (SplitA.w != 0 && SplitB.y != 0 && centre.y >= SplitA.y) source.y = floor((2 * SplitA.y - centre.y) * size.y);
    if (any(source < 0) || any(source >= size)) return float4(0, 0, 0, 1);
    int3 at = int3(source, 0);
    return FirstSide(pixel / size) ? first.Load(at) : second.Load(at);
}

// ComparisonComposition.SignedDifference: (256 + first - second) / 2 on 8-bit codes.
float3 SignedDifference(float3 first, float3 second)
{
    return saturate(floor((256 + round(first * 255) - round(second * 255)) / 2) / 255);
}

// ComparisonRaster.Palette: AmberBlue takes amber, every other tint rose; the complement is white
// minus the primary.
float3 Primary(int display) { return display == 6 ? float3(255, 101, 0) / 255 : float3(240, 93, 120) / 255; }

// ComparisonDisplay values: 0 Mix, 1 GreenMagenta, 2 BlueYellow, 3 RedCyan, 4 Difference, 5 Split,
// 6 AmberBlue, 7 RoseTeal, 8 GreenMagentaChannels, 9 BlueYellowChannels, 10 RedCyanChannels,
// 11 Source1, 12 Source2, 13 SideBySide.
// Mirrors ComparisonRaster.Composite (traces) and ComparisonPicture.Render (pictures) for one pixel
// of the two inputs; levels are each input's strongest channel (intensity pictures are grey).
float3 Combine(int display, float3 first, float3 second, bool white)
{
    if (display == 11) return first;
    if (display == 12) return second;
    if (display == 4) return SignedDifference(first, second);
    if (white) return any(first + second > 0) ? 1 : 0;
    if (display == 0) return floor((round(first * 255) + round(second * 255) + 1) / 2) / 255;
    int tint = display >= 8 && display <= 10 ? display - 7 : display;
    if (display >= 8 && display <= 10)
        return float3(tint == 3 ? first.r : second.r, tint == 1 ? first.g : second.g, tint == 2 ? first.b : second.b);
    float a = max(first.r, max(first.g, first.b));
    float b = max(second.r, max(second.g, second.b));
    if (display == 6 || display == 7)
    {
        float3 color = Primary(display);
        return a * color + b * (1 - color);
    }
    return float3(tint == 3 ? a : b, tint == 1 ? a : b, tint == 2 ? a : b);
}

// Comparison of two GPU trace outputs (trace colour, alpha = coverage) over the guide graph. The
// traces are tinted as the CPU tints its two scope buffers; the guides show where neither trace
// is drawn. Difference, like the CPU, is taken over the whole area.
float4 Compare(int display, float2 uv)
{
    float4 first, second;
    if (display == 13)
    {
        bool left = uv.x < .5;
        float2 halfUv = float2(left ? uv.x * 2 : uv.x * 2 - 1, uv.y);
        first = left ? Main.SampleLevel(Linear, halfUv, 0) : 0;
        second = left ? 0 : Other.SampleLevel(Linear, halfUv, 0);
    }
    else if (display == 5)
    {
        first = SplitPick(Main, Other, uv);
        second = 0;
    }
    else
    {
        first = Main.SampleLevel(Linear, uv, 0);
        second = Other.SampleLevel(Linear, uv, 0);
    }
    bool white = Colors.z != 0;
    float3 traces = display == 13 || display == 5 ? (white && any(first.rgb + second.rgb > 0) ? 1 : first.rgb + second.rgb)
        : Combine(display, first.rgb, second.rgb, white);
    if (display == 4) return Opaque(traces);
    float coverage = saturate(display == 11 ? first.a : display == 12 ? second.a : max(first.a, second.a));
    if (white) coverage = any(traces > 0) ? 1 : 0;
    float3 guides = Guides.SampleLevel(Linear, uv, 0).rgb;
    return Opaque(guides * (1 - coverage) + traces);
}

// Comparison of two processed pictures (ComparisonPicture.Render), opaque, no guides.
float4 ComparePictures(int display, float2 uv)
{
    if (display == 13)
    {
        bool left = uv.x < .5;
        float2 halfUv = float2(left ? uv.x * 2 : uv.x * 2 - 1, uv.y);
        return Opaque(left ? Main.SampleLevel(Linear, halfUv, 0).rgb : Other.SampleLevel(Linear, halfUv, 0).rgb);
    }
    if (display == 5) return Opaque(SplitPick(Main, Other, uv).rgb);
    return Opaque(Combine(display, Main.SampleLevel(Linear, uv, 0).rgb, Other.SampleLevel(Linear, uv, 0).rgb, false));
}

float4 PSComparisonMix(Screen input) : SV_Target { return Compare(0, input.Uv); }
float4 PSComparison(Screen input) : SV_Target { return Compare(1, input.Uv); }
float4 PSComparisonBlueYellow(Screen input) : SV_Target { return Compare(2, input.Uv); }
float4 PSComparisonRedCyan(Screen input) : SV_Target { return Compare(3, input.Uv); }
float4 PSComparisonDifference(Screen input) : SV_Target { return Compare(4, input.Uv); }
float4 PSComparisonSplit(Screen input) : SV_Target { return Compare(5, input.Uv); }
float4 PSComparisonAmberBlue(Screen input) : SV_Target { return Compare(6, input.Uv); }
float4 PSComparisonRoseTeal(Screen input) : SV_Target { return Compare(7, input.Uv); }
float4 PSComparisonGreenMagentaChannels(Screen input) : SV_Target { return Compare(8, input.Uv); }
float4 PSComparisonBlueYellowChannels(Screen input) : SV_Target { return Compare(9, input.Uv); }
float4 PSComparisonRedCyanChannels(Screen input) : SV_Target { return Compare(10, input.Uv); }
float4 PSComparisonSource1(Screen input) : SV_Target { return Compare(11, input.Uv); }
float4 PSComparisonSource2(Screen input) : SV_Target { return Compare(12, input.Uv); }
float4 PSComparisonSideBySide(Screen input) : SV_Target { return Compare(13, input.Uv); }

float4 PSPictureComparisonMix(Screen input) : SV_Target { return ComparePictures(0, input.Uv); }
float4 PSPictureComparison(Screen input) : SV_Target { return ComparePictures(1, input.Uv); }
float4 PSPictureComparisonBlueYellow(Screen input) : SV_Target { return ComparePictures(2, input.Uv); }
float4 PSPictureComparisonRedCyan(Screen input) : SV_Target { return ComparePictures(3, input.Uv); }
float4 PSPictureComparisonDifference(Screen input) : SV_Target { return ComparePictures(4, input.Uv); }
float4 PSPictureComparisonSplit(Screen input) : SV_Target { return ComparePictures(5, input.Uv); }
float4 PSPictureComparisonAmberBlue(Screen input) : SV_Target { return ComparePictures(6, input.Uv); }
float4 PSPictureComparisonRoseTeal(Screen input) : SV_Target { return ComparePictures(7, input.Uv); }
float4 PSPictureComparisonGreenMagentaChannels(Screen input) : SV_Target { return ComparePictures(8, input.Uv); }
float4 PSPictureComparisonBlueYellowChannels(Screen input) : SV_Target { return ComparePictures(9, input.Uv); }
float4 PSPictureComparisonRedCyanChannels(Screen input) : SV_Target { return ComparePictures(10, input.Uv); }
float4 PSPictureComparisonSource1(Screen input) : SV_Target { return ComparePictures(11, input.Uv); }
float4 PSPictureComparisonSource2(Screen input) : SV_Target { return ComparePictures(12, input.Uv); }
float4 PSPictureComparisonSideBySide(Screen input) : SV_Target { return ComparePictures(13, input.Uv); }

// Grade comparison (VideoPreviewView.JoinGradeComparison): t0 the graded picture, t1 the source.
// Side by side puts the source crop on the left and the graded crop on the right; without a split
// (2) t0 alone is the joined pair, twice as wide, the source in its left half and the graded picture
// in its right. Otherwise the split (already mapped into the crop) picks the source on the first
// side. Premultiplied pictures keep their alpha.
float4 PSPictureGradeSplit(Screen input) : SV_Target
{
    float4 color;
    if (SplitB.w != 0)
    {
        bool left = input.Uv.x < SplitA.x;
        float2 uv = float2(SplitA.y + (input.Uv.x - (left ? SplitA.y : SplitA.x)) * 2, input.Uv.y);
        color = SplitB.w == 2 ? Main.SampleLevel(Linear, float2((uv.x + (left ? 0 : 1)) * .5, uv.y), 0)
            : left ? Other.SampleLevel(Linear, uv, 0) : Main.SampleLevel(Linear, uv, 0);
    }
    else
    {
        uint width, height;
        Main.GetDimensions(width, height);
        float2 size = float2(width, height);
        // JoinGradeComparison divides at round(split * size) on whole pixels.
        float2 pixel = floor(saturate(input.Uv) * size);
        float2 divider = round(SplitA.xy * size) / size;
        bool vertical = SplitA.z != 0 && ((pixel.x / size.x >= divider.x) != (SplitA.z < 0));
        bool horizontal = SplitA.w != 0 && ((pixel.y / size.y >= divider.y) != (SplitA.w < 0));
        color = vertical == horizontal ? Other.SampleLevel(Linear, input.Uv, 0) : Main.SampleLevel(Linear, input.Uv, 0);
    }
    return SplitB.z != 0 ? float4(Inspect(color.rgb), color.a) : Opaque(color.rgb);
}
