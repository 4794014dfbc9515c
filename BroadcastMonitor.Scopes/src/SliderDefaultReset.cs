/*
 * Lets a WPF slider go back to the value it had when configured when it is double-clicked with the
 * left button, keeping that default in a private attached property.
 */
using System.Buffers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using BroadcastMonitor.Core;
using Direct3D = Vortice.Direct3D;
using MediaPixelFormat = System.Windows.Media.PixelFormat;

namespace BroadcastMonitor.Scopes;

public static class SliderDefaultReset
{
    private static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.RegisterAttached("DefaultValue", typeof(double), typeof(SliderDefaultReset),
            new PropertyMetadata(double.NaN));

    public static void Configure(Slider slider)
    {
        // NaN means not yet configured, so repeat calls neither overwrite the default nor add a
        // second handler.
        if (!double.IsNaN((double)slider.GetValue(DefaultValueProperty))) return;
        slider.SetValue(DefaultValueProperty, slider.Value);
        slider.PreviewMouseDoubleClick += Reset;
        if (slider.ToolTip is null)
            slider.ToolTip = "Double-click to reset to default.";
        else if (slider.ToolTip is string tip && !tip.Contains("Double-click", StringComparison.OrdinalIgnoreCase))
            slider.ToolTip = tip + " Double-click to reset to default.";
    }

    private static void Reset(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        var slider = (Slider)sender;
        // SetCurrentValue changes the value without replacing a binding or style set on it.
        slider.SetCurrentValue(Slider.ValueProperty, slider.GetValue(DefaultValueProperty));
        // Marking the event handled keeps other handlers from acting on the same double-click.
        e.Handled = true;
    }
}
