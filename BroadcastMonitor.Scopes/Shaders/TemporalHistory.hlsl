// TemporalHistory.hlsl - 3D waveform / histogram history (GpuTemporalHistoryProcessor.Process;
// TemporalVS vs_5_0, TemporalPS ps_5_0). One DrawInstanced per slice: 6 vertices per stored
// stored for waveform bins, 18 for histogram bars, one instance per stored.
//   t2  (vertex) StructuredBuffer<float4>: column (0..191), level (0..127), lane, and the colour
//       0x00BBGGRR as raw float bits (red in the low byte; brightness already applied)
//   b0  (vertex) 64 bytes: cos yaw, sin yaw, cos pitch, sin pitch | zoom, depth low, depth high,
//       opacity | histogram, lanes, tiled, hue-width panels (ints) | stored count, target size
//       (float bits), 0, 0
// The target is square (size x size). Blending is SourceAlpha / InverseSourceAlpha for one lane
// and additive (SourceAlpha / One) for several, as the CPU blends or adds.
// Mirrors ThreeDimensionalWaveformView.Render: waveform bins follow WaterfallProjector.Project
// (a segment from depth low to depth high at the bin's x and y, end points rounded to whole
// pixels, drawn one pixel wide like Raster.Line), histogram bars follow HistogramBarRenderer.Draw
// (side .65, top .85 and front faces, painted in the order set by the sign of sin yaw).

StructuredBuffer<float4> Samples : register(t2);

cbuffer Slice : register(b0)
{
    float4 Camera;   // cos yaw, sin yaw, cos pitch, sin pitch
    float4 View;     // zoom, depth low, depth high, opacity
    int4 Mode;       // histogram, lanes, tiled, hue-width panels (reversed lanes)
    int Count;
    float Size;
    int2 Unused;
};

struct Trace
{
    float4 Position : SV_Position;
    float4 Color : COLOR0;
};

// Projection shared by WaterfallProjector and HistogramBarRenderer, in pixels of the target.
float2 Project(float x, float y, float z)
{
    float scale = Size * .52 * View.x;
    return float2(Size * .5 + (x * Camera.x + z * Camera.y) * scale,
        Size * .51 - (y * Camera.z - (-x * Camera.y + z * Camera.x) * Camera.w) * scale);
}

float4 Clip(float2 pixel) { return float4(pixel.x / Size * 2 - 1, 1 - pixel.y / Size * 2, 0, 1); }

float3 Unpack(float bits)
{
    uint packed = asuint(bits);
    return float3(packed & 255, (packed >> 8) & 255, (packed >> 16) & 255) / 255;
}

// Corner of a two-triangle quad: (0,0) (1,0) (0,1) (1,0) (1,1) (0,1).
float2 Corner(uint corner) { return float2(corner == 1 || corner == 3 || corner == 4 ? 1 : 0, corner == 2 || corner >= 4 ? 1 : 0); }

Trace TemporalVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    int lanes = max(Mode.y, 1);
    Trace output;
    if (Mode.x == 0)
    {
        float4 stored = Samples[instance];
        int lane = (int)stored.z;
        float column = stored.x / 191;
        if (Mode.z != 0) column = ((Mode.w != 0 ? 1 - lane : lane) + column * .94 + .03) / lanes;
        float x = column - .5, y = stored.y / 127 - .5;
        // Raster.Line end points are whole pixels; the segment covers their centres.
        float2 a = round(Project(x, y, View.y)) + .5, b = round(Project(x, y, View.z)) + .5;
        float2 direction = b - a;
        bool mostlyX = abs(direction.x) >= abs(direction.y);
        float2 along = mostlyX ? float2(direction.x >= 0 ? .5 : -.5, 0) : float2(0, direction.y >= 0 ? .5 : -.5);
        float2 across = mostlyX ? float2(0, .5) : float2(.5, 0);
        float2 corner = Corner(vertex % 6);
        float2 pixel = lerp(a - along, b + along, corner.x) + across * (corner.y * 2 - 1);
        output.Position = Clip(pixel);
        output.Color = float4(Unpack(stored.w), View.w);
        return output;
    }
    // Bars are painted back to front: from the last cell when sin yaw is not negative.
    float4 bar = Samples[Camera.y >= 0 ? Count - 1 - (int)instance : (int)instance];
    int lane = (int)bar.z;
    float x0 = bar.x / 192, x1 = (bar.x + 1) / 192;
    if (Mode.z != 0) { x0 = (lane + .03 + x0 * .94) / lanes; x1 = (lane + .03 + x1 * .94) / lanes; }
    x0 -= .5; x1 -= .5;
    float z = max(1, bar.y) / 127 - .5;
    float back = Camera.x >= 0 ? View.z : View.y, near = Camera.x >= 0 ? View.y : View.z;
    float left = Camera.y >= 0 ? x0 : x1, top = Camera.w >= 0 ? z : -.5;
    uint face = vertex / 6;
    float2 origin, u, v;
    float shade;
    if (face == 0) { origin = Project(left, -.5, near); u = Project(left, z, near); v = Project(left, -.5, back); shade = .65; }
    else if (face == 1) { origin = Project(x0, top, View.y); u = Project(x1, top, View.y); v = Project(x0, top, View.z); shade = .85; }
    else { origin = Project(x0, -.5, back); u = Project(x1, -.5, back); v = Project(x0, z, back); shade = 1; }
    float2 corner = Corner(vertex % 6);
    output.Position = Clip(origin + (u - origin) * corner.x + (v - origin) * corner.y);
    output.Color = float4(round(Unpack(bar.w) * 255 * shade) / 255, View.w);
    return output;
}

float4 TemporalPS(Trace input) : SV_Target { return input.Color; }
