// VolumeScope.hlsl - the 3D colour-volume scope (GpuVolumeProcessor; VolumeTraceVS, VolumeMeshVS
// vs_5_0, VolumeTracePS, VolumeMeshPS, VolumeCompositePS ps_5_0). VolumeCompositePS is also the
// final pass of GpuPictureHistoryProcessor and GpuTemporalHistoryProcessor, after ScopeTrace.hlsl's
// ScreenVS, with t0 = the square trace target (R8G8B8A8) and t1 = the overlay (B8G8R8A8 scope
// frame: text and guides, alpha where drawn).
//
// GpuVolumeProcessor creates these shaders, the two constant buffers, the mesh, the light table
// and the targets, and its Process method binds and draws them by this contract:
//   b0  208 bytes, Reader below (readerConstants)
//   b1  144 bytes, Camera below (volumeConstants)
//   b3 / t15  the sample mask (GpuSampleMaskBinding)
//   t2  the frame as uploaded by GpuTexturePool (R32_UInt words, see VideoPixels.hlsli)
//   t3  light table, 4096 x 16 R32_Float: VideoInspectionAnalysis.LightTable (entry n = code n / 65535)
//   t4  mesh, StructuredBuffer<float4>: triangle corners (w 0) then edge end points (w 1)
// Passes: clear the trace target, draw the mesh (faces as a triangle list, then edges as a line
// list from the face count) and the samples (DrawInstanced(6, samples)) with the maximum blend,
// then VolumeCompositePS into the output.
// Mirrors ThreeDimensionalScopeView.Render: decimated samples, ThreeDimensionalGamut.FromSample
// (modes 0 RGB cube, 1 Y'CbCr, 2 hue/saturation/luma, 3 CIE XYZ, 4 CIE L*a*b*, 5 HSV), the yaw /
// pitch rotation with PerspectiveProjection (camera distance 5, scale size * 0.48 * zoom), sample
// colours scaled by the gain with TraceToneCurve on the brightest component, white trace and the
// yellow highlight; the gamut boundary as ThreeDimensionalGamutRenderer draws it (faces in
// (110, 135, 150) at alpha 10 in front / 6 behind, edges at alpha 35), merged by maximum.

#include "VideoPixels.hlsli"

Texture2D<float4> Trace : register(t0);
Texture2D<float4> Overlay : register(t1);
Texture2D<uint> Raw : register(t2);
Texture2D<float> LightTable : register(t3);
StructuredBuffer<float4> Mesh : register(t4);
Texture2D<uint> Mask : register(t15);

cbuffer Reader : register(b0)
{
    int4 Frame;        // width, height, GpuFormat, decimation step
    int4 Options;      // mode, flags (1 white trace, 2 lines), highlight x, highlight y
    int4 HighlightSize; // highlight width (0: none), height, 0, 0
    float4 Weights;    // kr, kb, 2 (1 - kr), 2 (1 - kb) (ThreeDimensionalGamut.Coefficients)
    float4 Drive;      // gain (intensity / 100), contrast (0..1), trace width in pixels, 0
    float4 Xyz[3];     // linear RGB to XYZ rows of the source gamut
    float4 ReaderUnused[5];
};

cbuffer Camera : register(b1)
{
    float4 Turn;       // cos yaw, sin yaw, cos pitch, sin pitch
    float4 View;       // zoom, target size, face vertex count, edge vertex count
    float4 CameraUnused[7];
};

cbuffer SampleMask : register(b3) { uint4 MaskEnabled; };

struct Screen
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

struct Spot
{
    float4 Position : SV_Position;
    float4 Color : COLOR0;
    float Depth : DEPTH;
};

// Rotation and PerspectiveProjection into clip space of the square target.
float4 Project(float3 point3, out float depth)
{
    float rx = point3.x * Turn.x + point3.z * Turn.y;
    float rz = -point3.x * Turn.y + point3.z * Turn.x;
    float ry = point3.y * Turn.z - rz * Turn.w;
    depth = point3.y * Turn.w + rz * Turn.z;
    float scale = .48 * View.x * 2 * 5 / (5 - depth);
    return float4(rx * scale, ry * scale, 0, 1);
}

float Linear(float encoded)
{
    float position = saturate(encoded) * 65535;
    int low = (int)position, high = min(low + 1, 65535);
    float a = LightTable.Load(int3(low % 4096, low / 4096, 0)), b = LightTable.Load(int3(high % 4096, high / 4096, 0));
    return a + (b - a) * (position - low);
}

float LabCurve(float value) { return value > 0.008856451679035631 ? pow(value, 1.0 / 3) : (903.2962962962963 * value + 16) / 116; }

