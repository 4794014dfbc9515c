/*
 * Holds the editable list of color inspector targets, each with a hue and a magnitude range,
 * starting from a built-in set. Replace, Save and Delete all end in Replace, which validates the
 * whole new array before swapping it in and raising Changed, so the stored array has always passed
 * Validate. Items wraps the current array read-only.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BroadcastMonitor.Core;

public sealed class ColorInspectorTargets
{
    public const int MaximumTargets = 128;

    private ColorInspectorTarget[] items = Defaults();

    public IReadOnlyList<ColorInspectorTarget> Items => Array.AsReadOnly(items);
    public event Action? Changed;

    public static ColorInspectorTarget[] Defaults() =>
    [
        new("skin", "Skin Tones", 20.85191629611613, 15, 35),
        new("red", "Red", 0, 75, 75),
        new("yellow", "Yellow", 60, 75, 75),
        new("green", "Green", 120, 75, 75),
        new("cyan", "Cyan", 180, 75, 75),
        new("blue", "Blue", 240, 75, 75),
        new("magenta", "Magenta", 300, 75, 75)
    ];

    /// <summary>
    /// The whole set is rejected if any rule fails: more than 128 targets, a null entry, a blank Id
    /// or Name, an Id over 64 or a Name over 80 characters, a non-finite hue or one outside 0 up to
    /// but excluding 360, a range outside 0–100 or with Minimum above Maximum, or two Ids that are
    /// equal under ordinal comparison.
    /// </summary>
    public static void Validate(IEnumerable<ColorInspectorTarget> targets)
    {
        var values = targets?.ToArray()
                     ?? throw new InvalidDataException("Missing color targets.");
        if (values.Length > MaximumTargets || values.Any(target =>
                target is null
                || string.IsNullOrWhiteSpace(target.Id) || target.Id.Length > 64
                || string.IsNullOrWhiteSpace(target.Name) || target.Name.Length > 80
                || !double.IsFinite(target.Hue) || target.Hue < 0 || target.Hue >= 360
                || !double.IsFinite(target.Minimum) || !double.IsFinite(target.Maximum)
                || target.Minimum < 0 || target.Maximum > 100 || target.Minimum > target.Maximum)
            || values.Select(target => target.Id).Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new InvalidDataException("Invalid Color Inspector targets (maximum 128; hue 0–360°, magnitude range 0–100%).");
    }

    public void Replace(IEnumerable<ColorInspectorTarget> targets)
    {
        var values = targets.ToArray();
        Validate(values);
        // The field is swapped only after validation succeeds, so a throwing Validate leaves the
        // old targets and fires no Changed.
        items = values;
        Changed?.Invoke();
    }

    public void Save(ColorInspectorTarget target)
    {
        int index = Array.FindIndex(items, item => item.Id == target.Id);
        // An existing Id keeps its position and is overwritten in a copy, so read-only wrappers
        // already handed out by Items never see the change. A new Id is appended to the end.
        ColorInspectorTarget[] values = index >= 0
            ? (ColorInspectorTarget[])items.Clone()
            : [..items, target];
        if (index >= 0) values[index] = target;
        Replace(values);
    }

    /// <summary>
    /// An Id that matches nothing still goes through Replace and raises Changed.
    /// </summary>
    public void Delete(string id) =>
        Replace(items.Where(item => item.Id != id));
}
