// PictureHistory.hlsl - 3D picture history (GpuPictureHistoryProcessor.Process; PictureVS vs_5_0,
// PicturePS ps_5_0, BackgroundPS ps_5_0, the last also used by GpuTemporalHistoryProcessor).
//
// BackgroundPS runs after ScopeTrace.hlsl's ScreenVS with t0 = the B8G8R8A8 history grid and no
// blending: it copies the grid into the cleared trace target (R8G8B8A8), which stays opaque.
//
// PictureVS draws Draw(18, 0) per picture: three quads of six vertices, the slab's side edge, its
// top edge and its face, in that order (alpha blend SourceAlpha / InverseSourceAlpha).
//   t2  Texture2DArray of 192x128 R8G8B8A8 pictures, rows flipped at upload (texture row 0 is the
//       top of the picture); alpha 0 where the picture has no coverage
//   b0  48 bytes: cos yaw, sin yaw, cos pitch, sin pitch, zoom, aspect, depth z (.5 - age),
//       opacity (1 - .9 age), array slice (int), thickness (.004), 0, 0
// Mirrors TemporalScopeAnalysis.DrawPicture: the same projection (scale size * .52 * zoom, centre
// (.5, .51) of the square target), side edge shaded .6 from the outermost column, top edge
// shaded .75 from the outermost row, and the face at the front or back plane by the sign of
// cos yaw; pixels are taken nearest, as the CPU indexes (int)(u * 192), (int)(v * 128).

Texture2D<float4> Background : register(t0);
Texture2DArray<float4> Pictures : register(t2);

cbuffer Slab : register(b0)
{
    float4 Camera;   // cos yaw, sin yaw, cos pitch, sin pitch
    float4 View;     // zoom, aspect, z, opacity
    int Slice;
    float Thickness;
    int2 Unused;
};

struct Screen
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

struct Face
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
    nointerpolation uint Kind : KIND;
};

float4 BackgroundPS(Screen input) : SV_Target
{
    return float4(Background.Load(int3(input.Position.xy, 0)).rgb, 1);
}

// TemporalScopeAnalysis projection in units of the (square) target size.
float2 Project(float3 scene, float aspect)
{
    float scale = .52 * View.x;
    return float2(.5 + (scene.x * Camera.x + scene.z * Camera.y) * scale,
        .51 - (scene.y / aspect * Camera.z - (-scene.x * Camera.y + scene.z * Camera.x) * Camera.w) * scale);
}

Face PictureVS(uint id : SV_VertexID)
{
    uint kind = id / 6, corner = id % 6;
    // Two triangles: (0,0) (1,0) (0,1) and (1,0) (1,1) (0,1).
    float2 uv = float2(corner == 1 || corner == 3 || corner == 4 ? 1 : 0, corner == 2 || corner >= 4 ? 1 : 0);
    float z = View.z;
    float side = Camera.y >= 0 ? -.5 : .5, cap = Camera.w >= 0 ? .5 : -.5;
    float3 origin, u, v;
    if (kind == 0) { origin = float3(side, .5, z); u = float3(0, 0, -Thickness); v = float3(0, -1, 0); }
    else if (kind == 1) { origin = float3(-.5, cap, z); u = float3(1, 0, 0); v = float3(0, 0, -Thickness); }
    else { origin = float3(-.5, .5, Camera.x >= 0 ? z : z - Thickness); u = float3(1, 0, 0); v = float3(0, -1, 0); }
    float2 screen = Project(origin + uv.x * u + uv.y * v, View.y);
    Face output;
    output.Position = float4(screen.x * 2 - 1, 1 - screen.y * 2, 0, 1);
    output.Uv = uv;
    output.Kind = kind;
    return output;
}

float4 PicturePS(Face input) : SV_Target
{
    // The side edge repeats the outermost column and the top edge the outermost row.
    int column = input.Kind == 0 ? (Camera.y >= 0 ? 0 : 191) : min((int)(input.Uv.x * 192), 191);
    int row = input.Kind == 1 ? (Camera.w >= 0 ? 0 : 127) : min((int)(input.Uv.y * 128), 127);
    float4 texel = Pictures.Load(int4(column, row, Slice, 0));
    float shade = input.Kind == 0 ? .6 : input.Kind == 1 ? .75 : 1;
    return float4(texel.rgb * shade, texel.a * View.w);
}
