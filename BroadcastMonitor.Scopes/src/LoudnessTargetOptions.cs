/*
 * Builds the LUFS and LKFS target sliders with their text readouts inside one options section, and
 * exposes their current values plus ScopeControl wrappers for them. Every slider change goes
 * through Raise, which refreshes both readouts and then fires Changed. Restore applies saved
 * settings by setting slider values, so it also triggers Changed whenever a value actually moves.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace BroadcastMonitor.Scopes;

/// <summary>
/// Shared LUFS/LKFS target sliders and their options view: one instance, one
/// panel section (e.g. alongside a scope's intensity controls). LKFS can be
/// hidden for scopes where only LUFS applies.
/// </summary>
internal sealed class LoudnessTargetOptions
{
    private readonly Slider lufs;
    private readonly Slider lkfs;
    private readonly TextBlock lufsReadout;
    private readonly TextBlock lkfsReadout;

    public FrameworkElement Element { get; }

    public double Lufs => lufs.Value;

    public double Lkfs => lkfs.Value;

    internal ScopeControl LufsControl() =>
        ScopeControl.Number("lufs-target", "LUFS target", lufs, "LUFS");

    internal ScopeControl LkfsControl() =>
        ScopeControl.Number("lkfs-target", "LKFS target", lkfs, "LKFS");

    public event Action? Changed;

    public LoudnessTargetOptions(bool showLkfs = true)
    {
        // Both sliders run from -40 to -5 and snap to 0.5 steps. The defaults are -23 for LUFS and
        // -24 for LKFS.
        lufs = new() { Minimum = -40, Maximum = -5, Value = -23, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        lkfs = new() { Minimum = -40, Maximum = -5, Value = -24, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        lufsReadout = new();
        lkfsReadout = new();
        FrameworkElement lkfsRow = ScopeOptionsLayout.SliderRow("LKFS", lkfs, lkfsReadout);
        // When collapsed, the LKFS slider still exists and keeps its value, so Lkfs and
        // LkfsControl go on working.
        lkfsRow.Visibility = showLkfs ? Visibility.Visible : Visibility.Collapsed;
        Element = ScopeOptionsLayout.Section("Loudness targets",
            ScopeOptionsLayout.SliderRow("LUFS", lufs, lufsReadout),
            lkfsRow,
            new TextBlock
        {
            Text = (showLkfs ? "EBU alignment uses the LUFS target; SMPTE uses LKFS. " : "")
                + "Level assessment: 400 ms per-channel LUFS, ±2 LU guide. "
                + "Double-click a slider to restore its default.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
        lufs.ValueChanged += (_, _) => Raise();
        lkfs.ValueChanged += (_, _) => Raise();
        // Called here to fill the readouts at start-up. Nothing can have subscribed to Changed
        // before the constructor returns, so no event is seen yet.
        Raise();
    }

    public void Restore(IReadOnlyDictionary<string, string> settings)
    {
        void RestoreValue(string key, Slider slider)
        {
            // A key that is missing, unparsable or not finite leaves that slider at its current
            // value.
            if (settings.TryGetValue(key, out string? text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && double.IsFinite(value))
            {
                // The value is clamped to the slider range and rounded to the 0.5 grid. For
                // example, "-23.3" becomes -23.5 and "-50" becomes -40.
                slider.Value = Math.Round(Math.Clamp(value, slider.Minimum, slider.Maximum) * 2) / 2;
            }
        }

        RestoreValue("lufsTarget", lufs);
        RestoreValue("lkfsTarget", lkfs);
    }

    private void Raise()
    {
        // With the "0.#" format, -23 shows as "-23" and -23.5 as "-23.5". Invariant culture keeps
        // the decimal point as a dot.
        lufsReadout.Text = lufs.Value.ToString("0.#", CultureInfo.InvariantCulture);
        lkfsReadout.Text = lkfs.Value.ToString("0.#", CultureInfo.InvariantCulture);
        Changed?.Invoke();
    }
}
