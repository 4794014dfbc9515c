using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BroadcastMonitor.Scopes;

/// <summary>Routes mouse-wheel steps through one owner-provided action per modifier combination.</summary>
internal sealed class ScopeWheelShortcuts
{
    // Applies one enabled modifier's rotation. No action leaves unmodified wheel to ScrollViewers.
    public System.Action<double, Point>? Pinch { get; set; }
    /// <summary>
    /// Receives a pan as a fraction of the surface size, so one full-width swipe gives an X of 1.
    /// </summary>
    public Action<Vector>? TouchPan { get; set; }
    public Action<int>? Zoom { get; set; }
    public Action<int>? UnmodifiedWheel { get; set; }
    public Action<int>? Intensity { get; set; }
    public Action<int>? Width { get; set; }
    public Action<int>? Persistence { get; set; }
    public Action<int>? Mode { get; set; }
    /// <summary>
    /// Checked after an action is found, so a disabled modifier also clears the carried remainder.
    /// </summary>
    public Func<ModifierKeys, bool> IsEnabled { get; set; } = _ => true;
    /// <summary>
    /// Wheel delta carried below one 120-unit notch; reset whenever the modifier changes or the
    /// wheel is declined.
    /// </summary>
    private int remainder;
    private ModifierKeys previousModifiers;
    /// <summary>
    /// Fraction of a zoom step carried between pinch deltas; cleared at the start of each
    /// manipulation.
    /// </summary>
    private double pinchRemainder;

    /// <summary>Attaches only the owner-existing controls; absent controls remain no-ops.</summary>
    public void Configure(Slider? intensity = null, TraceWidth? width = null, ScopeMagnification? zoom = null,
        ComboBox? modes = null, TracePersistence? persistence = null)
    {
        // Shift moves the slider by 10 per notch, clamped to its own range.
        Intensity = intensity is null ? null : steps =>
        {
            Adjust(intensity, steps, 10);
        };
        Width = width is null ? null : width.Adjust;
        Persistence = persistence is null ? null : persistence.Adjust;
        // Each zoom step is a quarter of a magnification unit, so three notches add 0.75.
        Zoom = zoom is null ? null : steps => zoom.SetValue(zoom.Value + steps * 0.25);
        Mode = modes is null ? null : steps => Cycle(modes, steps);
    }

    public void Attach(UIElement graph, Func<MouseWheelEventArgs, bool>? hitTest = null, FrameworkElement? gestureSurface = null)
    {
        // The optional hit test lets the owner decide which wheel events it takes.
        graph.PreviewMouseWheel += (_, args) =>
        {
            // A declined or unhandled wheel event clears the remainder, so half notches never
            // carry into a later, unrelated scroll.
            if ((hitTest is not null && !hitTest(args)) || !Handle(args.Delta, Keyboard.Modifiers))
                remainder = 0;
            else args.Handled = true;
        };
        // Leaving the graph drops any partial notch.
        graph.MouseLeave += (_, _) => remainder = 0;
        FrameworkElement? surface = gestureSurface ?? graph as FrameworkElement;
        if (surface is null)
            return;
        surface.IsManipulationEnabled = true;
        // Only engage where a zoom action exists; everywhere else a touch manipulation must not
        // claim the stylus, or it would stop being a platform mouse and lose the flick pan on the
        // very controls that own one.
        surface.ManipulationStarting += (_, args) =>
        {
            pinchRemainder = 0;
            args.ManipulationContainer = surface;
            // None leaves touch to the platform's mouse promotion; Scale and Translate are claimed
            // only when a zoom action exists.
            args.Mode = Zoom is null ? ManipulationModes.None
                : ManipulationModes.Scale | ManipulationModes.Translate;
            args.Handled = Zoom is not null;
        };
        // The gesture is accumulated like the wheel above: whole steps are applied, fractions
        // carried. Inertia is suppressed so a lifted finger stops the gesture.
        surface.ManipulationDelta += (_, args) =>
        {
            if (args.IsInertial)
            {
                args.Complete();
                return;
            }
            // The geometric mean of the two axis scales gives one uniform factor, so 2 by 0.5
            // counts as 1 and makes no zoom.
            double factor = Math.Sqrt(args.DeltaManipulation.Scale.X * args.DeltaManipulation.Scale.Y);
            if (ApplyTouchDelta(factor, args.ManipulationOrigin, args.DeltaManipulation.Translation,
                surface.RenderSize))
                args.Handled = true;
        };
    }

