using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using Microsoft.Win32;

namespace BroadcastMonitor.App;

/// <summary>The workspace tabs and their scope panes: creation, the events panes raise, layout, saving and restoring.</summary>
public partial class MainWindow
{
    private const string DefaultInput = "test:bars-hd-excursions";
    /// <summary>Every pane, in the workspace canvas or in its own window.</summary>
    private readonly List<ScopePane> panes = [];
    /// <summary>The workspace tab of each pane; -1 while detached.</summary>
    private readonly Dictionary<ScopePane, int> paneWorkspace = [];
    private readonly Dictionary<ScopePane, Window> detachedWindows = [];
    private readonly Dictionary<ScopePane, Rect> maximizedFrom = [];
    private readonly List<string> workspaceNames = ["1"];
    private List<string>? workspaceIds;
    private int selectedWorkspace;
    private WorkspaceDocument? loadedDocument;
    private SourceDefaultsFile sourceDefaults = new();
    private bool minimalUi, refreshingTabs;
    private Size workspaceSurface;
    private (ScopePane Pane, Window Window, ScopeFullScreenLayout Layout)? fullScreen;

    private string StartupWorkspacePath => Path.Combine(dataDirectory, "Workspace.bmworkspace");

    private IEnumerable<ScopePane> VisiblePanes() =>
        panes.Where(pane => pane.IsDetached || paneWorkspace.GetValueOrDefault(pane) == selectedWorkspace && !pane.IsMinimized);

    /// <summary>The panes of a workspace tab as an output composes them: not minimized, lowest first.</summary>
    internal IReadOnlyList<ScopePane> OutputScopes(int workspaceIndex) =>
        [.. panes.Where(pane => paneWorkspace.GetValueOrDefault(pane, -1) == workspaceIndex && !pane.IsMinimized).OrderBy(Panel.GetZIndex)];

    /// <summary>The workspace tab names, as the source menus and outputs list them.</summary>
    internal IReadOnlyList<string> OutputWorkspaces => workspaceNames;

    private OutputWorkspaceSnapshot WorkspaceSnapshot(int workspaceIndex)
    {
        var shown = OutputScopes(workspaceIndex);
        return new(Workspace.ActualWidth, Workspace.ActualHeight, shown, [.. shown.Select(pane => new OutputTile(pane.ModuleId, pane.InputId ?? "",
            Canvas.GetLeft(pane), Canvas.GetTop(pane), PaneSize(pane).Width, PaneSize(pane).Height, Panel.GetZIndex(pane)))]);
    }

    /// <summary>The size the window gave a pane: a pane on another tab or minimized is collapsed and measures 0×0.</summary>
    private static Size PaneSize(ScopePane pane) =>
        new(double.IsNaN(pane.Width) ? pane.ActualWidth : pane.Width, double.IsNaN(pane.Height) ? pane.ActualHeight : pane.Height);

