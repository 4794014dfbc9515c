// OutputLut.hlsl - applies the program output's Cube LUT on the GPU (GpuOutputLut.Apply, entry
// PSMain, ps_4_0). GpuOutputLut sets only the pixel shader: the vertex shader still bound is
// BitmapPresenter's VSMain from GpuOutputCompositor, drawing one full-viewport triangle, so the
// input signature below is that shader's output.
//   t0  the composed output (B8G8R8A8), read texel for texel
//   t1  the table: R32G32B32A32_Float, entries in Cube order (red fastest, then green, blue),
//       `row` texels per texture row
//   b0  48 bytes: (size, row, 0, 0), (domain min, 0), (domain max, 0)
// Mirrors CubeLut.Sample (trilinear, input clamped to the domain, cell index capped at size - 2);
// alpha is kept.

Texture2D<float4> Source : register(t0);
Texture2D<float4> Table : register(t1);

cbuffer Lut : register(b0)
{
    float4 Shape;
    float4 DomainMin;
    float4 DomainMax;
};

struct Screen
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

float3 Entry(int index)
{
    int row = (int)Shape.y;
    return Table.Load(int3(index % row, index / row, 0)).rgb;
}

float4 PSMain(Screen input) : SV_Target
{
    float4 color = Source.Load(int3(input.Position.xy, 0));
    int size = (int)Shape.x;
    float3 position = saturate((color.rgb - DomainMin.rgb) / (DomainMax.rgb - DomainMin.rgb)) * (size - 1);
    int3 cell = min((int3)position, size - 2);
    float3 t = position - cell;
    int c000 = cell.x + size * (cell.y + size * cell.z);
    int c100 = c000 + size;
    int c010 = c000 + size * size;
    int c110 = c010 + size;
    float3 low = lerp(lerp(Entry(c000), Entry(c000 + 1), t.x), lerp(Entry(c100), Entry(c100 + 1), t.x), t.y);
    float3 high = lerp(lerp(Entry(c010), Entry(c010 + 1), t.x), lerp(Entry(c110), Entry(c110 + 1), t.x), t.y);
    return float4(lerp(low, high, t.z), color.a);
}
