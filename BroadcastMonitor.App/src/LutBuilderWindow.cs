/*
 * Builds the LUT builder's grading tabs and keeps them in step with one immutable grade value.
 * Curve changes and tab resets go through Edit, which records undo history, updates the picture
 * highlight, refreshes the editors and queues a preview. Controls register actions in
 * refreshControls, and RefreshEditors runs them with refreshing set so that slider and checkbox
 * handlers don't send the values back as new edits. BeginEdit and EndEdit bracket a gesture so
 * that a whole drag becomes one undo step, and Restore moves grades between the undo and redo
 * lists. ExportAsync takes a snapshot of the grade and reuses the baked cube only when that cube
 * matches the snapshot.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
namespace BroadcastMonitor.App;

internal sealed partial class LutBuilderWindow : Window
{
    /// <summary>
    /// Creates the Global tab, the Channel tab and one tab per curve kind, then runs a first
    /// refresh so every control shows the current grade.
    /// </summary>
    private void BuildTabs()
    {
        DockPanel globalTools = new() { Margin = new(12, 5, 4, 6) };
        globals = new() { Columns = 2 };
        wheels = new() { Rows = 1, MinHeight = 110 };
        ScrollViewer globalScroll = new()
        {
            Content = globalTools,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        DockPanel.SetDock(globals, Dock.Top);
        globalTools.Children.Add(globals);
        globalTools.Children.Add(wheels);
        // The colour wheels are shown only when at least 126 px of height is left below the global
        // sliders. For example, a 300 px viewer with 200 px of sliders leaves 100 px, so the
        // wheels collapse.
        globalScroll.SizeChanged += (_, e) => wheels.Visibility =
            e.NewSize.Height - globals.ActualHeight >= 126 ? Visibility.Visible : Visibility.Collapsed;
        MakeWheel("Shadows", grade => grade.Shadows, (grade, value) => grade with { Shadows = value });
        MakeWheel("Midtones", grade => grade.Midtones, (grade, value) => grade with { Midtones = value });
        MakeWheel("Highlights", grade => grade.Highlights, (grade, value) => grade with { Highlights = value });
        MakeGlobal("White balance: temperature", -1, 1, grade => grade.Temperature, (grade, value) => grade with { Temperature = value }, "", "Temperature");
        MakeGlobal("White balance: tint", -1, 1, grade => grade.Tint, (grade, value) => grade with { Tint = value }, "", "Tint");
        MakeGlobal("Contrast", .25, 2, grade => grade.Contrast, (grade, value) => grade with { Contrast = value });
        MakeGlobal("Gamma", .25, 3, grade => grade.Gamma, (grade, value) => grade with { Gamma = value });
        MakeGlobal("Black knee", 0, 1, grade => grade.BlackKnee, (grade, value) => grade with { BlackKnee = value });
        MakeGlobal("White knee", 0, 1, grade => grade.WhiteKnee, (grade, value) => grade with { WhiteKnee = value });
        MakeGlobal("Hue", -180, 180, grade => grade.Hue, (grade, value) => grade with { Hue = value }, "°");
        MakeGlobal("Saturation", 0, 2, grade => grade.Saturation, (grade, value) => grade with { Saturation = value });
        // Reset replaces the whole grade with a default one that keeps only the original LUT.
        AddTab("Global", globalScroll, () => Edit(new LutBuilderGrade().WithOriginalLut(grade.OriginalLut)), () => grade.GlobalEnabled, value => Edit(grade.WithGlobalEnabled(value)));
        // The Channel tab's checkbox reads as checked only when all channel curves are enabled,
        // and toggling it sets every channel curve to the same state. Reset folds over
        // ChannelKinds and puts a new curve, built with false, on each kind.
        AddTab("Channel", channelTabs, () => Edit(ChannelKinds.Aggregate(grade, (next, kind) => next.WithCurve(kind, new LutAdjustmentCurve(false)))),
            () => ChannelKinds.All(grade.IsCurveEnabled), value => Edit(ChannelKinds.Aggregate(grade, (next, kind) => next.WithCurveEnabled(kind, value))));
        channelTabs.SelectionChanged += (_, e) => { if (e.AddedItems.Count > 0) globalTools.InvalidateMeasure(); };
        // Runs through the CurveTabs entries, then one entry per channel kind, titled with the
        // lower-case kind name and measured against luma.
        foreach ((LutCurveKind kind, string title, string output) in CurveTabs.Concat(ChannelKinds.Select(kind => (kind, kind.ToString().ToLowerInvariant(), "luma"))))
        {
            DockPanel panel = new() { Margin = new(4) };
            LutCurveEditor graph = new(kind, title, output, grade.Curve(kind));
            graph.EditStarted += BeginEdit;
            graph.EditFinished += EndEdit;
            // Curve changes become grade edits, and EditStarted/EditFinished make a drag on the
            // graph a single undo step.
            graph.Changed += curve => Edit(grade.WithCurve(kind, curve));
            graph.InputHovered += input => PictureView.SetCurveHighlight(kind, input, EffectiveGlobal, grade.OriginalLut, grade);
            // The range slider only zooms the graph and never changes the grade, so it is not
            // bracketed as a grade edit.
            Slider range = MakeSlider("±" + output + " range", .01, 1, .25, graph.SetRange, false);
            range.ToolTip = "Vertical zoom for this curve. Double-click to reset the zoom.";
            LutCurvePreviewParameter parameter = LutBuilderGrade.PreviewParameter(kind);
            double initial = LutBuilderGrade.DefaultPreviewSample(kind);
            Slider? sample = null;
            // A sample slider is added only for curve kinds that have a preview parameter.
            if (parameter != LutCurvePreviewParameter.None)
            {
                string name = parameter.ToString().ToLowerInvariant();
                sample = MakeSlider("Sample " + name, 0, 1, initial, graph.SetPreviewSample, false);
                const string tip = "Sample {0} for the color map only. Double-click to reset to default.";
                string actualTip = string.Format(tip, name);
                sample.ToolTip = actualTip;
                panel.Children.Add(CurveSliderColumn("Sample\n" + name, sample, initial, value => value.ToString("F2"), actualTip));
            }
            panel.Children.Add(CurveSliderColumn("Range", range, .25, value => "±" + value.ToString("F2"), "Vertical zoom for this curve. Double-click to reset the zoom."));
            panel.Children.Add(graph);
            // Channel curves go into the Channel sub-tabs under their bare title, and the other
            // curves become top-level tabs titled like "title vs output". Reset builds the new
            // curve with the kind's UsesHue flag.
            AddTab(LutBuilderGrade.UsesChannel(kind) ? title : title + " vs " + output, panel,
                () => Edit(grade.WithCurve(kind, new LutAdjustmentCurve(LutBuilderGrade.UsesHue(kind)))),
                () => grade.IsCurveEnabled(kind),
                value => Edit(grade.WithCurveEnabled(kind, value)),
                graph, LutBuilderGrade.UsesChannel(kind) ? channelTabs : tabs);
            // On refresh, the graph shows the grade's curve and gets its range and sample values
            // back from the sliders.
            refreshControls.Add(() => { graph.SetCurve(grade.Curve(kind)); graph.SetRange(range.Value); if (sample is not null) graph.SetPreviewSample(sample.Value); });
        }

        // The Channel tab was added second, right after Global. Removing it and inserting at index
        // 2 places it after Global and the first tab built from CurveTabs.
        TabItem channelTab = (TabItem)tabs.Items[1];
        tabs.Items.Remove(channelTab);
        tabs.Items.Insert(2, channelTab);
        RefreshEditors();
    }

    /// <summary>
    /// Lays out a vertical slider with a name label above it and a live value readout below it. The
    /// slider is added last, so it fills the column's remaining height, and the column docks to the
    /// right of its panel.
    /// </summary>
    private static DockPanel CurveSliderColumn(string name, Slider slider, double defaultValue,
        Func<double, string> format, string? tooltip = null)
    {
        slider.Orientation = Orientation.Vertical;
        slider.Margin = new(0, 3, 0, 4);
        DockPanel column = new() { Width = 64, Margin = new(0, 4, 0, 12) };
        TextBlock label = new() { Text = name, Height = 32, TextAlignment = TextAlignment.Center };
        TextBlock amount = new() { Text = format(slider.Value), TextAlignment = TextAlignment.Center };
        ConfigureValueReset(label, slider, defaultValue);
        ConfigureValueReset(amount, slider, defaultValue);
        // When a tooltip is given, it replaces the reset hint that ConfigureValueReset set on both
        // text blocks.
        if (tooltip is not null) label.ToolTip = amount.ToolTip = tooltip;
        slider.ValueChanged += (_, e) => amount.Text = format(e.NewValue);
        DockPanel.SetDock(label, Dock.Top);
        column.Children.Add(label);
        DockPanel.SetDock(amount, Dock.Bottom);
        column.Children.Add(amount);
        column.Children.Add(slider);
        DockPanel.SetDock(column, Dock.Right);
        return column;
    }

    /// <summary>
    /// Wraps content with a Reset button docked at the bottom and uses an enable checkbox plus the
    /// title as the tab header. The tab goes into target, or into the top-level tabs when target is
    /// null, and its Tag holds the curve graph if there is one.
    /// </summary>
    private void AddTab(string title, UIElement content, Action reset, Func<bool> readEnabled, Action<bool> setEnabled, LutCurveEditor? graph = null, TabControl? target = null)
    {
        DockPanel scroll = new();
        Button resetButton = ActionButton("Reset", reset);
        ScopeToolbarIcons.SetResourceIcon(resetButton, "debug-restart-filled-small", "Reset", $"Reset {title} adjustments");
        resetButton.HorizontalAlignment = HorizontalAlignment.Right;
        resetButton.Margin = new(0, 1, 7, 5);
        DockPanel.SetDock(resetButton, Dock.Bottom);
        scroll.Children.Add(resetButton);
        scroll.Children.Add(content);
        CheckBox enabled = new() { Margin = new(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = $"Apply {title} adjustments to the preview and exported LUT" };
        AutomationProperties.SetName(enabled, $"Enable {title} adjustment");
        // While editors are refreshing, the checkbox only mirrors the grade and doesn't write back
        // to it.
        enabled.Checked += (_, _) => { if (!refreshing) setEnabled(true); };
        enabled.Unchecked += (_, _) => { if (!refreshing) setEnabled(false); };
        refreshControls.Add(() => RefreshEnabled(enabled, readEnabled));
        DockPanel checkbox = new();
        checkbox.Children.Add(enabled);
        checkbox.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        TabItem tab = new() { Header = checkbox, Content = scroll, Tag = graph };
        AutomationProperties.SetName(tab, title);
        tab.SetResourceReference(StyleProperty, "LutBuilderTabStyle");
        (target ?? tabs).Items.Add(tab);
    }

    /// <summary>
    /// Creates a slider whose small and large steps are 1% and 10% of its span. A -1..1 slider, for
    /// example, steps by 0.02 and 0.2. Value changes are forwarded to set except during a refresh.
    /// </summary>
    private Slider MakeSlider(string name, double minimum, double maximum, double defaultValue, Action<double> set, bool trackGradeEdit = true)
    {
        Slider slider = new() { Minimum = minimum, Maximum = maximum, Value = defaultValue,
            IsMoveToPointEnabled = true, SmallChange = (maximum - minimum) / 100, LargeChange = (maximum - minimum) / 10 };
        slider.SetValue(AutomationProperties.NameProperty, name);
        SliderDefaultReset.Configure(slider);
        if (trackGradeEdit)
        {
            slider.PreviewMouseLeftButtonDown += (_, _) => BeginEdit();
            // The mouse-up handler is registered for handled events too, so the gesture still ends
            // if the slider consumes the event. EndEdit is posted to the dispatcher so it runs
            // after the current input handling.
            slider.AddHandler(Mouse.PreviewMouseUpEvent,
                new MouseButtonEventHandler((_, _) => Dispatcher.BeginInvoke(EndEdit)), true);
            // Capture can also be lost without a mouse-up, and this ends the gesture in that case
            // as well.
            slider.LostMouseCapture += (_, _) => Dispatcher.BeginInvoke(EndEdit);
        }
        slider.ValueChanged += (_, _) => { if (!refreshing) set(slider.Value); };
        return slider;
    }

    private static void ConfigureValueReset(TextBlock readout, Slider slider, double defaultValue)
    {
        readout.Background = Brushes.Transparent;
        readout.ToolTip = "Double-click to reset to default.";
        readout.MouseLeftButtonDown += (_, e) =>
        {
            // Only a double-click acts here, and a slider already at its default leaves the event
            // unhandled.
            if (e.ClickCount != 2 || slider.Value == defaultValue) return;
            slider.Value = defaultValue;
            e.Handled = true;
        };
    }

    /// <summary>
    /// ??= keeps the grade from the first BeginEdit, so nested or repeated starts don't move the
    /// gesture's starting point.
    /// </summary>
    private void BeginEdit() { editStart ??= grade; }
    private void EndEdit()
    {
        // A gesture that ends on the grade it began with adds no undo entry.
        if (editStart is not null && editStart != grade) Remember(editStart);
        editStart = null;
    }

    /// <summary>
    /// Equal grades are ignored. Outside a gesture, each change pushes the previous grade. Inside a
    /// gesture, recording waits for EndEdit, which pushes the grade from the start of the gesture
    /// once.
    /// </summary>
    private void Edit(LutBuilderGrade next, bool refresh = true)
    {
        if (grade == next) return;
        if (editStart is null) Remember(grade);
        grade = next;
        PictureView.UpdateCurveHighlightGrade(grade);
        if (refresh) RefreshEditors();
        QueuePreview();
    }

    private void Remember(LutBuilderGrade previous)
    {
        undo.Add(previous);
        // History holds at most 64 undo steps, and the oldest is dropped first. Any new step
        // clears the redo list.
        if (undo.Count > 64) undo.RemoveAt(0);
        redo.Clear();
        RefreshHistory();
    }

    /// <summary>
    /// Moves one step from the list "from" to the list "to": Restore(undo, redo) undoes and
    /// Restore(redo, undo) redoes. Capture is released and the open gesture ended first. For
    /// example, a Ctrl+Z pressed during a drag first records the drag as its own step and then
    /// undoes it.
    /// </summary>
    private void Restore(List<LutBuilderGrade> from, List<LutBuilderGrade> to)
    {
        if (Mouse.Captured is not null && IsMouseCaptureWithin)
            Mouse.Capture(null);
        EndEdit();
        if (from.Count == 0) return;
        to.Add(grade);
        grade = from[^1];
        PictureView.UpdateCurveHighlightGrade(grade);
        from.RemoveAt(from.Count - 1);
        RefreshEditors();
        RefreshHistory();
        QueuePreview();
    }

    private void RefreshHistory() { undoButton.IsEnabled = undo.Count != 0; redoButton.IsEnabled = redo.Count != 0; }

    /// <summary>
    /// The finally block resets refreshing even if a refresh action throws, so later user input is
    /// not ignored for good.
    /// </summary>
    private void RefreshEditors()
    {
        refreshing = true;
        try { foreach (Action refresh in refreshControls) refresh(); }
        finally { refreshing = false; }
    }

    private void QueuePreview()
    {
        if (closing) return;
        // A grade with no adjustments falls back to its original LUT and marks that LUT as baked,
        // so it shows at once without waiting for the bake timer.
        if (!grade.HasAdjustments && grade.OriginalLut is { } reverted)
        {
            cube = reverted;
            bakedGrade = grade;
        }
        // An identity grade, or a grade whose cube is already baked, is applied now. Otherwise the
        // bake timer starts unless a bake is running or already pending.
        if (grade.IsIdentity || grade == bakedGrade) ApplyPreview();
        else if (!baking && !bakeTimer.IsEnabled) bakeTimer.Start();
    }

    /// <summary>
    /// Sends no LUT at all when bypass is checked or the grade is an identity.
    /// </summary>
    private void ApplyPreview() => presentation?.SetLut(bypass.IsChecked == true || grade.IsIdentity ? null : cube, LutFrameProcessor.Apply, true);

    private void ClearCurveHighlight() => ((VideoPreviewView)Viewer.OutputView).SetCurveHighlight(default(LutCurveKind), null, default(LutGlobalGrade), null, null);

    /// <summary>
    /// The crosshair belongs to the active curve editor, but to no editor while the window is
    /// closing or minimized or when there is no pointer position. When that owner changes, the
    /// previous editor's crosshair is cleared before the new one reads the picture input.
    /// </summary>
    private void UpdateCurvePictureHover(Point? position)
    {
        LutCurveEditor? owner = closing || WindowState == WindowState.Minimized || position is null
            ? null : ActiveCurveEditor;
        if (!ReferenceEquals(owner, pictureCrosshairEditor))
        {
            pictureCrosshairEditor?.SetPictureInput(null);
            pictureCrosshairEditor = owner;
        }
        if (owner is not null && position is not null)
            owner.SetPictureInput(PictureView.ReadCurveInput(position.Value, owner.Kind,
                EffectiveGlobal, grade.OriginalLut, grade));
    }

    /// <summary>
    /// The grade is captured before any dialog opens, so edits made during export don't change what
    /// is written. The cube is reused only when it was baked from that exact grade; otherwise null
    /// is passed on.
    /// </summary>
    private async Task ExportAsync()
    {
        LutBuilderGrade requested = grade;
        CubeLut? ready = requested == bakedGrade ? cube : null;
        string previousStatus = status.Text;
        LutBuilderExportDialog choices = new(LutLibrary.Loaded, LutLibrary.Import, presentation?.CameraBaseLut?.Lut, model => {
            exportButton.IsEnabled = false;
            status.Text = "Saving " + model.OutputName + "…";
        }) { Owner = this };
        choices.SendToCameras += () => UploadExport(choices, ready, requested);
        if (choices.ShowDialog() != true) return;
        CubeLut? baseLut = choices.AcceptedBaseLut;
        string? libraryName = choices.LibraryName, destination = null;
        if (!choices.SaveToLibrary)
        {
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                Title = "Export 3D Cube LUT",
                Filter = "Cube LUT (*.cube)|*.cube",
                DefaultExt = ".cube",
                AddExtension = true,
                FileName = "Broadcast Monitor Grade.cube"
            };
            // A cancelled file dialog saves nothing, so Export and the status are given back.
            if (dialog.ShowDialog(this) != true) { exportButton.IsEnabled = true; status.Text = previousStatus; return; }
            destination = dialog.FileName;
        }

        // Export stays disabled during the background write, and the finally block turns it back
        // on on both success and failure.
        exportButton.IsEnabled = false;
        try
        {
            string output = await Task.Run(() => WriteExport(ready, requested, baseLut, destination, libraryName!));
            // After the await, the window may have started closing, and then the status is left
            // untouched.
            if (closing) return;
            status.Text = destination is null ? "Saved " + output + " to the LUT library" : "Saved " + output;
            status.ToolTip = destination ?? status.Text;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these I/O, data, access and argument errors are shown to the user; any other
            // exception propagates.
            if (!closing) MessageBox.Show(this, exception.Message, "Could not save 3D LUT",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { exportButton.IsEnabled = true; }
    }

    /// <summary>
    /// With no modifiers, F1 opens help unless the viewer or a scope has keyboard focus, and key
    /// repeats are ignored. Ctrl+Z undoes, and Ctrl+Y or Ctrl+Shift+Z redoes. Any other key is left
    /// unhandled.
    /// </summary>
    private void OnShortcut(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (Viewer.IsKeyboardFocusWithin ||
                scopes.Any(scope => scope.Scope.IsKeyboardFocusWithin)) return;
            if (!e.IsRepeat) ShowHelp();
        }
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) Restore(undo, redo);
        else if ((e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control) ||
            (e.Key == Key.Z && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))) Restore(redo, undo);
        else return;
        e.Handled = true;
    }
}
