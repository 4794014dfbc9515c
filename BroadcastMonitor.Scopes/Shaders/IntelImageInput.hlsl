// IntelImageInput.hlsl - fills the shared Sapiens2 input buffer on an integrated Intel GPU
// (IntelGpuShared.Prepare, entry Prepare, cs_5_0, Dispatch(48, 64, 1) of 16x16 groups = 768x1024).
//   t0  the frame forced to Bgra8, uploaded as R32_UInt words (one word per pixel, BGRA bytes)
//   u0  RWStructuredBuffer<float>, 3 planes (R, G, B) of 768x1024 floats, the model input
//   b0  32 bytes: source width, source height, inner width, inner height, left, top, 0, 0
// Mirrors PicturePausedSapiens.FillInput: the letterbox margins get the normalized value of black;
// the inner area samples the frame bilinearly at pixel centres (clamped to its edges) and is
// normalized with the ImageNet mean and deviation.

Texture2D<uint> Source : register(t0);
RWStructuredBuffer<float> Input : register(u0);

cbuffer Geometry : register(b0)
{
    int4 Frame;   // source width, source height, inner width, inner height
    int4 Place;   // left, top, 0, 0
};

static const int Width = 768, Plane = 768 * 1024;
static const float3 Mean = float3(0.485f, 0.456f, 0.406f);
static const float3 Deviation = float3(0.229f, 0.224f, 0.225f);

float3 Texel(int x, int y)
{
    uint word = Source.Load(int3(x, y, 0));
    // Bytes are blue, green, red, alpha; returned as red, green, blue.
    return float3((word >> 16) & 255, (word >> 8) & 255, word & 255);
}

[numthreads(16, 16, 1)]
void Prepare(uint3 id : SV_DispatchThreadID)
{
    int2 target = int2(id.xy);
    int x = target.x - Place.x, y = target.y - Place.y;
    float3 value = -Mean / Deviation;
    if (x >= 0 && y >= 0 && x < Frame.z && y < Frame.w)
    {
        float fy = clamp((y + 0.5f) * Frame.y / Frame.w - 0.5f, 0, Frame.y - 1);
        float fx = clamp((x + 0.5f) * Frame.x / Frame.z - 0.5f, 0, Frame.x - 1);
        int y0 = (int)fy, y1 = min(y0 + 1, Frame.y - 1);
        int x0 = (int)fx, x1 = min(x0 + 1, Frame.x - 1);
        float vy = fy - y0, vx = fx - x0;
        float3 upper = Texel(x0, y0) * (1 - vx) + Texel(x1, y0) * vx;
        float3 lower = Texel(x0, y1) * (1 - vx) + Texel(x1, y1) * vx;
        value = ((upper * (1 - vy) + lower * vy) / 255 - Mean) / Deviation;
    }
    int offset = target.y * Width + target.x;
    Input[offset] = value.r;
    Input[Plane + offset] = value.g;
    Input[2 * Plane + offset] = value.b;
}
