/*
 * Wraps a WPF control or host callback as a pair of read and apply delegates, so callers can
 * inspect its state and change it by kind (boolean, number, choice or action) without touching the
 * control. Adjust and ToggleBoolean read the current state first. Adjust hands its clamped result
 * to Execute, which validates the value against a fresh read before applying it. Each operation
 * returns a status string: "ok", "unavailable" or "invalid-arguments". The static factories build
 * the delegates for specific controls, and WithPrefix wraps an existing instance.
 */
using System.Windows.Controls;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace BroadcastMonitor.Scopes;

/// <summary>Read/write semantic access to an existing WPF control or host callback.</summary>
internal sealed class ScopeControl(
    Func<ScopeControlState> read,
    Action<object?> apply)
{
    internal ScopeControlState Read() => read();

    /// <summary>
    /// Moves a number by a relative delta. It rejects non-finite input, missing bounds, and
    /// fractional deltas on whole-number controls. It then clamps the sum, so current 5, delta 10
    /// and range 0–10 give 10.
    /// </summary>
    internal string Adjust(object? value)
    {
        var state = Read();
        if (!state.Available)
            return "unavailable";
        if (state.Kind != "number" ||
            state.Value is not double current ||
            !double.IsFinite(current) ||
            value is not double delta ||
            !double.IsFinite(delta) ||
            state.Minimum is not { } minimum ||
            state.Maximum is not { } maximum ||
            state.WholeNumber && Math.Truncate(delta) != delta)
            return "invalid-arguments";
        return Execute(false, Math.Clamp(current + delta, minimum, maximum));
    }

    internal string ToggleBoolean()
    {
        var state = Read();
        if (!state.Available)                       return "unavailable";
        if (state.Kind != "boolean" || state.Value is not bool current) return "invalid-arguments";
        // This applies the negation directly, so it skips Execute's checks and its equality test.
        apply(!current);                            return "ok";
    }

    /// <summary>
    /// The invoke flag must be true exactly for action controls. Actions are invoked with a null
    /// value, and every other kind is set to a value.
    /// </summary>
    internal string Execute(bool invoke, object? value)
    {
        var state = Read();
        if (!state.Available)
            return "unavailable";
        if (invoke != (state.Kind == "action"))
            return "invalid-arguments";
        // An exact choice id takes precedence. Otherwise a case-insensitive match is accepted only
        // if it is unique, and it is replaced with the canonical id. Take(2) is enough to tell
        // "one" from "ambiguous".
        if (state.Kind == "choice" && value is string identifier &&
            !state.Choices!.Any(choice => choice.Id == identifier))
        {
            var match = state.Choices!.Where(choice =>
                string.Equals(choice.Id, identifier, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if (match.Length != 1) return "invalid-arguments";
            value = match[0].Id;
        }
        // Number checks compare against nullable bounds, so a number state without Minimum or
        // Maximum is rejected.
        var accepted = state.Kind switch
        {
            "action"   => value is null,
            "boolean"  => value is bool,
            "number"   => value is double number && double.IsFinite(number) &&
                          number >= state.Minimum && number <= state.Maximum &&
                          (!state.WholeNumber || Math.Truncate(number) == number),
            "choice"   => value is string choice && state.Choices!.Any(c => c.Id == choice),
            _          => false
        };
        if (!accepted)
            return "invalid-arguments";
        // Setting a value equal to the current one is skipped but still reports "ok". Actions
        // always run.
        if (invoke || !Equals(value, state.Value))
            apply(value);
        return "ok";
    }

    /// <summary>
    /// Returns a view of this control whose reported Id has the prefix added. When the underlying
    /// control is an action, afterAction runs after each apply.
    /// </summary>
    internal ScopeControl WithPrefix(string prefix, Action afterAction) =>
        new(() =>
            {
                var state = Read();
                return state with { Id = prefix + state.Id };
            },
            value =>
            {
                apply(value);
                // Read here is the wrapped control's read, taken after apply has run.
                if (Read().Kind == "action")
                    afterAction();
            });

    /// <summary>
    /// The control counts as available only when it is enabled and the optional predicate, if
    /// given, returns true.
    /// </summary>
    internal static ScopeControl Toggle(string id, string label, ToggleButton control,
        Func<bool>? available = null) => new(
            () => new(id, label, "boolean", control.IsEnabled && (available?.Invoke() ?? true),
                control.IsChecked == true),
            value => control.IsChecked = (bool)value!);

    /// <summary>
    /// Step is reported as TickFrequency when snapping is on, and as SmallChange otherwise.
    /// </summary>
    internal static ScopeControl Number(string id, string label, Slider control,
        string? unit = null, Func<bool>? available = null) => new(
            () => new(id, label, "number", control.IsEnabled && (available?.Invoke() ?? true),
                control.Value, control.Minimum, control.Maximum,
                control.IsSnapToTickEnabled ? control.TickFrequency : control.SmallChange,
                unit),
            value =>
            {
                var presented = (double)value!;
                // Snaps to the nearest tick counted from Minimum, with midpoints rounded away from
                // zero. For example, Minimum 0, tick 5 and value 12.5 give 2.5 ticks, which rounds
                // to 3, so the result is 15.
                if (control.IsSnapToTickEnabled && control.TickFrequency > 0)
                    presented = control.Minimum +
                        Math.Round((presented - control.Minimum) / control.TickFrequency,
                            MidpointRounding.AwayFromZero) * control.TickFrequency;
                control.Value = presented;
            });

    internal static ScopeControl Choice<T>(string id, string label, ComboBox control,
        Func<T, string> key, Func<T, string> name, Func<T, bool>? allowed = null,
        Func<bool>? available = null) => new(
            () =>
            {
                // A selected item that is not of type T reports no current value.
                var selected = control.SelectedItem is T current ? key(current) : null;
                var choices = new List<ScopeControlChoice>();
                // Items rejected by allowed are left out of the offered choices, and are also
                // never selected by apply.
                foreach (var option in control.Items.OfType<T>().Where(option => allowed?.Invoke(option) ?? true))
                    choices.Add(new(key(option), name(option)));
                return new(id, label, "choice", control.IsEnabled && (available?.Invoke() ?? true),
                    selected, Choices: choices);
            },
            value =>
            {
                // This picks the first allowed item with the given key. It relies on Execute
                // having already confirmed that the key is one of the offered choices.
                control.SelectedItem = control.Items.OfType<T>()
                    .First(item => key(item) == (string)value! && (allowed?.Invoke(item) ?? true));
            });

    /// <summary>Bounded numeric state independent from a WPF two-way binding.</summary>
    internal static ScopeControl BoundedNumber(string id, string label, Func<double> read,
        Action<double> apply, double minimum, double maximum, double step, string? unit = null,
        bool wholeNumber = false, Func<bool>? available = null) =>
        new(() => new(id, label, "number", available?.Invoke() ?? true, read(), minimum, maximum,
                step, unit, WholeNumber: wholeNumber),
            value => apply((double)value!));

    /// <summary>
    /// Presents a toggle as a two-way choice. Any value other than on.Id unchecks the control, and
    /// checkedFirst only changes the order in which choices are listed.
    /// </summary>
    internal static ScopeControl ToggleChoice(string id, string label, ToggleButton control,
        ScopeControlChoice off, ScopeControlChoice on, bool checkedFirst = false) =>
        new(() => new(id, label, "choice", control.IsEnabled,
                (control.IsChecked == true ? on : off).Id,
                Choices: checkedFirst ? [on, off] : [off, on]),
            value => control.IsChecked = (string?)value == on.Id);

    /// <summary>
    /// Keys are matched to combo items by position, and each item's content is used as its label. A
    /// selected index of -1 reports no value.
    /// </summary>
    internal static ScopeControl IndexedChoice(string id, string label, ComboBox control,
        params string[] keys) => new(
            () => new(id, label, "choice", control.IsEnabled,
                control.SelectedIndex < 0 ? null : keys[control.SelectedIndex],
                Choices: [.. keys.Select((key, index) => new ScopeControlChoice(
                    key, (string)control.Items[index]!))]),
            value => control.SelectedIndex = Array.IndexOf(keys, (string)value!));

    /// <summary>
    /// An action has no value, and apply ignores its argument and runs execute.
    /// </summary>
    internal static ScopeControl Action(string id, string label, Action execute,
        Func<bool>? available = null) =>
        new(() => new(id, label, "action", available?.Invoke() ?? true),
            _ => execute());
}
