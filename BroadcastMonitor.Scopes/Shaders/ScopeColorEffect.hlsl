// ScopeColorEffect.hlsl - WPF pixel-shader effect, compiled ps_2_0 with entry Main by
// ScopeColorEffect.cs (ShaderEffect) through ScopeShaderPreparation.Get.
//   s0  Input: the effect input brush (RegisterPixelShaderSamplerProperty index 0)
//   c0  Settings: x monochrome, y invert, each 0 or 1 (PixelShaderConstantCallback(0))
// Mirrors ScopeColorInspection.Apply: monochrome keeps the brightest channel, invert flips each
// channel. WPF hands effects premultiplied colour, so invert flips against alpha; for opaque
// pixels that is exactly 255 - value.

sampler2D Input : register(s0);
float4 Settings : register(c0);

float4 Main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(Input, uv);
    if (Settings.x > 0.5) color.rgb = max(color.r, max(color.g, color.b));
    if (Settings.y > 0.5) color.rgb = color.a - color.rgb;
    return color;
}
