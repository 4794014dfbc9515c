/*
 * WPF pixel shader effect that applies a ScopeColorInspection's monochrome and invert flags on the
 * GPU; the WhiteTrace flag is not passed to it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BroadcastMonitor.Scopes;

internal sealed class ScopeColorEffect : ShaderEffect
{
    /// <summary>
    /// The shader bytes are prepared once, on first use, and the frozen PixelShader is shared by
    /// every instance.
    /// </summary>
    private static readonly System.Lazy<PixelShader> Shader = new(() =>
    {
        var shader = new PixelShader();
        using var stream = new System.IO.MemoryStream(ScopeShaderPreparation.Get("ScopeColorEffect.hlsl", "Main", "ps_2_0").ToArray());
        shader.SetStreamSource(stream);
        shader.Freeze();
        return shader;
    });

    public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(ScopeColorEffect), 0);
    /// <summary>
    /// X carries the monochrome flag and Y the invert flag, each as 0 or 1, in shader constant
    /// register 0.
    /// </summary>
    public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register(nameof(Settings), typeof(Point), typeof(ScopeColorEffect), new UIPropertyMetadata(new Point(), ShaderEffect.PixelShaderConstantCallback(0)));

    internal ScopeColorEffect(ScopeColorInspection colors)
    {
        PixelShader = Shader.Value;
        Settings = new Point(colors.Monochrome ? 1 : 0, colors.Invert ? 1 : 0);
        // Pushes the initial sampler and constant values to the shader so that it starts with
        // them.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(SettingsProperty);
    }

    public Brush Input { get => (Brush)GetValue(InputProperty); set => SetValue(InputProperty, value); }
    public Point Settings { get => (Point)GetValue(SettingsProperty); set => SetValue(SettingsProperty, value); }
}
