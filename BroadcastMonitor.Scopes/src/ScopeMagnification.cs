/*
 * Provides a magnification slider from 0.75× to 5× in 0.25 steps. Value and the Changed event are
 * updated only from the slider's ValueChanged handler. SetValue, Restore and mouse-wheel Zoom all
 * write through the slider after clamping, so every input path shares that one update and readout.
 * The label TextBlock taken from the row can be retitled, or swapped for another control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace BroadcastMonitor.Scopes;

/// <summary>Bounded local inspection factor; monitor graticules stay calibrated at 100%.</summary>
internal sealed class ScopeMagnification
{
    private readonly Slider slider;
    private readonly TextBlock readout;
    private readonly TextBlock label;

    public double Value { get; private set; } = 1;
    public Grid Control { get; }
    public event Action Changed;
    public string Setting => Value.ToString(CultureInfo.InvariantCulture);

    public ScopeMagnification()
    {
        slider = new Slider { Minimum = .75, Maximum = 5, Value = 1, TickFrequency = .25, IsSnapToTickEnabled = true,
            ToolTip = "Local inspection zoom around the graph centre; graticules stay calibrated" };
        readout = new TextBlock { Text = "1×", VerticalAlignment = VerticalAlignment.Center };
        Control = ScopeOptionsLayout.SliderRow("Magnification", slider, readout);
        // The row's first child is its text label.
        label = (TextBlock)Control.Children[0];
        slider.ValueChanged += OnSliderValueChanged;
    }

    internal ScopeControl AutomationControl() =>
        ScopeControl.Number("magnification", "Magnification", slider, "×");

    public void SetLabelControl(FrameworkElement control)
    {
        // The replacement goes into column 0, but the label field still refers to the removed
        // TextBlock.
        Control.Children.Remove(label);
        Grid.SetColumn(control, 0);
        Control.Children.Insert(0, control);
    }

    /// <summary>Shared implementation for local and differential magnification presets.</summary>
    public void SetPresentation(string label, string tooltip)
    {
        this.label.Text = label;
        AutomationProperties.SetName(slider, label);
        slider.ToolTip = tooltip;
    }

    public void SetValue(double value)
    {
        // NaN and infinities are ignored rather than clamped. Setting the value the slider already
        // has raises no change event.
        if (double.IsFinite(value)) slider.Value = Math.Clamp(value, .75, 5);
    }

    public bool Restore(IReadOnlyDictionary<string, string> settings, string key)
    {
        // Returns false when the key is missing, cannot be parsed or is not finite. Returns true
        // even when the value then has to be clamped.
        if (!settings.TryGetValue(key, out var raw) || !double.TryParse(raw,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var restored) ||
            !double.IsFinite(restored)) return false;
        SetValue(restored);
        return true;
    }

    public void Zoom(MouseWheelEventArgs args)
    {
        // Each 120-unit wheel notch moves 0.25×. From 1×, a Delta of 240 gives 1.5×; from 0.75×, a
        // Delta of -120 is clamped back to 0.75×. Marking the event handled keeps other handlers
        // on the route from acting on it.
        SetValue(Value + args.Delta / 120.0 * .25);
        args.Handled = true;
    }

    private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        Value = slider.Value;
        // Shows up to two decimals with no trailing zeros, e.g. 1.25× or 2×.
        readout.Text = Value.ToString("0.##", CultureInfo.InvariantCulture) + "×";
        Changed?.Invoke();
    }
}
