/*
 * Provides a 0 to 100 percent trace contrast slider with a percent readout. Each slider change
 * updates Percent and the readout, then raises Changed. Restore sets the slider, so saved values
 * take the same path.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
namespace BroadcastMonitor.Scopes;
internal sealed class TraceContrast
{
    private readonly Slider slider;
    private readonly TextBlock readout;
    private int percent = 35;
    public int Percent => percent;
    public string Setting => percent.ToString(CultureInfo.InvariantCulture);
    public Grid Control { get; }
    public event Action? Changed;
    public TraceContrast()
    {
        slider = new() { Minimum = 0, Maximum = 100, Value = 35, SmallChange = 5, TickFrequency = 5 };
        readout = new() { Text = "35%" };
        slider.ToolTip = "Lift faint traces and soften bright density without widening lines. 0% restores the original response; default 35%. White trace bypasses this control.";
        Control = ScopeOptionsLayout.SliderRow("Trace contrast", slider, readout);
        Control.ColumnDefinitions[0].Width = new(100);
        slider.ValueChanged += (_, _) =>
        {
            percent = (int)Math.Round(slider.Value);
            readout.Text = $"{percent}%";
            Changed?.Invoke();
        };
    }
    public void Restore(IReadOnlyDictionary<string, string> settings)
    {
        // A missing or unparsable value leaves the current setting; out-of-range values are
        // clamped.
        if (settings.TryGetValue("traceContrast", out string? raw) && int.TryParse(raw, out int value))
            slider.Value = Math.Clamp(value, 0, 100);
    }
    internal ScopeControl AutomationControl() =>
        ScopeControl.Number("trace-contrast", "Trace contrast", slider, "%");
}