    /// <summary>Creates a pane on a workspace tab, joins it to the window's services and places it.</summary>
    private ScopePane AddPane(string moduleId, string? inputId, IReadOnlyDictionary<string, string>? paneSettings, int workspaceIndex,
        Rect? bounds, string? paneId = null)
    {
        var edition = AppLicensing.Edition;
        if (!EditionPolicy.AllowsScope(edition, moduleId))
            throw new InvalidOperationException($"The {AppLicensing.EditionDisplayName} edition does not include this scope.");
        var pane = new ScopePane(sessions, BuiltInScopes.All, moduleId, edition, LutPaneMode.None)
        {
            OutputPaneId = paneId ?? Guid.NewGuid().ToString("N")
        };
        // A new pane starts from the saved defaults of its scope type; a restored one from its own settings.
        IReadOnlyDictionary<string, string>? restored = paneSettings;
        if (restored is null && !isolated)
        {
            try { restored = ScopeDefaultsFile.Load(ScopeDefaultsFile.FilePath).Scopes.GetValueOrDefault(moduleId); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { }
        }
        pane.RestoreConfiguration(inputId ?? DefaultInput, restored);
        JoinPane(pane);
        pane.SetInputs(catalog.Inputs);
        panes.Add(pane);
        paneWorkspace[pane] = workspaceIndex;
        Workspace.Children.Add(pane);
        var place = bounds ?? NextBounds();
        Canvas.SetLeft(pane, place.Left);
        Canvas.SetTop(pane, place.Top);
        pane.Width = Math.Max(pane.MinWidth, place.Width);
        pane.Height = Math.Max(pane.MinHeight, place.Height);
        pane.BringToFront();
        ShowWorkspacePane(pane);
        _ = pane.PrepareDisplayAsync(ScopeShaderPreparation.PrepareForScopeAsync(moduleId));
        RefreshToneGenerators();
        SynchronizeOutputs();
        return pane;
    }

    private Rect NextBounds()
    {
        var width = Math.Max(480, Workspace.ActualWidth / 2 - 15);
        var height = Math.Max(320, Workspace.ActualHeight / 2 - 15);
        var offset = 24 * (OutputScopes(selectedWorkspace).Count % 8);
        return new Rect(ScopeArrangement.Margin + offset, ScopeArrangement.Margin + offset, width, height);
    }

    /// <summary>Hands the pane the window's services and subscribes to every request it raises.</summary>
    private void JoinPane(ScopePane pane)
    {
        pane.SetSourceTally(tally, TallyAllowed);
        pane.SetOutputSourceRouting((input, selection, token) =>
            atem?.SelectOutputSourceAsync(selection, token) ?? throw new InvalidOperationException("Connect the switcher first."));
        pane.SetOutputRoutingProtection(OutputRoutingReason);
        pane.ValidateInputRoute = ValidateOutputRoute;
        if (!isolated) pane.SaveInputDefaults = SaveInputDefaultsAsync;
        pane.ReadAiSettings = () => settings.Ai;
        pane.OpenAiSetup = () => AppSettingsWindow.AiSetupWindowForSettings(this, settings, SettingsPath);
        pane.ResolveShotEvaluator = ResolveShotEvaluator;
        pane.CanMoveWithinWorkspace = () => !pane.IsDetached && fullScreen?.Pane != pane;
        pane.SetSourceThumbnails(() => [.. sessions.OpenInputs.Select(input => input.Id)], () => settings.RecentSourceIds,
            () => [.. catalog.Inputs.Select(input => input.Id)], HasThumbnail, LoadThumbnailAsync, CanRemoveSource,
            input => _ = RemoveSourceAsync(input), thumbnails.GetOpenPreview);
        pane.ConfigureTitleBar(settings.SingleRowScopeTitleBars);
        pane.ConfigureCompliance(settings.ComplianceChecksEnabled);
        pane.ConfigureAutoSelectPlayback(settings.PreferSteadyAutoSelectPlayback);
        pane.SetMinimalUi(minimalUi);
        switch (pane.OutputView)
        {
            // The workspace pane speaks the shot guidance; output copies of the view stay silent.
            case ShotEvaluatorView shot: shot.SetSpeechHost(true); break;
            case VideoPreviewView preview: preview.OpenAutoSelectModelSetup = () => AiModelsWindow.ShowFor(this); break;
            case ComparisonScopeView comparison: comparison.OpenAutoSelectModelSetup = () => AiModelsWindow.ShowFor(this); break;
        }
        if (pane.OutputView is IColorInspectorScope inspector) inspector.SetColorTargets(colorTargets);

        pane.RemoveRequested += removed => _ = RemovePaneAsync(removed);
        pane.MaximizeRequested += ToggleMaximized;
        pane.MinimizeRequested += Minimize;
        pane.PlacementRequested += TogglePlacement;
        pane.FullScreenRequested += ToggleFullScreen;
        pane.ShotEvaluatorRequested += source => AddBeside(source, "shot-evaluator");
        pane.PictureRequested += source => AddBeside(source, "video");
        pane.ThreeDimensionalScopeRequested += source => AddBeside(source, source.ModuleId switch
        {
            "video" => "3d-picture", "histogram" => "3d-histogram", _ => "3d-waveform"
        });
        pane.ReplaceRequested += (old, moduleId) => _ = ReplacePaneAsync(old, moduleId);
        pane.SelectInputForAllRequested += (_, inputId) => UseInAllCompatibleScopes(inputId);
        pane.PauseSharedSourceScopesRequested += (source, inputId, paused) =>
        {
            foreach (var other in panes.Where(other => other != source)) other.SetSharedSourceFrozen(inputId, paused);
        };
        pane.CroppedSourceRequested += (id, second) => EditCroppedSource(pane, id, second);
        pane.NetworkSourceRequested += second => _ = AddNetworkSourceAsync(pane, second);
        pane.FileSourceRequested += selector => _ = AddFileSourceAsync(selector);
        pane.SonyCameraRequested += second => _ = AddSonyCameraAsync(pane, second);
        pane.SourceUsed += RememberSource;
        pane.PrimaryRouteChanged += _ => { foreach (var video in panes.Where(other => other.ModuleId == "video")) video.RefreshShotGuides(); };
        pane.TitleChanged += _ => RefreshToneGenerators();
        // Outputs compose the workspace as laid out, so they follow a moved or resized pane.
        pane.MoveStarted += moving => moving.BringToFront();
        pane.BoundsChanged += _ => SynchronizeOutputs();
        pane.MoveCompleted += (_, _) => SynchronizeOutputs();
    }

    private ShotEvaluatorView ResolveShotEvaluator(ScopePane picture)
    {
        // The evaluator watching the same source on the same tab guides the picture; else any one on the tab.
        var workspace = paneWorkspace.GetValueOrDefault(picture, selectedWorkspace);
        var evaluators = panes.Where(pane => pane.OutputView is ShotEvaluatorView && paneWorkspace.GetValueOrDefault(pane) == workspace).ToArray();
        return (ShotEvaluatorView)(evaluators.FirstOrDefault(pane => pane.InputId == picture.InputId) ?? evaluators.FirstOrDefault())?.OutputView!;
    }

    /// <summary>The tone generators of the panes become inputs the other panes can monitor.</summary>
    private void RefreshToneGenerators()
    {
        if (providers is null) return;
        providers.Tones.SetPanes(panes.Where(pane => pane.OutputView is ToneGeneratorView)
            .Select(pane => (pane.OutputPaneId!, pane.CaptionForControl, ((ToneGeneratorView)pane.OutputView).AudioFeed)));
        _ = catalog.RefreshProviderAsync(ToneGeneratorInputProvider.ProviderId);
    }

    private void RefreshInputs()
    {
        foreach (var pane in panes)
        {
            pane.SetInputs(catalog.Inputs);
            // A ZENVAREX source that is gone leaves its slots waiting on test bars; one that is back takes them again.
            foreach (var id in pane.RoutedInputIds.Where(id => id.StartsWith("zenvarex:", StringComparison.Ordinal) && catalog.Inputs.All(input => input.Id != id)).ToArray())
                pane.ExpireZenvarexInput(id);
            foreach (var input in catalog.Inputs.Where(input => input.ProviderId == "zenvarex")) pane.RestoreZenvarexInput(input);
        }
    }

    /// <summary>Shows an input in every visible pane whose scope can use it; an audio-only one goes to the audio selectors.</summary>
    private void UseInAllCompatibleScopes(string inputId)
    {
        if (catalog.Inputs.FirstOrDefault(input => input.Id == inputId) is { } input)
            foreach (var pane in VisiblePanes()) pane.SelectCompatibleInput(input);
    }

    private void ShowWorkspacePane(ScopePane pane)
    {
        if (pane.IsDetached) return;
        var shown = paneWorkspace.GetValueOrDefault(pane) == selectedWorkspace && !pane.IsMinimized;
        pane.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // Panes on other tabs keep feeding outputs, which hold their own output images.
        pane.SetUpdatesSuspended(!shown);
    }

    private void AddBeside(ScopePane source, string moduleId)
    {
        if (!EditionPolicy.AllowsScope(AppLicensing.Edition, moduleId)) return;
        var left = Canvas.GetLeft(source) + source.ActualWidth + ScopeArrangement.Gap;
        var bounds = new Rect(left + source.ActualWidth <= Workspace.ActualWidth ? left : ScopeArrangement.Margin,
            Canvas.GetTop(source), source.ActualWidth, source.ActualHeight);
        AddPane(moduleId, source.InputId, null, selectedWorkspace, bounds);
    }

    private async Task ReplacePaneAsync(ScopePane old, string moduleId)
    {
        var bounds = new Rect(Canvas.GetLeft(old), Canvas.GetTop(old), old.ActualWidth, old.ActualHeight);
        // The new scope keeps the pane's identity; a detached pane's goes to the selected tab and stays detached.
        var (detached, paneId) = (old.IsDetached, old.OutputPaneId);
        var workspace = detached ? selectedWorkspace : paneWorkspace.GetValueOrDefault(old, selectedWorkspace);
        var inputId = old.InputId;
        await RemovePaneAsync(old);
        var pane = AddPane(moduleId, inputId, null, Math.Max(0, workspace), bounds, paneId);
        if (detached) TogglePlacement(pane);
    }

    private async Task RemovePaneAsync(ScopePane pane)
    {
        if (!panes.Remove(pane)) return;
        if (fullScreen?.Pane == pane) fullScreen.Value.Window.Close();
        paneWorkspace.Remove(pane);
        maximizedFrom.Remove(pane);
        if (detachedWindows.Remove(pane, out var window)) { window.Content = null; window.Close(); }
        Workspace.Children.Remove(pane);
        RefreshMinimizedPanes();
        RefreshToneGenerators();
        SynchronizeOutputs();
        await pane.DisposeAsync();
    }

    private static async Task DisposePanesAsync(IEnumerable<ScopePane> removed)
    {
        foreach (var pane in removed)
        {
            try { await pane.DisposeAsync(); }
            catch (Exception ex) { DiagnosticLog.Write("Workspace", "Closing a scope pane", ex); }
        }
    }

    private void ToggleMaximized(ScopePane pane)
    {
        if (pane.IsDetached) return;
        if (maximizedFrom.Remove(pane, out var bounds))
        {
            pane.SetMaximized(false);
            Place(pane, bounds);
            return;
        }
        maximizedFrom[pane] = new Rect(Canvas.GetLeft(pane), Canvas.GetTop(pane), pane.ActualWidth, pane.ActualHeight);
        pane.BringToFront();
        Panel.SetZIndex(pane, Workspace.Children.OfType<UIElement>().Max(Panel.GetZIndex) + 1);
        pane.SetMaximized(true);
        Place(pane, new Rect(0, 0, Workspace.ActualWidth, Workspace.ActualHeight));
    }

    private static void Place(ScopePane pane, Rect bounds)
    {
        Canvas.SetLeft(pane, bounds.Left);
        Canvas.SetTop(pane, bounds.Top);
        pane.Width = Math.Max(pane.MinWidth, bounds.Width);
        pane.Height = Math.Max(pane.MinHeight, bounds.Height);
    }

    private void Minimize(ScopePane pane)
    {
        if (pane.IsDetached) { detachedWindows[pane].WindowState = WindowState.Minimized; return; }
        pane.IsMinimized = true;
        ShowWorkspacePane(pane);
        RefreshMinimizedPanes();
        SynchronizeOutputs();
    }

    /// <summary>Minimized panes of the current tab wait as buttons in the status bar.</summary>
    private void RefreshMinimizedPanes()
    {
        MinimizedPanes.Children.Clear();
        foreach (var pane in panes.Where(pane => pane.IsMinimized && paneWorkspace.GetValueOrDefault(pane) == selectedWorkspace))
        {
            var restore = new Button { Content = pane.CaptionForControl, Margin = new Thickness(2, 1, 2, 1), ToolTip = "Restore this scope" };
            restore.Click += (_, _) => { pane.IsMinimized = false; ShowWorkspacePane(pane); pane.BringToFront(); RefreshMinimizedPanes(); SynchronizeOutputs(); };
            MinimizedPanes.Children.Add(restore);
        }
    }

    /// <summary>Detaches a pane into its own window, or returns it to the current workspace tab.</summary>
    private void TogglePlacement(ScopePane pane)
    {
        if (pane.IsDetached)
        {
            if (!detachedWindows.Remove(pane, out var window)) return;
            window.Content = null;
            window.Close();
            Attach(pane, selectedWorkspace, new Rect(ScopeArrangement.Margin, ScopeArrangement.Margin, window.ActualWidth, window.ActualHeight));
            return;
        }
        // The size the pane was given: one restored detached has not been laid out yet.
        var size = new Size(pane.Width, pane.Height);
        var origin = PointToScreen(new Point(0, 0));
        maximizedFrom.Remove(pane);
        pane.SetMaximized(false);
        Workspace.Children.Remove(pane);
        paneWorkspace[pane] = -1;
        Detach(pane, new Rect(origin.X + Canvas.GetLeft(pane), origin.Y + Canvas.GetTop(pane), size.Width, size.Height));
    }

    private void Detach(ScopePane pane, Rect bounds)
    {
        pane.IsDetached = true;
        pane.SetDetachedChrome(true);
        pane.Width = pane.Height = double.NaN;
        pane.Visibility = Visibility.Visible;
        pane.SetUpdatesSuspended(false);
        var window = new Window
        {
            Title = pane.CaptionForControl, Content = pane, Owner = this, ShowInTaskbar = true,
            Left = bounds.Left, Top = bounds.Top, Width = Math.Max(pane.MinWidth, bounds.Width), Height = Math.Max(pane.MinHeight, bounds.Height) + 32
        };
        window.SetResourceReference(StyleProperty, typeof(Window));
        window.SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(window);
        // Closing the pane's window returns the pane to the workspace rather than losing it.
        window.Closing += (_, _) => { if (!closingStarted && detachedWindows.Remove(pane)) { window.Content = null; Attach(pane, selectedWorkspace, null); } };
        detachedWindows[pane] = window;
        KeepDetachedWindowVisible(window);
        window.Show();
    }

    private void Attach(ScopePane pane, int workspace, Rect? bounds)
    {
        pane.IsDetached = false;
        pane.SetDetachedChrome(false);
        paneWorkspace[pane] = workspace;
        Workspace.Children.Add(pane);
        Place(pane, bounds ?? NextBounds());
        pane.BringToFront();
        ShowWorkspacePane(pane);
    }

    private void ToggleFullScreen(ScopePane pane)
    {
        if (fullScreen is { } current)
        {
            // Closing the screen returns its pane; asking again for the same pane only leaves full screen.
            current.Window.Close();
            if (current.Pane == pane) return;
        }
        var host = Window.GetWindow(pane) ?? this;
        if (pane.Parent is Canvas canvas) canvas.Children.Remove(pane);
        else if (pane.Parent is Window window) window.Content = null;
        var layout = new ScopeFullScreenLayout();
        var screen = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Background = System.Windows.Media.Brushes.Black,
            Left = host.Left, Top = host.Top, Width = host.ActualWidth, Height = host.ActualHeight, Owner = this, Title = pane.CaptionForControl
        };
        screen.Loaded += (_, _) => screen.WindowState = WindowState.Maximized;
        screen.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { screen.Close(); e.Handled = true; } };
        // Holding F11 shows the scope full screen until the key is released.
        screen.PreviewKeyUp += (_, e) => { if (e.Key == Key.F11) { screen.Close(); e.Handled = true; } };
        // The pane's own size is released so it fills the screen, and given back on its return.
        var (width, height) = (pane.Width, pane.Height);
        pane.Width = pane.Height = double.NaN;
        screen.Closed += (_, _) =>
        {
            if (fullScreen?.Window != screen) return;
            fullScreen = null;
            pane.SetFullScreen(false, layout);
            layout.Restore();
            screen.Content = null;
            if (detachedWindows.TryGetValue(pane, out var owner)) owner.Content = pane;
            else if (panes.Contains(pane))
            {
                (pane.Width, pane.Height) = (width, height);
                Workspace.Children.Add(pane);
            }
        };
        fullScreen = (pane, screen, layout);
        screen.Content = pane;
        pane.SetFullScreen(true, layout);
        screen.Show();
    }

    private void Workspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The layout follows the window: every pane keeps its share of the workspace area.
        if (workspaceSurface.Width >= 1 && workspaceSurface.Height >= 1 && e.NewSize.Width >= 1 && e.NewSize.Height >= 1)
        {
            foreach (var pane in panes.Where(pane => !pane.IsDetached && pane.Parent == Workspace))
            {
                if (maximizedFrom.ContainsKey(pane)) { Place(pane, new Rect(e.NewSize)); continue; }
                var bounds = new Rect(Canvas.GetLeft(pane), Canvas.GetTop(pane), pane.Width, pane.Height);
                Place(pane, new PaneLayout(bounds, workspaceSurface).Fit(e.NewSize, new Size(pane.MinWidth, pane.MinHeight)));
            }
        }
        workspaceSurface = e.NewSize;
    }

    /// <summary>Packs the current tab's panes to fill the workspace without overlap.</summary>
    private void Arrange_Click(object sender, RoutedEventArgs e) => ArrangeWorkspace();

    private void ArrangeWorkspace()
    {
        var shown = VisiblePanes().Where(pane => !pane.IsDetached).ToArray();
        foreach (var pane in shown.Where(maximizedFrom.ContainsKey).ToArray()) ToggleMaximized(pane);
        var state = new WorkspaceLayoutState
        {
            InferRows = true,
            Items = [.. shown.Select(pane => pane.CaptureLayoutItem(new Rect(Canvas.GetLeft(pane), Canvas.GetTop(pane), pane.ActualWidth, pane.ActualHeight)))]
        };
        var arranged = state.Arrange(new Size(Workspace.ActualWidth, Workspace.ActualHeight));
        for (var index = 0; index < shown.Length; index++) Place(shown[index], arranged.Bounds[index]);
    }

    private void MinimalUi_Click(object sender, RoutedEventArgs e)
    {
        minimalUi = MinimalUiItem.IsChecked;
        foreach (var pane in panes) pane.SetMinimalUi(minimalUi);
    }

    private void RefreshScopesMenu()
    {
        foreach (var item in ScopesMenu.Items.OfType<MenuItem>())
            item.IsEnabled = EditionPolicy.AllowsScope(AppLicensing.Edition, (string)item.Tag);
    }

    private void BuildScopesMenu()
    {
        ScopesMenu.Items.Clear();
        foreach (var module in BuiltInScopes.Selectable)
        {
            var item = new MenuItem { Header = module.DisplayName, ToolTip = module.Description, Tag = module.Id, IsEnabled = EditionPolicy.AllowsScope(AppLicensing.Edition, module.Id) };
            item.Click += (_, _) => AddPane(module.Id, VisiblePanes().FirstOrDefault()?.InputId, null, selectedWorkspace, null);
            ScopesMenu.Items.Add(item);
        }
    }

    private void RefreshWorkspaceTabs()
    {
        refreshingTabs = true;
        try
        {
            WorkspaceTabs.ItemsSource = null;
            WorkspaceTabs.ItemsSource = workspaceNames.ToArray();
            WorkspaceTabs.SelectedIndex = selectedWorkspace;
            WorkspaceTabs.Visibility = workspaceNames.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { refreshingTabs = false; }
    }

    private void WorkspaceTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!refreshingTabs && WorkspaceTabs.SelectedIndex >= 0) SelectWorkspace(WorkspaceTabs.SelectedIndex);
    }

    private void SelectWorkspace(int index)
    {
        selectedWorkspace = Math.Clamp(index, 0, workspaceNames.Count - 1);
        foreach (var pane in panes) ShowWorkspacePane(pane);
        RefreshMinimizedPanes();
        RefreshWorkspaceTabs();
    }

    private void AddWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (!EditionPolicy.AllowsWorkspaces(AppLicensing.Edition))
        {
            MessageBox.Show(this, $"More workspace tabs are not included in the {AppLicensing.EditionDisplayName} edition.", "Workspaces");
            return;
        }
        workspaceNames.Add((workspaceNames.Count + 1).ToString());
        workspaceIds?.Add(Guid.NewGuid().ToString("N"));
        SelectWorkspace(workspaceNames.Count - 1);
    }

    /// <summary>The app-wide keys of ScopeShortcutToolTip.ApplicationShortcuts that no pane handles; a key a pane has taken stays with it.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || (Keyboard.Modifiers & ~ModifierKeys.Shift) != ModifierKeys.Control) return;
        if (e.Key == Key.Tab)
        {
            var shown = VisiblePanes().ToList();
            if (shown.Count == 0) return;
            var at = shown.FindIndex(pane => pane.IsKeyboardFocusWithin);
            var back = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            FocusPane(shown[at < 0 ? (back ? shown.Count - 1 : 0) : (at + (back ? shown.Count - 1 : 1)) % shown.Count]);
            e.Handled = true;
            return;
        }
        if (Keyboard.Modifiers != ModifierKeys.Control || !EditionPolicy.AllowsWorkspaces(AppLicensing.Edition)) return;
        var index = e.Key switch
        {
            Key.Left => (selectedWorkspace + workspaceNames.Count - 1) % workspaceNames.Count,
            Key.Right => (selectedWorkspace + 1) % workspaceNames.Count,
            >= Key.D1 and <= Key.D9 => e.Key - Key.D1,
            Key.D0 => 9,
            _ => -1
        };
        if (e.Key == Key.OemPlus) AddWorkspace_Click(this, e);
        else if (index >= 0 && index < workspaceNames.Count) SelectWorkspace(index);
        else return;
        e.Handled = true;
    }

    private void RenameWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (Prompt("Rename workspace tab", "Name", workspaceNames[selectedWorkspace]) is { Length: > 0 } name)
        {
            workspaceNames[selectedWorkspace] = name;
            RefreshWorkspaceTabs();
        }
    }

    private async void RemoveWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (workspaceNames.Count < 2 || outputs.Keys.Any(output => output.UsesWorkspaceAtOrAfter(selectedWorkspace))) return;
        var removed = selectedWorkspace;
        foreach (var pane in panes.Where(pane => paneWorkspace.GetValueOrDefault(pane) == removed).ToArray()) await RemovePaneAsync(pane);
        foreach (var pane in paneWorkspace.Keys.ToArray()) if (paneWorkspace[pane] > removed) paneWorkspace[pane]--;
        // Stopped outputs of the later tabs follow their tab down.
        foreach (var entry in outputConfiguration.Outputs.Where(entry => entry.WorkspaceIndex > removed)) entry.WorkspaceIndex--;
        try { outputConfiguration.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusText.Text = "The output configuration could not be saved: " + ex.Message; }
        workspaceNames.RemoveAt(removed);
        workspaceIds?.RemoveAt(removed);
        SelectWorkspace(Math.Max(0, removed - 1));
    }

    /// <summary>A one-line text prompt; null when cancelled.</summary>
    private string? Prompt(string title, string label, string value)
    {
        var box = new TextBox { Text = value, Margin = new Thickness(12, 0, 12, 12) };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(4) };
        var dialog = new Window
        {
            Owner = this, Title = title, Width = 380, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, Margin = new Thickness(12) }, box,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8),
                        Children = { ok, new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(4) } } }
                }
            }
        };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dialog.ShowDialog() == true ? box.Text.Trim() : null;
    }

    /// <summary>The workspace as a .bmworkspace document, with the fields a loaded file had kept.</summary>
    private WorkspaceDocument CaptureDocument()
    {
        // The size the panes are laid out in, maximized too, so their bounds restore in proportion.
        var window = new Size(ActualWidth, ActualHeight);
        return new WorkspaceDocument
        {
            Workspaces = [.. workspaceNames],
            WorkspaceIds = workspaceIds is null ? null : [.. workspaceIds],
            SelectedWorkspace = selectedWorkspace,
            Scopes = [.. panes.Select(pane =>
            {
                var bounds = maximizedFrom.TryGetValue(pane, out var saved) ? saved
                    : new Rect(new Point(Canvas.GetLeft(pane), Canvas.GetTop(pane)), PaneSize(pane));
                return new WorkspaceScope
                {
                    OutputPaneId = pane.OutputPaneId, ScopeId = pane.ModuleId, InputId = pane.InputId,
                    Settings = new Dictionary<string, string>(pane.ViewSettings), WorkspaceIndex = paneWorkspace.GetValueOrDefault(pane, -1),
                    Left = double.IsNaN(bounds.Left) ? 0 : bounds.Left, Top = double.IsNaN(bounds.Top) ? 0 : bounds.Top,
                    Width = bounds.Width, Height = bounds.Height, ZIndex = Panel.GetZIndex(pane), IsDetached = pane.IsDetached, IsMinimized = pane.IsMinimized
                };
            })],
            WindowWidth = window.Width,
            WindowHeight = window.Height,
            WindowState = WindowState == WindowState.Minimized ? nameof(WindowState.Normal) : WindowState.ToString(),
            ReferenceCollectionPath = documentation ? null : ReferenceFramesWindow.WorkspacePath(),
            MediaSources = providers is null ? null : [.. providers.Media.Registrations],
            SonyCameras = providers is null ? null : [.. settings.SonyCameras],
            CroppedSources = providers is null ? null : [.. providers.Cropped.Registrations],
            ColorInspectorTargets = [.. colorTargets.Items],
            SourceLuts = sessions.SourceLuts.ToDictionary(pair => pair.Key, pair => new SourceLutWorkspace
            {
                Name = (pair.Value.OriginalLut ?? pair.Value).Name, CubeText = (pair.Value.OriginalLut ?? pair.Value).CubeText, Invert = pair.Value.IsInverse
            }),
            CameraBaseLuts = sessions.CameraBaseLuts.Where(pair => pair.Value.Lut is not null).ToDictionary(pair => pair.Key,
                pair => new CameraBaseLutWorkspace { Name = pair.Value.Lut!.Name, CubeText = pair.Value.Lut.CubeText, Rec709Output = pair.Value.Rec709Output }),
            SourceSignalOverrides = new(sessions.SourceSignalOverrides),
            SourceTallyAssignments = new(tally.Assignments),
            RetainedJson = loadedDocument?.RetainedJson,
            RestoredPaneIds = loadedDocument?.RestoredPaneIds ?? []
        };
    }

    /// <summary>Replaces the workspace with a document: its sources, LUTs, tally and panes.</summary>
    private async Task ApplyDocumentAsync(WorkspaceDocument document)
    {
        var defaults = sourceDefaults.Merge(document);
        var previous = panes.ToArray();
        foreach (var pane in previous) { panes.Remove(pane); paneWorkspace.Remove(pane); Workspace.Children.Remove(pane); }
        var windows = detachedWindows.Values.ToArray();
        detachedWindows.Clear();
        foreach (var window in windows) { window.Content = null; window.Close(); }
        maximizedFrom.Clear();
        await DisposePanesAsync(previous);
        if (document.ReferenceCollectionPath is not null)
        {
            try { ReferenceFramesWindow.RestoreCollection(document.ReferenceCollectionPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
            { StatusText.Text = "The workspace's reference frames could not be read: " + ex.Message; }
        }
        if (providers is not null)
        {
            foreach (var source in document.MediaSources ?? [])
            {
                if (!AppLicensing.CanUseLocation(source.Location, source.ReceiveRtmp)) continue;
                try { providers.Media.Register(source.Location, source.DisplayName, source.ReceiveRtmp, source.RtspTransport, source.DecoderMode); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
            }
            foreach (var camera in document.SonyCameras ?? [])
                if (!settings.SonyCameras.Any(saved => saved.Id == camera.Id)) settings.SonyCameras.Add(camera);
            foreach (var crop in document.CroppedSources ?? [])
            {
                try { providers.Cropped.Register(crop); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
            }
        }
        colorTargets.Replace(document.ColorInspectorTargets ?? [.. ColorInspectorTargets.Defaults()]);
        await sessions.RestoreLutsAsync(await WorkspaceFile.ParseLutsAsync(document), LutFrameProcessor.Apply);
        await sessions.RestoreCameraBaseLutsAsync((await WorkspaceFile.ParseCameraBaseLutsAsync(defaults))
            .ToDictionary(pair => pair.Key, pair => pair.Value), LutFrameProcessor.Apply);
        await sessions.RestoreSignalOverridesAsync(defaults.SourceSignalOverrides ?? []);
        tally.Restore(defaults.SourceTallyAssignments);
        await catalog.RefreshAsync();
        var tabs = EditionPolicy.AllowsWorkspaces(AppLicensing.Edition) ? document.Workspaces.Count : 1;
        workspaceNames.Clear();
        workspaceNames.AddRange(document.Workspaces.Take(tabs));
        workspaceIds = document.WorkspaceIds?.Take(tabs).ToList();
        selectedWorkspace = Math.Clamp(document.SelectedWorkspace, 0, workspaceNames.Count - 1);
        if (document.WindowWidth >= MinWidth && document.WindowHeight >= MinHeight && !documentation)
        {
            Width = document.WindowWidth;
            Height = document.WindowHeight;
            UpdateLayout();
        }
        // Stored bounds belong to the workspace area of the saved window size.
        var chrome = new Size(Math.Max(0, ActualWidth - Workspace.ActualWidth), Math.Max(0, ActualHeight - Workspace.ActualHeight));
        var saved = new Size(Math.Max(1, document.WindowWidth - chrome.Width), Math.Max(1, document.WindowHeight - chrome.Height));
        var area = new Size(Math.Max(1, Workspace.ActualWidth), Math.Max(1, Workspace.ActualHeight));
        foreach (var scope in document.Scopes.OrderBy(scope => scope.ZIndex))
        {
            var edition = AppLicensing.Edition;
            if (!EditionPolicy.AllowsScope(edition, scope.ScopeId) || BuiltInScopes.All.All(module => module.Id != scope.ScopeId)) continue;
            var bounds = new PaneLayout(new Rect(scope.Left, scope.Top, Math.Max(1, scope.Width), Math.Max(1, scope.Height)), saved)
                .Fit(area, new Size(320, 120));
            var workspace = scope.IsDetached ? selectedWorkspace : Math.Clamp(scope.WorkspaceIndex, 0, workspaceNames.Count - 1);
            // A webcam saved under its old position-based id opens under its stable id.
            var pane = AddPane(scope.ScopeId, providers?.Media.ResolveLegacyCameraId(scope.InputId) ?? scope.InputId, scope.Settings, workspace, bounds, scope.OutputPaneId);
            document.RestoredPaneIds.Add(pane.OutputPaneId!);
            if (scope.IsDetached) TogglePlacement(pane);
            else if (scope.IsMinimized) Minimize(pane);
        }
        if (Enum.TryParse<WindowState>(document.WindowState, true, out var state) && state != WindowState.Minimized && !documentation) WindowState = state;
        loadedDocument = document;
        SelectWorkspace(selectedWorkspace);
    }

    private async Task RestoreStartupWorkspaceAsync()
    {
        var (document, failure) = await WorkspaceFile.LoadStartupAsync(StartupWorkspacePath, !isolated);
        if (failure is not null) StatusText.Text = "The last workspace could not be restored: " + failure.Message;
        if (document is not null)
        {
            try { await ApplyDocumentAsync(document); return; }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IOException or FormatException)
            { StatusText.Text = "The last workspace could not be restored: " + ex.Message; }
        }
        await ApplyDocumentAsync(new WorkspaceDocument { WindowState = WindowState.ToString() });
        // A first start shows the picture with its waveform and vectorscope.
        foreach (var module in new[] { "video", "waveform", "vectorscope", "audio" }.Where(module => EditionPolicy.AllowsScope(AppLicensing.Edition, module)))
            AddPane(module, DefaultInput, null, 0, null);
        UpdateLayout();
        ArrangeWorkspace();
        loadedDocument = null;
    }

    private async Task SaveStartupWorkspaceAsync()
    {
        try { await WorkspaceFile.SaveAsync(StartupWorkspacePath, CaptureDocument()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { DiagnosticLog.Write("Workspace", "Saving the workspace on exit", ex); }
    }

    private async void OpenWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Broadcast Monitor workspace (*.bmworkspace)|*.bmworkspace", Title = "Open workspace" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var document = await WorkspaceFile.LoadAsync(dialog.FileName);
            await WorkspaceFile.ApplyAsync(document,
                () => MessageBox.Show(this, "Replace the current workspace with this one?", "Open workspace", MessageBoxButton.YesNo) == MessageBoxResult.Yes,
                () => ApplyDocumentAsync(document));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException or ArgumentException)
        { MessageBox.Show(this, ex.Message, "Open workspace", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void SaveWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Broadcast Monitor workspace (*.bmworkspace)|*.bmworkspace", Title = "Save workspace", FileName = "Workspace.bmworkspace" };
        if (dialog.ShowDialog(this) != true) return;
        try { await WorkspaceFile.SaveAsync(dialog.FileName, CaptureDocument()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { MessageBox.Show(this, ex.Message, "Save workspace", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>Adds a pane to a documentation workspace at the given place on its first tab.</summary>
    internal ScopePane AddDocumentationPane(string module, string input, double x, double y, double width, double height) =>
        AddPane(module, input, null, 0, new Rect(x, y, width, height));

    /// <summary>Saves the documentation workspace as a .bmworkspace file.</summary>
    internal Task SaveDocumentationWorkspaceAsync(string path) => WorkspaceFile.SaveAsync(path, CaptureDocument());

    /// <summary>Closes every pane of a documentation workspace; its catalog and sessions stay with the capture run.</summary>
    internal async Task DisposeDocumentationPanesAsync()
    {
        var removed = panes.ToArray();
        foreach (var pane in removed) { panes.Remove(pane); paneWorkspace.Remove(pane); Workspace.Children.Remove(pane); }
        await DisposePanesAsync(removed);
    }

    /// <summary>Opens a reference frame's scope on the current tab, reading the frame through the reference input.</summary>
    internal async Task OpenReferenceScopeAsync(ReferenceFrame frame, IScopeModule module)
    {
        if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) return;
        providers?.References.SetFrames(ReferenceFramesWindow.LoadedFrames);
        await catalog.RefreshProviderAsync("reference");
        var inputId = "reference:" + frame.Id.ToString("N");
        if (catalog.Inputs.All(input => input.Id != inputId)) throw new InvalidOperationException("The reference frame is not in the loaded collection.");
        AddPane(module.Id, inputId, null, selectedWorkspace, null);
        Activate();
    }
}
