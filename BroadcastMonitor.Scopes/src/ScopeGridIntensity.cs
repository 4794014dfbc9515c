/*
 * Holds a 0–300% grid intensity chosen on a slider and applies it to graticule drawing: colour is
 * brightened only above 100%, while line coverage is reduced only below 100%, so dimming fades
 * lines through alpha and boosting raises their colour. The slider's ValueChanged handler is the
 * one place where percent, the readout and the Changed event are updated, and Restore sends saved
 * values through that same slider. The drawing helpers scale colour and alpha and pass them to
 * Raster, or hand percent to ScopeText for labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;

namespace BroadcastMonitor.Scopes;

/// <summary>Multiplies the static measurement graticule before cached grid pixels are copied to the display.</summary>
internal sealed class ScopeGridIntensity
{
    private readonly Slider slider;
    private readonly TextBlock readout;
    /// <summary>
    /// Kept in step with the slider by its ValueChanged handler; 100 matches the slider's starting
    /// value.
    /// </summary>
    private int percent = 100;

    public int Percent => percent;
    public string Setting => percent.ToString(CultureInfo.InvariantCulture);

    internal ScopeControl AutomationControl() =>
        ScopeControl.Number("grid-intensity", "Grid intensity", slider, "%");

    public Grid Control { get; }
    public event Action? Changed;

    public ScopeGridIntensity()
    {
        slider = new Slider { Minimum = 0, Maximum = 300, Value = 100, TickFrequency = 10, SmallChange = 10, LargeChange = 25 };
        // The readout is filled here because the slider's starting value is assigned before the
        // handler below is attached, so no change event sets it.
        readout = new TextBlock { Text = "100%", VerticalAlignment = System.Windows.VerticalAlignment.Center };
        slider.ToolTip = "Grid and graticule intensity: 100% is the original brightness; up to 300% for brighter guides.";
        Control = ScopeOptionsLayout.SliderRow("Grid intensity", slider, readout);
        slider.ValueChanged += (_, _) =>
        {
            // Rounds the slider's double to a whole percent, e.g. 149.6 becomes 150.
            percent = (int)Math.Round(slider.Value);
            readout.Text = Setting + "%";
            Changed?.Invoke();
        };
    }

    public void Restore(IReadOnlyDictionary<string, string> settings)
    {
        // A missing or non-integer entry leaves the current value. Out-of-range numbers are
        // clamped to the slider range, and assigning the slider runs the change handler.
        if (settings.TryGetValue("gridIntensity", out var value) && int.TryParse(
            value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            slider.Value = Math.Clamp(parsed, 0, 300);
    }

    /// <summary>
    /// Adding 50 before dividing rounds half up. At 200%, 48 becomes (48*200+50)/100 = 96. Below
    /// 100% the colour is unchanged because the factor is floored at 100.
    /// </summary>
    internal byte Brightness(byte value) => (byte)Math.Min(255, (value * Math.Max(100, percent) + 50) / 100);
    /// <summary>
    /// Unlike Brightness, this also darkens below 100%: at 50%, 48 becomes (2400+50)/100 = 24.
    /// </summary>
    internal byte AdditiveBrightness(byte value) => (byte)Math.Min(255, (value * percent + 50) / 100);
    /// <summary>One measurement line keeps its anti-aliasing; additional intensity brightens it regardless of source alpha.</summary>
    private byte Coverage(byte alpha) => (byte)((alpha * Math.Min(100, percent) + 50) / 100);

    public void Blend(byte[] pixels, int width, int height, int x, int y, byte b, byte g, byte r, byte alpha,
        bool transparent = false)
    {
        // At 0% nothing is drawn.
        if (percent == 0) return;
        BroadcastMonitor.Scopes.Raster.Blend(pixels, width, height, x, y, Brightness(b), Brightness(g), Brightness(r),
            Coverage(alpha), transparent);
    }

    public void Line(byte[] pixels, int width, int height, int x1, int y1, int x2, int y2, byte b, byte g, byte r, byte alpha, bool transparent = false)
    {
        if (percent == 0) return;
        BroadcastMonitor.Scopes.Raster.Line(pixels, width, height, x1, y1, x2, y2, Brightness(b), Brightness(g), Brightness(r), Coverage(alpha), transparent);
    }

    /// <summary>
    /// Every grid line uses this one fixed colour and alpha, so all of them scale with intensity in
    /// the same way.
    /// </summary>
    public void GridLine(byte[] pixels, int width, int height, int x1, int y1, int x2, int y2,
        bool transparent = false) =>
        Line(pixels, width, height, x1, y1, x2, y2, 48, 58, 48, 180, transparent);

    public void Text(byte[] pixels, int width, int height, int x, int y, string text, int scale = 1, bool transparent = false)
    {
        if (percent == 0) return;
        // Passes percent itself instead of pre-scaled colours, so ScopeText does the scaling for
        // text.
        ScopeText.Draw(pixels, width, height, x, y, text, scale, transparent, percent);
    }
}