// ThreeDimensionalGamut.FromSample.
float3 VolumePoint(float3 rgb, int mode)
{
    if (mode == 3 || mode == 4)
    {
        float3 light = float3(Linear(rgb.r), Linear(rgb.g), Linear(rgb.b));
        float3 xyz = float3(dot(Xyz[0].xyz, light), dot(Xyz[1].xyz, light), dot(Xyz[2].xyz, light));
        if (mode == 3) return float3(xyz.x - .5, xyz.y - .5, xyz.z / 1.2 - .5);
        float3 white = float3(dot(Xyz[0].xyz, float3(1, 1, 1)), dot(Xyz[1].xyz, float3(1, 1, 1)), dot(Xyz[2].xyz, float3(1, 1, 1)));
        float fx = LabCurve(xyz.x / white.x), fy = LabCurve(xyz.y / white.y), fz = LabCurve(xyz.z / white.z);
        return float3(500 * (fx - fy) / 320, (116 * fy - 16) / 100 - .5, 200 * (fy - fz) / 320);
    }
    float kr = Weights.x, kb = Weights.y;
    float luma = kr * rgb.r + (1 - kr - kb) * rgb.g + kb * rgb.b;
    if (mode == 0) return rgb - .5;
    if (mode == 1) return float3((rgb.r - luma) / Weights.z, luma - .5, (rgb.b - luma) / Weights.w);
    float top = max(rgb.r, max(rgb.g, rgb.b)), chroma = top - min(rgb.r, min(rgb.g, rgb.b));
    float hue = chroma == 0 ? 0 : top == rgb.r ? (rgb.g - rgb.b) / chroma : top == rgb.g ? (rgb.b - rgb.r) / chroma + 2 : (rgb.r - rgb.g) / chroma + 4;
    float saturation = top <= 0 ? 0 : chroma / top * .5;
    float height = mode == 5 ? top : luma;
    return float3(saturation * cos(hue * 1.0471976), height - .5, saturation * sin(hue * 1.0471976));
}

float3 ReadRgb(int x, int y)
{
    int format = Frame.z;
    if (IsFloatFormat(format)) return RawFloats(Raw, x, y).rgb;
    uint4 codes = RawCodes(Raw, format, x, y, Frame.y);
    if (!IsYuvFormat(format)) return (float3)codes.rgb / FormatScale(format);
    float m = format == 2 ? 4 : 1;
    float luma = (codes.x - 16 * m) / (219 * m);
    float2 chroma = (float2(codes.y, codes.z) - 128 * m) / (224 * m);
    float red = luma + Weights.z * chroma.y, blue = luma + Weights.w * chroma.x;
    return float3(red, (luma - Weights.x * red - Weights.y * blue) / (1 - Weights.x - Weights.y), blue);
}

// TraceToneCurve.Map.
float ToneMap(float strength, float contrast)
{
    float value = max(0, strength), baseline = min(1, value);
    return baseline + (1 - 1 / (1 + 1.8 * value) - baseline) * saturate(contrast);
}

float3 SampleColor(float3 rgb, int x, int y)
{
    if (HighlightSize.x > 0 && x >= Options.z && y >= Options.w && x < Options.z + HighlightSize.x && y < Options.w + HighlightSize.y)
        return float3(1, 1, 0) * saturate(ToneMap(Drive.x, Drive.y));
    if ((Options.y & 1) != 0) return 1;
    float peak = max(0, max(rgb.r, max(rgb.g, rgb.b)));
    float gain = Drive.y == 0 || peak == 0 ? Drive.x : ToneMap(peak * Drive.x, Drive.y) / peak;
    return saturate(rgb * gain);
}

Spot VolumeTraceVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    int step = max(Frame.w, 1), columns = (Frame.x + step - 1) / step;
    int x = (int)instance % columns * step, y = (int)instance / columns * step;
    bool included = y < Frame.y && (MaskEnabled.x == 0 || (Mask.Load(int3(x >> 5, y, 0)) & (1u << (x & 31))) != 0);
    float3 rgb = ReadRgb(x, min(y, Frame.y - 1));
    int mode = Options.x;
    // Polar modes read clamped codes (ReadRgb); the others keep excursions (ReadRgbUnclamped).
    if (mode == 2 || mode == 5) rgb = saturate(rgb);
    float depth;
    float4 position = Project(VolumePoint(rgb, mode), depth);
    uint corner = vertex % 6;
    float2 offset = float2(corner == 1 || corner == 3 || corner == 4 ? 1 : -1, corner == 2 || corner >= 4 ? 1 : -1);
    float radius = max(1, Drive.z) / max(1, View.y);
    // Lines join the sample to the previous one in its row, as the CPU line trace does.
    if ((Options.y & 2) != 0 && x >= step && (corner == 0 || corner == 2 || corner == 5))
    {
        float ignored;
        float3 previous = ReadRgb(x - step, min(y, Frame.y - 1));
        if (mode == 2 || mode == 5) previous = saturate(previous);
        position = Project(VolumePoint(previous, mode), ignored);
    }
    Spot output;
    output.Position = position + float4(offset * radius, 0, 0);
    if (!included) output.Position = float4(-10, -10, 0, 1);
    output.Color = float4(SampleColor(rgb, x, y), 1);
    output.Depth = depth;
    return output;
}

float4 VolumeTracePS(Spot input) : SV_Target { return input.Color; }

Spot VolumeMeshVS(uint vertex : SV_VertexID)
{
    float4 corner = Mesh[vertex];
    float depth;
    Spot output;
    output.Position = Project(corner.xyz, depth);
    output.Color = float4(110, 135, 150, 255) / 255 * (corner.w > 0 ? 35.0 / 255 : 1);
    output.Depth = corner.w > 0 ? -1e9 : depth;
    return output;
}

// Faces blend at alpha 10 in front and 6 behind (ThreeDimensionalGamutRenderer.RasterTriangle);
// edges come in already scaled by 35. Alpha stays 0 so the maximum merge keeps the trace's.
float4 VolumeMeshPS(Spot input) : SV_Target
{
    float weight = input.Depth < -1e8 ? 1 : input.Depth > 0 ? 10.0 / 255 : 6.0 / 255;
    return float4(input.Color.rgb * weight, 0);
}

// The overlay (premultiplied, alpha where drawn) over the opaque trace.
float4 VolumeCompositePS(Screen input) : SV_Target
{
    int3 at = int3(input.Position.xy, 0);
    float4 overlay = Overlay.Load(at);
    return float4(overlay.rgb + Trace.Load(at).rgb * (1 - overlay.a), 1);
}
