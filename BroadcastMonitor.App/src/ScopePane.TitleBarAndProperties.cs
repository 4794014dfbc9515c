/*
 * Handles the pane's title bar and the state it exposes to its host workspace. ConfigureTitleBar
 * moves the existing title, selector and action elements between a stacked layout and a single-row
 * ToolBar, and keeps the original references and sizes in fields so the reverse switch can put
 * them back. The startup placeholder, the output-image reference count and the local freeze each
 * feed into the view's display-suspended flag, and every change re-evaluates the power request.
 * The remaining members report chrome size, output sources, routed inputs and saved settings to
 * the layout and output code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BroadcastMonitor.Core;
using BroadcastMonitor.Sony;
using BroadcastMonitor.Scopes;
using Microsoft.Win32;

namespace BroadcastMonitor.App;

/// <summary>
/// A self-contained scope pane: its own input selector and one scope view.
/// </summary>
public partial class ScopePane : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Delegates to the full constructor with the application's licensed edition and no LUT pane
    /// mode.
    /// </summary>
    public ScopePane(InputSessionCoordinator sessions, IReadOnlyList<IScopeModule> modules, string moduleId)
        : this(sessions, modules, moduleId, AppLicensing.Edition, LutPaneMode.None)
    {
    }

    /// <summary>
    /// Builds a modal rename dialog in code. Rename is the default button, so Enter clicks it and
    /// sets DialogResult to true; Cancel is the cancel button, so Escape closes with a false
    /// result. Only a true result passes the text on, and an empty string is passed unchanged.
    /// </summary>
    private void RenameScope()
    {
        if (disposed)
            return;
        var name = new TextBox { Text = ScopeTypeLabel.Text, Margin = new Thickness(12, 0, 12, 12) };
        AutomationProperties.SetName(name, "Scope name");
        var rename = new Button { Content = "Rename", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 12, 12)
        };
        buttons.Children.Add(rename);
        buttons.Children.Add(cancel);
        var layout = new StackPanel();
        layout.Children.Add(new TextBlock
        {
            Text = "Scope name (leave empty to restore the scope type)",
            Margin = new Thickness(12)
        });
        layout.Children.Add(name);
        layout.Children.Add(buttons);
        var dialog = new Window
        {
            Owner = Window.GetWindow(this),
            Title = "Rename scope",
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = layout,
            ShowInTaskbar = false
        };
        rename.Click += (_, _) => dialog.DialogResult = true;
        // Focus is set on Loaded because the box must be in a shown window to take focus;
        // selecting all lets typing replace the old name.
        dialog.Loaded += (_, _) =>
        {
            name.Focus();
            name.SelectAll();
        };
        if (dialog.ShowDialog() == true)
            SetScopeTitle(name.Text);
        // Returns keyboard focus to the pane whether the dialog was confirmed or cancelled.
        Focus();
    }

    internal void ConfigureTitleBar(bool singleRow)
    {
        // A non-null SingleRowToolbar means single-row mode is already active. Returning here
        // keeps a repeat call from overwriting the saved titleLabel and titleActions with the new
        // layout's elements.
        if (singleRow == (PaneToolbar.SingleRowToolbar is not null))
            return;
        // The options popup is closed before the elements it may sit near are re-parented.
        OptionsPopup.IsOpen = false;
        if (singleRow)
        {
            // Takes the first toolbar child as the title and keeps it for the stacked branch to
            // restore.
            titleLabel = PaneToolbar.Children[0];
            // The actions are copied to an array before both panels are cleared, because a WPF
            // element can have only one parent and must be detached before it joins the ToolBar.
            titleActions = TitleActions.Children.Cast<UIElement>().ToArray();
            PaneToolbar.Children.Clear();
            TitleActions.Children.Clear();
            SourceSelectors.Orientation = Orientation.Horizontal;
            var toolbar = new ToolBar
            {
                Template = (ControlTemplate)PaneToolbar.FindResource("SingleRowTitleBarTemplate"),
                Focusable = false
            };
            toolbar.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            // Replaces the ToolBar's own button and toggle styles with the application styles, so
            // buttons look the same as in stacked mode.
            toolbar.Resources[ToolBar.ButtonStyleKey] = FindResource(typeof(Button));
            toolbar.Resources[ToolBar.ToggleButtonStyleKey] = FindResource("ToolbarToggleButtonStyle");
            ((FrameworkElement)titleLabel).MaxWidth = 150;
            titleLabel.ClipToBounds = true;
            ToolBar.SetOverflowMode(titleLabel, OverflowMode.Never);
            ToolBar.SetOverflowMode(CloseScopeButton, OverflowMode.Never);
            toolbar.Items.Add(titleLabel);
            // The input selector is lifted into the toolbar only when SourceControls currently
            // sits inside SourceSelectors.
            prioritizedInput = SourceSelectors.Children.Contains(SourceControls);
            if (prioritizedInput)
            {
                // The original widths and minimums are saved so the stacked branch can restore
                // them exactly.
                inputWidth = InputSelector.Width;
                inputMinimumWidth = InputSelector.MinWidth;
                sourceMinimumWidth = SourceControls.MinWidth;
                selectorsMinimumWidth = SourceSelectors.MinWidth;
                SourceControls.Children.Remove(InputSelector);
                // The panel minimums are set to zero so they can shrink inside the toolbar, while
                // the selector keeps a 120 floor.
                SourceControls.MinWidth = SourceSelectors.MinWidth = 0;
                InputSelector.MinWidth = 120;
                // Binding to SourceSelectors' visibility means hiding the selectors also hides the
                // lifted input selector.
                InputSelector.SetBinding(VisibilityProperty,
                    new Binding(nameof(Visibility)) { Source = SourceSelectors });
                toolbar.Items.Add(InputSelector);
                // PaneToolbar calls this before laying out a single row. dockedControls is true
                // when the selector is a direct child of SourceControls, or when its DockPanel
                // parent has no Visible child and sits inside SourceControls. The selector is
                // moved only when that state disagrees with SourceControls' visibility.
                PaneToolbar.PrepareSingleRowLayout = noControlsWidth =>
                {
                    bool controlsVisible = SourceControls.IsVisible;
                    var inputParent = InputSelector.Parent as DockPanel;
                    bool dockedControls = ReferenceEquals(InputSelector.Parent, SourceControls)
                        || (inputParent is not null
                            && inputParent.Children.OfType<UIElement>().FirstOrDefault(child => child.Visibility == Visibility.Visible) == null
                            && ReferenceEquals(inputParent.Parent, SourceControls));
                    if (controlsVisible != dockedControls)
                    {
                        if (inputParent is not null)
                            inputParent.Children.Remove(InputSelector);
                        if (controlsVisible)
                            SourceControls.Children.Add(InputSelector);
                        else
                            inputParent?.Children.Add(InputSelector);
                    }

                    // While the source controls are shown the selector stays pinned; otherwise it
                    // may drop into the overflow menu.
                    ToolBar.SetOverflowMode(InputSelector,
                        controlsVisible ? OverflowMode.Never : OverflowMode.AsNeeded);
                    // The target width is clamped between the saved width and the larger of that
                    // width and the natural width. For example, with a saved width of 160, a
                    // natural width of 240, noControlsWidth 500 and MinWidth 300, the target 200
                    // stays 200; a target of 100 becomes 160. The Max keeps Clamp's minimum from
                    // exceeding its maximum.
                    double width = noControlsWidth - toolbar.MinWidth;
                    InputSelector.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    InputSelector.Width = Math.Clamp(width, inputWidth,
                        Math.Max(inputWidth, InputSelector.DesiredSize.Width));
                };
            }

            toolbar.Items.Add(SourceSelectors);
            // The close button is left out here because it goes into its own grid column below.
            foreach (UIElement action in titleActions)
                if (action != CloseScopeButton)
                    toolbar.Items.Add(action);
            // Emptying Items on unload detaches the moved elements so they can be given a new
            // parent later.
            toolbar.Unloaded += (_, _) =>
            {
                toolbar.IsOverflowOpen = false;
                toolbar.Items.Clear();
            };
            // The toolbar fills the star column and the close button takes the auto column at the
            // right edge, so it stays outside the overflow.
            var host = new Grid();
            host.ColumnDefinitions.Add(new ColumnDefinition());
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            host.Children.Add(toolbar);
            Grid.SetColumn(CloseScopeButton, 1);
            CloseScopeButton.VerticalAlignment = VerticalAlignment.Top;
            host.Children.Add(CloseScopeButton);
            PaneToolbar.Children.Add(host);
        }
        else
        {
            // The toolbar is emptied first so its elements are free to rejoin the stacked panels.
            ToolBar toolbar = PaneToolbar.SingleRowToolbar!;
            toolbar.IsOverflowOpen = false;
            toolbar.Items.Clear();
            PaneToolbar.PrepareSingleRowLayout = null;
            // Undoes only what the single-row branch changed when it lifted the input selector.
            // Clearing the binding and the local value returns visibility to its default.
            if (prioritizedInput)
            {
                BindingOperations.ClearBinding(InputSelector, VisibilityProperty);
                InputSelector.ClearValue(VisibilityProperty);
                InputSelector.Width = inputWidth;
                InputSelector.MinWidth = inputMinimumWidth;
                ToolBar.SetOverflowMode(InputSelector, OverflowMode.AsNeeded);
                SourceControls.MinWidth = sourceMinimumWidth;
                SourceSelectors.MinWidth = selectorsMinimumWidth;
                (InputSelector.Parent as Panel)?.Children.Remove(InputSelector);
                SourceControls.Children.Add(InputSelector);
            }

            ((Grid)CloseScopeButton.Parent).Children.Remove(CloseScopeButton);
            Grid.SetColumn(CloseScopeButton, 0);
            // Clearing the toolbar drops the host grid. The close button comes back through the
            // saved titleActions, since it was in that snapshot.
            PaneToolbar.Children.Clear();
            ((FrameworkElement)titleLabel!).MaxWidth = double.PositiveInfinity;
            titleLabel!.ClipToBounds = false;
            SourceSelectors.Orientation = Orientation.Vertical;
            foreach (UIElement action in titleActions!)
                TitleActions.Children.Add(action);
            PaneToolbar.Children.Add(titleLabel);
            PaneToolbar.Children.Add(SourceSelectors);
            PaneToolbar.Children.Add(TitleActions);
        }
    }

    /// <summary>
    /// Only video preview views take this setting; other views are left unchanged.
    /// </summary>
    internal void ConfigureAutoSelectPlayback(bool steady)
    {
        if (view is VideoPreviewView preview)
            preview.SetAutoSelectPlayback(steady);
    }

    public event Action<ScopePane>? RemoveRequested;
    public event Action<ScopePane>? MaximizeRequested;
    internal event Action<ScopePane>? PlacementRequested;
    internal bool IsDetached { get; set; }
    public event Action<ScopePane>? MinimizeRequested;
    public event Action<ScopePane>? ShotEvaluatorRequested;
    public event Action<ScopePane>? PictureRequested;
    internal event Action<ScopePane>? ThreeDimensionalScopeRequested;
    /// <summary>
    /// Supplied by the host to give this pane a shot evaluator view; it stays null when none is
    /// set.
    /// </summary>
    internal Func<ScopePane, ShotEvaluatorView>? ResolveShotEvaluator { get; set; }
    internal bool IsMinimized { get; set; }

    /// <summary>Raised after the pane has changed its own bounds.</summary>
    internal event Action<ScopePane>? BoundsChanged;

    internal event Action<ScopePane>? MoveStarted;
    /// <summary>
    /// A host-supplied check of whether the pane may move within the workspace; it is null when
    /// none is set.
    /// </summary>
    internal Func<bool>? CanMoveWithinWorkspace { get; set; }
    internal event Action<ScopePane, bool>? MoveCompleted;

    /// <summary>Asks the workspace to select the same source on every pane that can use it.</summary>
    public event Action<ScopePane, string>? SelectInputForAllRequested;
    internal event Action<ScopePane, string, bool>? PauseSharedSourceScopesRequested;
    internal event Action<string, bool>? CroppedSourceRequested;
    /// <summary>
    /// Shows the placeholder while the shader task runs. Exceptions are swallowed so the
    /// placeholder is removed even when shader preparation fails.
    /// </summary>
    internal async Task PrepareDisplayAsync(Task shaders)
    {
        SetStartupDisplayPending(true);
        try
        {
            await shaders;
        }
        catch (Exception) { }
        SetStartupDisplayPending(false);
    }
    /// <summary>
    /// Does nothing when disposed or when the state is unchanged, so the save and restore of
    /// startupDisplay stay paired.
    /// </summary>
    internal void SetStartupDisplayPending(bool pending)
    {
        if (disposed || startupDisplayPending == pending)
            return;
        startupDisplayPending = pending;
        if (pending)
        {
            view.SetDisplaySuspended(true);
            // The real view content is kept so the placeholder can be swapped back out.
            startupDisplay = ViewHost.Child;
            ViewHost.Child = new TextBlock
            {
                Text = "Preparing scope display…",
                Foreground = Brushes.LightGray,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            ViewHost.Child = startupDisplay;
            startupDisplay = null;
            // Because && binds before ||, this reads as (updatesSuspended and no output users) or
            // frozen. For example, suspended updates with one output user and no freeze leave the
            // display running, so output consumers keep getting frames.
            view.SetDisplaySuspended(updatesSuspended && outputImageUsers == 0 || frozen);
        }
        UpdatePowerRequest();
    }
    /// <summary>
    /// Reference-counted on the UI thread only, which VerifyAccess enforces, so the counter needs
    /// no lock. Only the 0→1 step enables output; later calls just increment. The count still
    /// increments after disposal.
    /// </summary>
    internal void AcquireOutputImages()
    {
        Dispatcher.VerifyAccess();
        EndResizePreview();
        if (outputImageUsers++ != 0 || disposed) return;
        view.SetOutputEnabled(true);
        // With a consumer present, updatesSuspended no longer suspends the display; only startup
        // or freeze does.
        view.SetDisplaySuspended(startupDisplayPending || frozen);
        UpdatePowerRequest();
    }
    internal void ReleaseOutputImages()
    {
        Dispatcher.VerifyAccess();
        // Only the 1→0 step disables output and lets updatesSuspended suspend the display again.
        if (--outputImageUsers != 0 || disposed) return;
        view.SetOutputEnabled(false);
        view.SetDisplaySuspended(startupDisplayPending || updatesSuspended || frozen);
        UpdatePowerRequest();
    }
    /// <summary>
    /// Reads as not frozen when there is no pause control.
    /// </summary>
    private bool frozen => pauseControl?.LocalPaused ?? false;
    internal bool SnappingEnabled { get; private set; }
    internal event Action<ScopePane, string>? ReplaceRequested;
    public string ModuleId { get; }
    internal string? OutputPaneId { get; set; }

    /// <summary>Pixel space available to the scope within the current layout.</summary>
    public Size ContentSize => new(
        Math.Max(0, ViewHost.RenderSize.Width - view.DisplayInsets.Left - view.DisplayInsets.Right),
        Math.Max(0, ViewHost.RenderSize.Height - view.DisplayInsets.Top - view.DisplayInsets.Bottom));

    /// <summary>Natural source aspect, or zero to allow elastic filling.</summary>
    public double ContentAspectRatio => view is IComparisonScope ? 0 : view.DisplayAspectRatio;
    /// <summary>
    /// Returns the non-content size for a given pane width. The title height asks the toolbar how
    /// tall it is at the width left after the fixed 2 and the toolbar margins, then adds the footer
    /// when the status pane is shown. Minimal UI removes both the title and side chrome. For
    /// example, at width 400 with 4-pixel side margins, the toolbar is measured at 390.
    /// </summary>
    public Size GetChromeSize(double width)
    {
        double titleHeight = minimalUi ? 0
            : PaneToolbar.Margin.Top + PaneToolbar.Margin.Bottom +
              PaneToolbar.HeightForWidth(Math.Max(0, width - 2 - PaneToolbar.Margin.Left - PaneToolbar.Margin.Right)) +
              (statusPaneVisible ? PaneFooter.ActualHeight + PaneFooter.Margin.Top + PaneFooter.Margin.Bottom : 0);
        double sideChrome = minimalUi || SettingsToolbarHost.Visibility != Visibility.Visible ? 0
            : SettingsToolbarHost.ActualWidth + SettingsToolbarHost.Margin.Right;
        return new Size(2 + view.DisplayInsets.Left + view.DisplayInsets.Right +
                ViewAspect.Margin.Left + ViewAspect.Margin.Right + sideChrome,
            2 + titleHeight +
                ViewAspect.Margin.Top + ViewAspect.Margin.Bottom + view.DisplayInsets.Top + view.DisplayInsets.Bottom);
    }
    /// <summary>
    /// The insets and aspect ratio are pushed into ViewAspect and layout is forced, so the
    /// ActualHeight and ActualWidth values that GetChromeSize reads are current. GetChromeSize
    /// itself is passed on so the layout code can query chrome at candidate widths.
    /// </summary>
    internal ScopeLayoutItem CaptureLayoutItem(Rect bounds)
    {
        ViewAspect.ContentInsets = view.DisplayInsets;
        ViewAspect.AspectRatio = ContentAspectRatio;
        UpdateLayout();
        return new ScopeLayoutItem(
            bounds,
            GetChromeSize,
            new Size(MinWidth, MinHeight),
            ContentAspectRatio);
    }
    internal IScopeView OutputView => view;

    /// <summary>Resize only the vertical frame so the scope's pixels fill its width.</summary>
    private void ResizeToContentHeight(IAutoHeightScope autoHeight)
    {
        // Skipped unless the pane is loaded and in its normal, non-maximized and non-fullscreen
        // state.
        if (disposed || !IsLoaded || IsMinimized || maximized || fullScreen) return;
        UpdateLayout();
        // The preferred content height at the current content width plus the chrome height at the
        // current pane width.
        double height = autoHeight.GetPreferredHeight(ContentSize.Width)
                        + GetChromeSize(ActualWidth).Height;
        if (IsDetached)
        {
            // A detached window is resized only in the Normal state. The window's extra height
            // above the pane is added back: a 360 target in a 500-high window holding a 460-high
            // pane gives 400, floored at MinHeight.
            if (Window.GetWindow(this) is not Window window || window.WindowState != WindowState.Normal)
                return;
            window.Height = Math.Max(window.MinHeight,
                height + Math.Max(0, window.ActualHeight - ActualHeight));
            MainWindow.KeepDetachedWindowVisible(window);
        }
        else if (Parent is Canvas canvas)
        {
            // On a canvas, the height is limited to the space below the pane's top. Flooring that
            // space at MinHeight keeps Clamp's bounds in order. Only this branch raises
            // BoundsChanged.
            double availableHeight = Math.Max(MinHeight, canvas.ActualHeight - Normalize(Canvas.GetTop(this)));
            Height = Math.Clamp(height, MinHeight, availableHeight);
            BoundsChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// Creates a separate view from the same module and edition for output use.
    /// </summary>
    internal IScopeView CreateOutputView() => scopeModule.CreateView(edition);
    /// <summary>
    /// Without a LUT mode, the primary frames are offered only while the route keeps its scope
    /// source. In a LUT mode, the LUT presentation is offered unless the view is unavailable.
    /// </summary>
    internal SharedFrameSource? OutputSource => lutPaneMode == LutPaneMode.None
        ? route?.Status.KeepsScopeSource == true ? route.Frames : null
        : viewUnavailable ? null : lutPresentation;
    /// <summary>
    /// Diagnostics exposes audio frames whether or not the route keeps its scope source.
    /// </summary>
    internal SharedFrameSource? OutputAudioSource => ModuleId == "diagnostics"
        ? audioRoute?.Frames
        : audioRoute?.Status.KeepsScopeSource == true ? audioRoute.Frames : null;
    internal SharedFrameSource? OutputSecondSource =>
        secondRoute?.Status.KeepsScopeSource == true ? secondRoute.Frames : null;
    internal IVideoPlayback? OutputPlayback =>
        route?.Playback;
    /// <summary>
    /// A route is returned only when the pane is not disposed, playback is seekable, and the
    /// selected input is a non-network source with the same id as the route.
    /// </summary>
    internal InputRoute? DockedPlaybackRoute =>
        !disposed && route?.Playback is { IsSeekable: true } &&
        InputSelector.SelectedItem is VideoInputDescriptor { IsNetworkSource: false } selected &&
        route.Descriptor.Id == selected.Id ? route : null;
    internal event Action<ScopePane>? PrimaryRouteChanged;

    internal bool OutputFrozen => frozen;
    internal bool IsPausedForControl => pauseControl.IsPaused;
    internal void SetFrozenForControl(bool value) => pauseControl.SetLocalPaused(value);
    /// <summary>
    /// Applies a shared pause only when the freeze button is visible and enabled and the input is
    /// routed into this pane.
    /// </summary>
    internal void SetSharedSourceFrozen(string inputId, bool paused)
    {
        if (!disposed && FreezeButton.Visibility == Visibility.Visible && FreezeButton.IsEnabled &&
            RoutedInputIds.Contains(inputId))
            pauseControl.SetLocalPaused(paused);
    }
    /// <summary>
    /// Generator modules never offer output. Diagnostics offers output with an audio route. Other
    /// scopes need a second route that keeps its source when they compare inputs, and a primary
    /// route that keeps its source unless video is optional. In a LUT mode, output is available
    /// whenever OutputSource is non-null.
    /// </summary>
    internal bool OutputAvailable => lutPaneMode == LutPaneMode.None
        ? ModuleId is not "tone-generator" and not "text-to-speech" &&
          (ModuleId == "diagnostics" && audioRoute is not null ||
           (view is not IComparisonScope || secondRoute?.Status.KeepsScopeSource == true) &&
           (view is not IOptionalVideoSourceScope optional || optional.RequiresVideoSource
               ? route?.Status.KeepsScopeSource == true
               : true))
        : OutputSource is not null;

    /// <summary>Describes what this pane sends to the shared output preview.</summary>
    internal string OutputLabel =>
        $"{ScopeTypeLabel.Text} · " +
        (view is IOptionalVideoSourceScope { RequiresVideoSource: false }
            ? ModuleId is "tone-generator" or "text-to-speech" ? "Audio generator" : "Wall clock"
            : (InputSelector.SelectedItem as VideoInputDescriptor)?.DisplayName ?? "No source") +
        (view is IComparisonScope
            ? " + " + ((SecondInputSelector.SelectedItem as VideoInputDescriptor)?.DisplayName ?? "No source")
            : "") +
        (HasSeparateAudio ? " / Audio: " + ((AudioInputSelector.SelectedItem as VideoInputDescriptor)?.DisplayName ?? "No audio") : "");
    /// <summary>Stable route id currently requested by this pane, null for none.</summary>
    public string? InputId => (InputSelector.SelectedItem as VideoInputDescriptor)?.Id;

    /// <summary>
    /// A callback set by the host that takes an input id; it stays null when none is set.
    /// </summary>
    internal Action<string>? ValidateInputRoute { get; set; }

    /// <summary>Source identifiers routed into this scope.</summary>
    internal IEnumerable<string> RoutedInputIds =>
        view is IOptionalVideoSourceScope optional && !optional.RequiresVideoSource
            ? Array.Empty<string>()
            : new[]
            {
                InputId,
                HasSeparateAudio ? AudioInputId : null,
                view is IComparisonScope ? (SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id : null
            }.Where(id => !string.IsNullOrEmpty(id))!;
    /// <summary>Settings of the scope view itself.</summary>
    private Dictionary<string, string> CaptureScopeSettings() => new(ScopeReferenceSupport.Capture(view))
    {
        ["gpuAdapter"] = ScopeGpuSelection.GetAdapter(view.Element),
        [OutputDisplaySetting] = GetOutputSourceDisplay().ToString()
    };

    /// <summary>Settings needed to restore this pane's view and routes.</summary>
    public IReadOnlyDictionary<string, string> ViewSettings
    {
        // Each read builds a new dictionary. Audio falls back from the preferred id to the current
        // id to NoAudio.Id, and the second input falls back from the preferred id to the selected
        // id to an empty string. The title is written only when a custom one is set.
        get
        {
            var settings = CaptureScopeSettings();
            settings["paneCameraControls"] = cameraControlsSource;
            settings["paneCameraControlsDock"] = cameraControlsDock;
            settings["paneCameraControlsOrientation"] = cameraControlsOrientation;
            settings["paneStatusVisible"] = statusPaneVisible.ToString();
            settings["paneMinimalUi"] = localMinimalUi.ToString();
            settings["paneSnapping"] = SnappingEnabled.ToString();
            if (!string.IsNullOrEmpty(customTitle))
                settings["paneTitle"] = customTitle;
            if (HasSeparateAudio)
                settings["audioInputId"] = preferredAudioInputId ?? AudioInputId ?? NoAudio.Id;
            if (view is IComparisonScope)
                settings["secondInputId"] = preferredSecondInputId ??
                    (SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id ?? string.Empty;
            // Runs last on the same dictionary, so any keys it writes are in the returned
            // settings.
            SaveZenvarexSelections(settings);
            return settings;
        }
    }

    /// <summary>Current render-rate text for the workspace status line.</summary>
    internal string PerformanceText =>
        view?.PerformanceText ?? "-- FPS";
}