    /// <summary>Converts a manipulation scale factor into whole zoom steps, carrying the fraction.</summary>
    internal void ZoomScale(double factor)
    {
        if (Zoom is null || !double.IsFinite(factor) || factor <= 0)
            return;
        // One 10 % scale change is one zoom step.
        pinchRemainder += Math.Log(Math.Clamp(factor, 1d / 100d, 100)) / Math.Log(1.1);
        // The cast truncates toward zero, so a shrinking fraction such as -0.7 is carried rather
        // than rounded to a step.
        int steps = (int)pinchRemainder;
        pinchRemainder -= steps;
        if (steps != 0)
            Zoom(steps);
    }

    /// <summary>
    /// Consumes one manipulation's delta: its scale as a pinch or zoom steps plus its finger travel
    /// as a pan relative to the surface size. Reports whether the delta was owned, so the packet is
    /// marked handled only when a zoom action exists.
    /// </summary>
    internal bool ApplyTouchDelta(double factor, Point origin, Vector translation, Size surface)
    {
        // Without a zoom action the delta is not owned, so the caller leaves the event unhandled.
        if (Zoom is null || !double.IsFinite(factor) || factor <= 0
            || !double.IsFinite(origin.X) || !double.IsFinite(origin.Y))
            return false;
        // A pinch action, when present, takes the raw factor and origin; otherwise it becomes
        // whole zoom steps.
        if (factor != 1d)
        {
            if (Pinch is not null)
                Pinch(factor, origin);
            else ZoomScale(factor);
        }
        // Pan is skipped on a zero-sized surface to avoid dividing by zero.
        if (TouchPan is not null && double.IsFinite(translation.X) && double.IsFinite(translation.Y)
            && surface.Width > 0 && surface.Height > 0)
            TouchPan(new Vector(translation.X / surface.Width, translation.Y / surface.Height));
        return true;
    }

    // Unmodified, Shift, Ctrl, and Ctrl+Shift keep one meaning in every scope. Alt cycles the mode.
    internal bool Handle(int delta, ModifierKeys modifiers)
    {
        // Any other modifier combination, including Alt+Shift, maps to no action and is left
        // unhandled.
        Action<int>? action = modifiers switch
        {
            ModifierKeys.None => UnmodifiedWheel ?? Zoom,
            ModifierKeys.Shift => Intensity,
            ModifierKeys.Control => Width,
            ModifierKeys.Control | ModifierKeys.Shift => Persistence,
            ModifierKeys.Alt => Mode,
            _ => null
        };
        if (delta == 0 || action is null || !IsEnabled(modifiers))
        {
            remainder = 0;
            return false;
        }
        // A new modifier starts from zero so a fraction meant for one action does not move
        // another.
        if (modifiers != previousModifiers)
            remainder = 0;
        previousModifiers = modifiers;
        // Adding in long avoids overflow from extreme deltas. A remainder of 100 plus a delta of
        // 260 gives 3 steps and 0 remaining; negatives truncate toward zero and keep a negative
        // remainder.
        long total = (long)remainder + delta;
        int steps = (int)(total / 120);
        remainder = (int)(total % 120);
        if (steps != 0)
            action(steps);
        return true;
    }

    private static void Adjust(Slider slider, int steps, double increment) =>
        slider.Value = Math.Clamp(slider.Value + steps * increment, slider.Minimum, slider.Maximum);

    private static void Cycle(ComboBox modes, int steps)
    {
        if (!modes.IsEnabled || modes.Items.Count < 2)
            return;
        int count = modes.Items.Count;
        // A positive wheel step moves to the previous item and wraps. With 4 items at index 0, one
        // step gives -1, then 3. No selection counts as index 0.
        int index = (int)(((long)Math.Max(0, modes.SelectedIndex) - steps) % count);
        modes.SelectedIndex = index < 0 ? index + count : index;
    }
}
