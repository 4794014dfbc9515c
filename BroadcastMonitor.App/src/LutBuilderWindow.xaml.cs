/*
 * Builds the window's help text, curve tab tables, tab and close handlers, curve histogram
 * scheduling and the row of look buttons, plus static helpers that read rendered pixels and raise
 * input on its controls. Tab changes and Loaded both go through UpdateCurveHistogramScheduling,
 * which starts or stops curveHistogramTimer. Each tick of that timer calls RefreshCurveHistogram.
 * ApplyLook releases mouse capture, ends the current edit, applies the look's grade and then
 * reports it in the status text. The static helpers only inspect or drive controls passed to them
 * and keep no state of their own.
 */
using System.Numerics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal sealed partial class LutBuilderWindow : Window
{
    /// <summary>
    /// Shows the guide as a modal message box owned by this window, with the window's Title as its
    /// caption.
    /// </summary>
    private void ShowHelp() => MessageBox.Show(this,
        """
        Choose a video input and add measurement views with Add scope. The starter Waveform overlays YRGB Parade, and the starter Vectorscope shows a color background and color trace. Drag the divider to change the width of the scope stack. Scopes with flexible height have a handle below them. The transport follows seekable inputs.

        Use a tab's checkbox to include or bypass its adjustments in Picture, scopes and the exported LUT. Unchecking a tab keeps its settings. Global controls apply first. Black knee and White knee run after contrast/gamma: from 0 (off) to 1, they smoothly compress the bottom and top RGB quarters while leaving 25–75% unchanged. Full strength lifts black to 12.5% and lowers white to 87.5%. Both are saved in looks, exported in cubes and searched by Fit Grade. Older looks open with knees off. The default window gives all eight Global sliders and the three wheels room together. Its sliders run across the top and move to the right if that gives the Shadows, Midtones and Highlights wheels more space. Drag the divider above the adjustments to give the wheels more room. Drag a wheel point toward a color; moving farther from the center increases the tint. Double-click the wheel to return to neutral.

        Before and After change Picture only. Side by Side shows the full original on the left and the full graded image on the right, with shared zoom and pan. Use Horizontal split for top/bottom, Vertical split for left/right, or both for four quadrants. Focus Picture and press C to cycle the views when a LUT is active. Drag either split guide to move it independently, and double-click it to center it. With both splits on, Before appears at top left and bottom right. The scopes continue to measure the grade unless Bypass is on.

        The Channel page, just after Luma vs Luma, has Red, Green and Blue curves. Each maps its own channel input to a signed adjustment of that channel, with output limited to 0–100%. Processing runs Global → Luma vs Luma → Channel → remaining selective curves. Channel keys are measured after Luma vs Luma. The remaining selective curves keep their post-Global selection keys and adjust the channel-corrected image. Use the Channel checkbox to bypass all three, or the individual channel checkboxes to bypass one.

        The curve background shows how a representative input color (left to right) changes with the adjustment (bottom to top). The center row matches the strip below the graph. Range zooms vertically and moves the points on screen without changing their adjustment values. Sample sliders change the representative color in the graph only. For example, Sample hue changes which hue is shown in Luma vs Hue.

        Hover over Picture with a curve tab open to see a crosshair on the curve. It marks the pixel's selection input after Global for the vs curves, or after Luma vs Luma for Channel curves and the plotted adjustment at that value. Hue curves skip near-neutral pixels.

        The faint histogram shows which input hues, luma levels, saturations or channel levels occur most in the current frame. It updates up to ten times per second. Peaks align with the horizontal axis and follow the curve's selection input: after Global for the vs curves, and after Luma vs Luma for Channel curves. With a Picture area of interest, Auto-Select region, or object selection, the histogram counts only selected pixels. Turn on Highlight (the button with zebra stripes) and hover over a curve or its color strip to see matching pixels as white zebras in Picture. Hue highlighting skips pixels below 5% saturation. The histogram and zebras do not change the scopes or exported LUT.

        Click the line to add a point. Drag its square handles left or right as well as up or down. The handles stay in order so the curve cannot fold back. Steep bends can produce abrupt changes between neighboring values. Double-click a slider, value, point, or handle to reset that item. Right-click a point to reset it to zero or remove it. Delete also removes an interior point; Page Up/Down selects a point and arrow keys move it. Endpoints cannot be removed. The hue endpoints move together because 0° and 360° are the same hue.

        Use the folder and save buttons beside Export to open and save editable .bmlook files. The Look Catalog button saves and recalls named grades on this PC. These looks include Global controls, curve points and handles, and tab checkboxes. Undo returns to the previous grade after opening or recalling a look.

        Use Edit or Fit a .cube LUT (wand icon) to open a baked 3D LUT. Keep Original & Edit starts with the exact LUT and applies adjustments after it. Remove Original LUT keeps the adjustments. Fit Grade tries several combinations of editable controls and can prioritize colors in the current frame. Compare the original and fit before accepting. Either choice is undoable.

        Reset affects the current tab. Ctrl+Z undoes an edit; Ctrl+Y or Ctrl+Shift+Z redoes it. The Builder inherits the source's Camera Base LUT and ignores its creative Source 3D LUT. Before and Bypass keep the camera base and omit the Builder grade. The export dialog preselects an inherited base; choose None for a grade-only LUT. Save to Library asks before including a selected base and defaults to saving the grade alone. Export .cube normally writes a normalized 33 × 33 × 33 file. A kept original LUT may use a different grid. Send to Sony Cameras uses the selected base, if any, for cameras that allow Base Look upload and selection. All use the grade even while bypassed.
        """, Title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Red, green and blue curve kinds, in that order.
    /// </summary>
    private static readonly LutCurveKind[] ChannelKinds = [
        LutCurveKind.RedVsRed,
        LutCurveKind.GreenVsGreen,
        LutCurveKind.BlueVsBlue];

    /// <summary>
    /// Eight non-channel curve kinds; in each entry Caption is the first word of the kind name and
    /// Sample is the second, so LumaVsHue pairs "Luma" with "Hue".
    /// </summary>
    private static readonly (LutCurveKind Kind, string Caption, string Sample)[] CurveTabs = [
        (LutCurveKind.LumaVsLuma, "Luma", "Luma"),
        (LutCurveKind.HueVsHue, "Hue", "Hue"),
        (LutCurveKind.HueVsSaturation, "Hue", "Saturation"),
        (LutCurveKind.HueVsLuma, "Hue", "Luma"),
        (LutCurveKind.LumaVsHue, "Luma", "Hue"),
        (LutCurveKind.LumaVsSaturation, "Luma", "Saturation"),
        (LutCurveKind.SaturationVsSaturation, "Saturation", "Saturation"),
        (LutCurveKind.SaturationVsLuma, "Saturation", "Luma"),
    ];

    /// <summary>
    /// SourceInitialized fires once the native window handle exists, which the title bar change
    /// needs.
    /// </summary>
    private void LutWindow_SourceInitialized(object? sender, EventArgs e) => WindowTheme.ApplyDarkTitleBar(this);

    /// <summary>
    /// IsLoaded is false before this event, so any earlier scheduling call stopped the timer; this
    /// starts it once the window is loaded.
    /// </summary>
    private void LutWindow_Loaded(object sender, RoutedEventArgs e)
    { UpdateCurveHistogramScheduling(); }

    private void CurveHistogramTimer_Tick(object? sender, EventArgs e) => RefreshCurveHistogram();

    private void TabsChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as channelTabs, so only a change
        // of the outer tabs is handled here.
        if (!ReferenceEquals(e.Source, tabs)) return;
        // The Global tab (index 0) or the tab hosting channelTabs gets a minimum height of 390;
        // every other tab gets 320.
        adjustmentRow.MinHeight = tabs.SelectedIndex == 0 ||
            tabs.SelectedItem is TabItem { Content: DockPanel { Children: { } children } } &&
            children.Contains(channelTabs) ? 390d : 320d;
        // Highlight, hover crosshair and histogram belong to the editor being left, so they are
        // cleared before the new editor is active.
        ClearCurveHighlight();
        UpdateCurvePictureHover(null);
        ActiveCurveEditor?.SetHistogram(default);
        // Runs after the clearing so the new editor gets a fresh measurement, or the timer stops
        // if no curve editor is active.
        UpdateCurveHistogramScheduling();
    }
    /// <summary>
    /// Starts a preview bake; as an async void handler it returns to the caller at the first await.
    /// </summary>
    private async void BakePreview(object? sender, EventArgs e) => await QueuePreviewBakeAsync();
    private void Edit_Click(object? sender, EventArgs e) => SuspendPanes();

    private static Button ActionButton(string caption, Action action)
    {
        var button = new Button();
        ConfigureAction(button, caption, action);
        return button;
    }

    /// <summary>
    /// Each call adds another Click handler, so a button should be configured only once, or every
    /// added action runs. The right margin leaves 6 px before the next button.
    /// </summary>
    private static void ConfigureAction(Button button, string caption, Action action)
    {
        button.Content = caption;
        button.Margin = new Thickness(0, 0, 6, 0);
        button.Click += (_, _) => action();
    }

    /// <summary>
    /// The window closes only when allowClose is set; otherwise the close is cancelled and
    /// CloseAfterDocumentationAsync is started without awaiting, because a Closing handler cannot
    /// await.
    /// </summary>
    private void LutBuilderWindow_Closing(
        object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        _ = CloseAfterDocumentationAsync();
    }

    /// <summary>
    /// Uses the outer tab's Tag when it is an editor. For the tab hosting channelTabs, the selected
    /// channel tab's Tag is used instead. Any other tab, such as Global, yields null.
    /// </summary>
    private LutCurveEditor? ActiveCurveEditor => tabs.SelectedItem is TabItem curve
        ? curve.Tag as LutCurveEditor ??
          (curve.Content is DockPanel { Children: { } children } &&
           children.Contains(channelTabs)
            ? channelTabs.SelectedItem is TabItem channel
                ? channel.Tag as LutCurveEditor
                : null
            : null)
        : null;

    /// <summary>
    /// When Global is unchecked, a default LutGlobalGrade stands in, so the stored Global settings
    /// are kept but have no effect.
    /// </summary>
    private LutGlobalGrade EffectiveGlobal => grade.GlobalEnabled ? grade.Global : new();

    /// <summary>
    /// The timer runs only while the window is loaded and not minimized, with a curve editor active
    /// and a presentation set; if any of these fails it stops.
    /// </summary>
    private void UpdateCurveHistogramScheduling()
    {
        if (closing || !IsLoaded || WindowState == WindowState.Minimized ||
            ActiveCurveEditor is null || presentation is null)
        {
            curveHistogramTimer.Stop();
            return;
        }

        // The immediate refresh shows a histogram without waiting for the first tick.
        curveHistogramTimer.Start();
        RefreshCurveHistogram();
    }

    private void ClearCurveHistogram()
    {
        // Advances curveHistogramGeneration, drops the cached histogram and blanks the active
        // editor's plot.
        curveHistogramGeneration++;
        curveHistogram = null;
        ActiveCurveEditor?.SetHistogram(default);
    }

    /// <summary>The active editor's histogram is measured through MeasureCurveHistogramAsync.</summary>
    private void RefreshCurveHistogram() => MeasureCurveHistogramAsync();

    /// <summary>
    /// Builds the horizontal row of look actions with every button at the given height. Remove
    /// Original LUT starts collapsed.
    /// </summary>
    private StackPanel BuildLookActions(double height)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        Button removeOriginal = new()
        { Content = "Remove Original LUT", Height = height, Margin = new Thickness(0, 0, 6, 0),
          Visibility = Visibility.Collapsed };
        removeOriginal.Click += RemoveOriginalLut;
        // The refresh callback shows Remove Original LUT only while an original LUT is kept.
        refreshControls.Add(() => RefreshRemoveOriginal(removeOriginal));
        buttons.Children.Add(removeOriginal);
        // Each AddLookButton call passes a caption, an icon key, a tooltip and a click handler.
        AddLookButton(buttons, height, "Edit or Fit a .cube LUT…", "tool-magic-wand-filled-small",
            "Keep an original 3D LUT and edit on top, or fit it to the grade controls", LoadOriginalLut);
        AddLookButton(buttons, height, "Look Catalog…", "adjust-colors-filled-small",
            "Look Catalog: save and recall editable grades", OpenLookCatalog);
        AddLookButton(buttons, height, "Open Look File…", "folder-open-small",
            "Open editable grade settings from a .bmlook file", OpenFullLook);
        AddLookButton(buttons, height, "Save Look File…", "save-small",
            "Save editable grade settings to a .bmlook file", SaveFullLook);
        // The shared exportButton goes last and is resized to match the row.
        buttons.Children.Add(exportButton);
        exportButton.Height = height;
        return buttons;
    }

    private void ApplyLook(LutBuilderLook look)
    {
        // Loading an event-driven, stateful grade should not submit events from a
        // hover or pointer capture still belonging to the previous control state.
        if (Mouse.Captured is not null && IsMouseCaptureWithin) Mouse.Capture(null);
        // EndEdit runs before Edit, so any edit still in progress is finished against the previous
        // grade before the look's grade is applied.
        EndEdit();
        Edit(look.Grade, true);
        ShowLookStatus(look.Name, "Loaded look");
    }

    /// <summary>
    /// Records lookName and shows the same text as both status text and tooltip, for example
    /// "Loaded look: Warm".
    /// </summary>
    private void ShowLookStatus(string name, string action)
    {
        lookName = name;
        status.ToolTip = status.Text = action + ": " + name;
    }

    /// <summary>
    /// Reads the alpha of one pixel at fraction x across the mask, one third of the way down. With
    /// a 300×30 mask and x = .5, that is pixel (150, 10). Here x must be below 1, because 1
    /// addresses column PixelWidth. The 4-byte stride and index 3 assume a 32-bit format with alpha
    /// in the fourth byte.
    /// </summary>
    internal static byte LiveAlpha(System.Windows.Media.Imaging.BitmapSource mask, double x)
    {
        byte[] alpha = new byte[4];
        mask.CopyPixels(new Int32Rect((int)(x * mask.PixelWidth), mask.PixelHeight / 3, 1, 1), alpha, 4, 0);
        return alpha[3];
    }

    internal static void VisualToggle(ToggleButton button, bool enabled)
    {
        // IsChecked is set first so Click handlers see the new state. Raising ClickEvent directly
        // only routes the event and does not toggle the button again.
        button.IsChecked = enabled;
        // A real visual click is required for ToggleButton's template to display its pressed state.
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Waits for any pending statePromise and checks the token, then sets both the mode and View to
    /// Before/After or After. The 200 ms delay throws if the token is cancelled.
    /// </summary>
    internal async Task SetDocumentationGradeAsync(bool comparison, CancellationToken token)
    {
        if (statePromise is { } pending)
        {
            await pending.Task;
            token.ThrowIfCancellationRequested();
        }
        SetMode(comparison ? ViewingMode.BeforeAfter : ViewingMode.After);
        View = comparison ? ViewingMode.BeforeAfter : ViewingMode.After;
        await Task.Delay(200, token);
    }

    /// <summary>
    /// Depth-first, pre-order walk of the logical tree that yields each parent before its children.
    /// Non-DependencyObject children, such as plain strings, are skipped.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    { foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        { yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant; } }

    /// <summary>
    /// Renders the editor at 96 DPI into a Pbgra32 bitmap. It rounds the size up so fractional
    /// sizes are not cut short. It returns the four bytes (B, G, R, A, premultiplied) at
    /// PlotPoint(.55, .08).
    /// </summary>
    internal static byte[] CaptureCurveHistogram(LutCurveEditor graph)
    {
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(graph.ActualWidth),
            (int)Math.Ceiling(graph.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(graph);
        Point pixel = graph.PlotPoint(.55, .08);
        byte[] sample = new byte[4];
        bitmap.CopyPixels(new Int32Rect((int)pixel.X, (int)pixel.Y, 1, 1), sample, 4, 0);
        return sample;
    }

    /// <summary>
    /// Returns -1 when no histogram is set. Otherwise x maps to the nearest bin: with 256 bins and
    /// x = .5, Math.Round(127.5) rounds half to even, giving bin 128. Here x outside 0–1 indexes
    /// out of range.
    /// </summary>
    internal static float LiveHistogram(LutCurveEditor editor, double x)
    {
        var memory = editor.Histogram;
        return memory.Length == 0 ? -1 : memory.Span[(int)Math.Round(x * (memory.Length - 1))];
    }

    internal static double CurveValueAt(LutCurveEditor editor, double x) => editor.Curve.Evaluate(x);

    /// <summary>
    /// Treats the bytes as 4-byte pixels and compares the first with the second byte and the second
    /// with the third (B–G and G–R in Pbgra32). A pixel such as (100, 140, 100) differs by 40 and
    /// counts as chromatic; gray pixels within 30 do not. The length is expected to be a multiple
    /// of four.
    /// </summary>
    internal static bool HasChromaticHistogram(byte[] samples)
    {
        for (int pixel = 0; pixel < samples.Length; pixel += 4)
            if (Math.Abs(samples[pixel] - samples[pixel + 1]) > 30
                || Math.Abs(samples[pixel + 1] - samples[pixel + 2]) > 30)
                return true;
        return false;
    }

    /// <summary>
    /// Raises only PreviewMouseDoubleClick on the control with the left button, so only handlers of
    /// that event run; no mouse-down events are raised.
    /// </summary>
    internal static void DoubleClick(Control control) => control.RaiseEvent(
        new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = Control.PreviewMouseDoubleClickEvent });

    /// <summary>
    /// Drags from the wheel center (the zero vector) through the halfway point to target, so move
    /// handlers see an intermediate position before EndDrag.
    /// </summary>
    internal static void VisualDrag(LutToneWheel wheel, Vector2 target)
    {
        wheel.BeginDrag(wheel.WheelPoint(default));
        wheel.DragTo(wheel.WheelPoint(target * .5f));
        wheel.DragTo(wheel.WheelPoint(target));
        wheel.EndDrag();
    }

    /// <summary>
    /// The header must be a DockPanel with exactly one CheckBox: the cast or Single throws
    /// otherwise.
    /// </summary>
    internal static CheckBox TabCheckBox(TabItem tab) => ((DockPanel)tab.Header).Children.OfType<CheckBox>().Single();

    /// <summary>
    /// Looks only at Sliders directly inside the panel's child DockPanels and matches their Tag.
    /// Single throws if none or several match.
    /// </summary>
    internal static Slider SliderLabelled(DockPanel panel, string name) =>
        panel.Children.OfType<DockPanel>()
            .SelectMany(column => column.Children.OfType<Slider>()).Single(control => (string?)control.Tag == name);

    /// <summary>
    /// Returns an empty array when no snapshot is available. Stride rounds bits up to whole bytes:
    /// 101 pixels at 24 bpp gives (2424 + 7) / 8 = 303.
    /// </summary>
    internal static byte[] CaptureVisual(ScopePane pane)
    {
        BitmapSource? bitmap = ScopeSnapshot.Capture(pane.OutputView);
        if (bitmap is null)
            return [];
        int stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
        byte[] samples = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(samples, stride, 0);
        return samples;
    }

    internal static void Check(bool success, string message)
    {
        if (!success) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Polls every 125 ms for up to 12 seconds. It checks the condition first, so an already-true
    /// condition returns without delay. The details callback runs only on timeout, and a null
    /// details adds nothing to the message.
    /// </summary>
    internal static async Task WaitFor(Func<bool> condition, string message, Func<string>? details = null)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        while (!condition())
        {
            try { await Task.Delay(125, timeout.Token); }
            catch (OperationCanceledException) { throw new InvalidOperationException(message + details?.Invoke()); }
        }
    }
}
