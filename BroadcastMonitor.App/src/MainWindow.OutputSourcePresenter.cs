/*
 * Shows which switcher sources feed an assigned output and lets the user route a different source
 * to it, from a button rail or from context menus. Tally changes from the service are coalesced
 * onto the dispatcher and all end in Refresh. Refresh reads the current assignment, protection
 * reason and route description, then shows the label, moves the rail into one of three hosts, and
 * updates or rebuilds the buttons and any live menus. A button or menu click goes to SelectAsync.
 * While its route task runs, command is set, which disables every control and blocks a second
 * selection; failures are kept in error until the route identity changes. Dispose unsubscribes
 * from the service and detaches the rail.
 */
using BroadcastMonitor.App;
using BroadcastMonitor.Core.Switching;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Automation;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.App;

/// <summary>
/// Renders a switcher output's source selector and routes each chosen source to the assigned output.
/// </summary>
internal sealed class OutputSourcePresenter : IDisposable
{
    /// <summary>
    /// Three possible hosts for the rail; Refresh shows at most one of them and empties the others.
    /// </summary>
    private readonly ContentControl left;
    private readonly ContentControl top;
    private readonly ContentControl bottom;
    private readonly Border labelHost;
    private readonly TextBlock label;
    private readonly SourceTallyService service;
    /// <summary>
    /// The callbacks are re-invoked on every refresh and selection, so they must reflect current
    /// state rather than a snapshot.
    /// </summary>
    private readonly Func<string> source;
    private readonly Func<bool> allowed;
    private readonly Func<bool> presented;
    private readonly Func<OutputSourceDisplayMode> display;
    /// <summary>
    /// Returns null when selection is permitted, or a reason string that blocks selection and is
    /// shown in tooltips.
    /// </summary>
    private readonly Func<string, string?>? protection;
    /// <summary>
    /// Last protection reason seen by Refresh; the protection timer compares against it to detect a
    /// change.
    /// </summary>
    private string? blocked;
    private readonly Action<string>? reportError;
    private readonly Func<string, SwitcherOutputSelection, CancellationToken, Task> route;
    private readonly StackPanel buttons = new();
    private readonly ScrollViewer scroll;
    private readonly Grid rail = new();
    internal readonly Button ScrollBefore = new() { FontSize = 9, Padding = new Thickness(0), Margin = new Thickness(0), MinWidth = 0 };
    internal readonly Button ScrollAfter = new() { FontSize = 9, Padding = new Thickness(0), Margin = new Thickness(0), MinWidth = 0 };
    /// <summary>
    /// The protection callback has no change notification, so it is polled every 200 ms and
    /// triggers a Refresh only when its result differs from blocked.
    /// </summary>
    private readonly DispatcherTimer protectionTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Each hover tick scrolls 8 px, so hovering an arrow moves about 200 px per second.
    /// </summary>
    private readonly DispatcherTimer hoverScroll = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Held weakly so menus the caller discards can be collected; dead entries are pruned on each
    /// Refresh.
    /// </summary>
    private readonly List<WeakReference<MenuItem>> menus = new();
    /// <summary>
    /// Null until the first ConfigureRail call, so that call always applies a layout.
    /// </summary>
    private bool? verticalLayout;
    /// <summary>
    /// -1 scrolls back, +1 forward, 0 when idle.
    /// </summary>
    private int scrollDirection;
    /// <summary>
    /// Maps source id to its button; cleared and rebuilt together with buttons.Children so the two
    /// always match.
    /// </summary>
    private readonly Dictionary<long, Button> controls = new();
    /// <summary>
    /// Non-null while a route task is in flight; this disables every button and menu and makes
    /// SelectAsync return early.
    /// </summary>
    private CancellationTokenSource? command;
    private string? activeSource;
    /// <summary>
    /// 1 while a dispatcher refresh is queued and not yet started, otherwise 0.
    /// </summary>
    private int queued;
    /// <summary>
    /// activeSource, activeConnection and activeOutput identify the route from the last Refresh; a
    /// change clears error.
    /// </summary>
    private Guid activeConnection;
    private long? activeOutput;
    private bool disposed;
    /// <summary>
    /// Message from the last failed route, appended to the label until the route identity changes.
    /// </summary>
    private string? error;
    internal IReadOnlyList<Button> SourceButtons => [.. buttons.Children.OfType<Button>()];
    /// <summary>
    /// Uses the horizontal offset whenever the layout is not vertical, including before any layout
    /// is applied.
    /// </summary>
    internal double ScrollOffset => verticalLayout == true ? scroll.VerticalOffset : scroll.HorizontalOffset;
    internal Orientation Orientation => buttons.Orientation;

    internal OutputSourcePresenter(ContentControl left, ContentControl top, ContentControl bottom, Border labelHost,
        TextBlock label, SourceTallyService service, Func<string> source, Func<bool> allowed,
        Func<string, SwitcherOutputSelection, CancellationToken, Task> route, Func<bool>? presented = null,
        Action<string>? reportError = null,
        Func<OutputSourceDisplayMode>? display = null,
        Func<string, string?>? protection = null)
    {
        this.left = left; this.top = top; this.bottom = bottom; this.labelHost = labelHost; this.label = label;
        this.service = service; this.source = source; this.allowed = allowed; this.route = route;
        this.presented = presented ?? (() => true);
        this.reportError = reportError;
        this.display = display ?? (() => OutputSourceDisplayMode.DontShowSource);
        this.protection = protection;
        // Refreshes only when the protection result changed, so an unchanged reason costs one
        // callback per tick.
        protectionTimer.Tick += (_, _) => { if (blocked != protection?.Invoke(source())) Refresh(); };
        if (protection is not null) protectionTimer.Start();
        // Starts in the vertical shape; ConfigureRail replaces these settings on the first refresh
        // that shows the rail.
        scroll = new ScrollViewer { Content = buttons,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxWidth = 92 };
        rail.Children.Add(ScrollBefore); rail.Children.Add(scroll); rail.Children.Add(ScrollAfter);
        // Hovering an arrow scrolls continuously, and clicking steps 48 px.
        ScrollBefore.MouseEnter += (_, _) => StartScrolling(-1);
        ScrollAfter.MouseEnter += (_, _) => StartScrolling(1);
        ScrollBefore.MouseLeave += (_, _) => StopScrolling();
        ScrollAfter.MouseLeave += (_, _) => StopScrolling();
        ScrollBefore.Click += (_, _) => ScrollBy(-48);
        ScrollAfter.Click += (_, _) => ScrollBy(48);
        hoverScroll.Tick += (_, _) => ScrollBy(scrollDirection * 8);
        // Stops the hover timer when the rail leaves the visual tree, since MouseLeave may not
        // fire then.
        rail.Unloaded += (_, _) => StopScrolling();
        // ScrollChanged also fires when extent or viewport size changes, so arrow state follows
        // resizes and button rebuilds.
        scroll.ScrollChanged += (_, _) => RefreshScrolling();
        service.Changed += Changed;
        Refresh();
    }

    private void Changed(object? sender, EventArgs e)
    {
        // Routing changes arrive from the asynchronous transport read loop. Coalesce them so a busy
        // switcher cannot flood WPF, and never touch UI state from the transport thread.
        if (Interlocked.Exchange(ref queued, 1) != 0 || left.Dispatcher.HasShutdownStarted) return;
        left.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before Refresh, so a change that arrives during Refresh queues
            // another pass instead of being lost.
            Interlocked.Exchange(ref queued, 0);
            if (!disposed) Refresh();
        }));
    }

    internal void Refresh()
    {
        string id = source();
        SourceTallySettings settings = service.Get(id);
        blocked = protection?.Invoke(id);
        // A newly applied protection cancels any in-flight route.
        if (blocked is not null) command?.Cancel();
        OutputSourceInfo routeInfo = service.DescribeOutput(id);
        bool visible = allowed() && presented()
            && display() != OutputSourceDisplayMode.DontShowSource
            && settings.Kind is SwitcherAssignmentKind.Output or SwitcherAssignmentKind.Program or SwitcherAssignmentKind.Preview;
        // Drop failures only for a route that changed or became unavailable. A routine tally/source
        // report for the same output must not erase a rejected select or failed dispatch.
        if (activeSource != id || activeConnection != routeInfo.ConnectionId ||
            activeOutput != routeInfo.OutputId || !allowed())
        {
            command?.Cancel();
            error = null;
        }
        activeSource = id; activeConnection = routeInfo.ConnectionId; activeOutput = routeInfo.OutputId;
        // Prunes collected menus and then updates the live ones with the same state.
        menus.RemoveAll(weak => !weak.TryGetTarget(out _));
        foreach (WeakReference<MenuItem> weak in menus)
        {
            if (weak.TryGetTarget(out MenuItem? item)) RefreshMenu(item);
        }
        labelHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // A failure shows as "label · message", for example "Out 3 · Timed out".
        label.Text = error is null ? routeInfo.Label : $"{routeInfo.Label} · {error}";
        label.ToolTip = label.Text; AutomationProperties.SetName(label, label.Text);
        left.Visibility = top.Visibility = bottom.Visibility = Visibility.Collapsed;
        // When the rail is not wanted, all hosts stay collapsed and the hover scroll is stopped.
        if (!visible || settings.Kind != SwitcherAssignmentKind.Output ||
            display() is not (OutputSourceDisplayMode.SelectSourceOnLeft or OutputSourceDisplayMode.SelectSourceOnTop or OutputSourceDisplayMode.SelectSourceOnBottom))
        {
            StopScrolling();
            return;
        }
        // Left means a vertical rail; top and bottom use a horizontal one.
        ContentControl selected = display() == OutputSourceDisplayMode.SelectSourceOnTop ? top
            : display() == OutputSourceDisplayMode.SelectSourceOnBottom ? bottom : left;
        bool vertical = display() == OutputSourceDisplayMode.SelectSourceOnLeft;
        ConfigureRail(vertical);
        // Move this rail, with its own scroll and scroll buttons, into the selected host.
        if (!ReferenceEquals(selected.Content, rail))
        {
            // The rail can be the content of only one host, so it is detached from all hosts
            // before being assigned to the new one.
            left.Content = top.Content = bottom.Content = null;
            selected.Content = rail;
        }
        selected.Visibility = Visibility.Visible;
        ImmutableArray<OutputSourceButton> routeInfoSources = routeInfo.Sources;
        long[] ids = routeInfoSources.Select(input => input.Id).ToArray();
        // The buttons are rebuilt only when the ordered id list differs. A routine tally update
        // reuses the existing buttons, which also keeps keyboard focus on them.
        if (!buttons.Children.OfType<Button>().Select(button => (long)button.Tag).SequenceEqual(ids))
        {
            buttons.Children.Clear(); controls.Clear();
            foreach (var input in routeInfo.Sources)
            {
                Button button = new() { Tag = input.Id, FontSize = 10, Height = 22, MinWidth = 24, MaxWidth = 72,
                    Padding = new Thickness(3, 0, 3, 0), Margin = new Thickness(0, 1, 0, 1),
                    HorizontalContentAlignment = HorizontalAlignment.Center };
                // Based on the button style currently in resources, so the theme's templates and
                // states are kept.
                Style selectedStyle = new(typeof(Button), button.TryFindResource(typeof(Button)) as Style);
                // Preserve native hover, active, focus and disabled behavior; highlight selection and
                // keyboard focus with a white border without changing the tally fill.
                selectedStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
                selectedStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")));
                DataTrigger selectedTrigger = new() { Binding = new Binding("Selected"), Value = true };
                selectedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.White));
                selectedStyle.Triggers.Add(selectedTrigger);
                Trigger focusedTrigger = new() { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
                focusedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.White));
                selectedStyle.Triggers.Add(focusedTrigger);
                button.Style = selectedStyle;
                // The handler reads the id from Tag at click time.
                button.Click += async (_, _) => await SelectAsync((long)button.Tag);
                buttons.Children.Add(button); controls.Add(input.Id, button);
            }
        }
        foreach (var input in routeInfo.Sources)
        {
            // Every id is present, because the buttons either matched this exact sequence or were
            // just rebuilt from it.
            Button button = controls[input.Id];
            button.DataContext = input;
            // The 1 px gap runs along the stacking direction.
            button.Margin = vertical
                ? new(0, 1, 0, 1)
                : new(1, 0, 1, 0);
            // Ellipsis only when a long label exceeds the 24-72px button width.
            if (button.Content is not TextBlock text) button.Content = text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            text.Text = input.Name;
            if (button.ToolTip is not PopupOnlyToolTip tip) button.ToolTip = tip = new PopupOnlyToolTip();
            // The second tooltip line is the protection reason when blocked, otherwise the default
            // hint.
            tip.Content = $"{input.Description}\n{blocked ?? "Route this source to the assigned output"}";
            ToolTipService.SetShowOnDisabled(button, true);
            // Dim only unavailable controls; the information ToolTip must remain available.
            button.IsEnabled = blocked is null && command is null && routeInfo.CanSelect && route is not null;
            // Program takes precedence over Preview. Others use the theme ControlBrush, falling
            // back to DimGray.
            button.Background = input.Program ? new SolidColorBrush(Color.FromRgb(128, 41, 41))
                : input.Preview ? new SolidColorBrush(Color.FromRgb(22, 91, 54))
                : button.TryFindResource("ControlBrush") as Brush ?? Brushes.DimGray;
            button.Foreground = Brushes.White;
            AutomationProperties.SetName(button, "Select output source " + input.Description + (input.Selected ? " · selected" : ""));
        }
        // Arrow state depends on the new content.
        RefreshScrolling();
    }

    private void ConfigureRail(bool vertical)
    {
        // Relayout happens only when the orientation actually changes.
        if (verticalLayout == vertical) return;
        StopScrolling();
        verticalLayout = vertical;
        buttons.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        // Hidden keeps the content scrollable with no visible bar; the arrow buttons act as the
        // scroll control.
        scroll.VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
        scroll.HorizontalScrollBarVisibility = vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        // A vertical rail is capped at 92 px wide; a horizontal one is unbounded.
        scroll.MaxWidth = vertical ? 92 : double.PositiveInfinity;
        rail.RowDefinitions.Clear(); rail.ColumnDefinitions.Clear();
        if (vertical)
        {
            // Auto, Star, Auto places the arrows at the ends, and the scroller takes the remaining
            // space.
            foreach (GridLength length in new[] { GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto })
                rail.RowDefinitions.Add(new() { Height = length });
        }
        else
        {
            foreach (GridLength length in new[] { GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto })
                rail.ColumnDefinitions.Add(new() { Width = length });
        }
        Grid.SetRow(ScrollBefore, 0); Grid.SetColumn(ScrollBefore, 0);
        Grid.SetRow(scroll, vertical ? 1 : 0); Grid.SetColumn(scroll, vertical ? 0 : 1);
        Grid.SetRow(ScrollAfter, vertical ? 2 : 0); Grid.SetColumn(ScrollAfter, vertical ? 0 : 2);
        ScrollBefore.Content = vertical ? "▲" : "◀";
        ScrollAfter.Content = vertical ? "▼" : "▶";
        ScrollBefore.Height = ScrollAfter.Height = vertical
            ? 16
            : 22;
        // NaN lets the vertical arrows size to the rail width.
        ScrollBefore.Width = ScrollAfter.Width = vertical ? double.NaN : 16;
        AutomationProperties.SetName(ScrollBefore, vertical ? "Scroll sources up" : "Scroll sources left");
        AutomationProperties.SetName(ScrollAfter, vertical ? "Scroll sources down" : "Scroll sources right");
    }

    private void RefreshScrolling()
    {
        double extent = verticalLayout == true ? scroll.ExtentHeight : scroll.ExtentWidth;
        double viewport = verticalLayout == true ? scroll.ViewportHeight : scroll.ViewportWidth;
        double offset = ScrollOffset;
        // Length is the whole rail, so arrows appear only when content cannot fit even without
        // them. A length of 0 before layout keeps them hidden.
        double length = verticalLayout == true ? rail.ActualHeight : rail.ActualWidth;
        bool overflow = length > 0 && extent > length + 1;
        ScrollBefore.Visibility = ScrollAfter.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
        // The 0.5 px tolerances absorb fractional offsets. For example, with extent 300, viewport
        // 200 and offset 100, 100 < 99.5 fails, so the forward arrow is disabled at the end.
        ScrollBefore.IsEnabled = overflow && offset > .5;
        ScrollAfter.IsEnabled = overflow && offset < extent - viewport - .5;
        // Hover scrolling stops once the arrow in its direction is disabled.
        if (scrollDirection < 0 && !ScrollBefore.IsEnabled || scrollDirection > 0 && !ScrollAfter.IsEnabled) StopScrolling();
    }

    private void StartScrolling(int direction)
    {
        // Hovering a disabled arrow does not start the timer.
        if (direction < 0 && !ScrollBefore.IsEnabled
            || direction > 0 && !ScrollAfter.IsEnabled) return;
        scrollDirection = direction;
        hoverScroll.Start();
    }
    private void StopScrolling()
    {
        hoverScroll.Stop();
        scrollDirection = 0;
    }
    private void ScrollBy(double amount)
    {
        // A tick can still arrive after disposal, so it is ignored and stops the timer.
        if (disposed) { StopScrolling(); return; }
        if (verticalLayout == true) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + amount);
        else scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset + amount);
    }

    /// <summary>
    /// Each call creates a new menu item, which is tracked weakly so later refreshes update it.
    /// </summary>
    internal MenuItem CreateSourceMenu()
    {
        MenuItem menu = new() { Header = "Select Output Source" };
        menus.Add(new(menu));
        // Refreshing on open ensures the submenu reflects the current state even if no change
        // event arrived.
        menu.SubmenuOpened += (_, _) => RefreshMenu(menu);
        RefreshMenu(menu);
        return menu;
    }

    private void RefreshMenu(MenuItem menu)
    {
        string id = source();
        SourceTallySettings settings = service.Get(id);
        OutputSourceInfo routeInfo = service.DescribeOutput(id);
        string? protectionReason = protection?.Invoke(id);
        // Unlike the buttons, the menu does not depend on the display mode, only on the assignment
        // being an Output.
        menu.IsEnabled = protectionReason is null && !disposed && allowed() && command is null
            && settings.Kind is SwitcherAssignmentKind.Output && routeInfo.CanSelect && route is not null;
        // The protection reason takes precedence, then the read-only notice for buses, then the
        // route label.
        menu.ToolTip = protectionReason ?? (settings.Kind is SwitcherAssignmentKind.Program or SwitcherAssignmentKind.Preview
            ? "Bus assignments are read-only here." : routeInfo.Label);
        ToolTipService.SetShowOnDisabled(menu, true);
        ToolTipService.SetShowOnDisabled(menu, true);
        long[] ids = routeInfo.Sources.Select(input => input.Id).ToArray();
        if (!menu.Items.OfType<MenuItem>().Select(item => (long)item.Tag).SequenceEqual(ids))
        {
            menu.Items.Clear();
            foreach (var input in routeInfo.Sources)
            {
                MenuItem item = new() { Tag = input.Id, IsCheckable = true };
                // requireSelector false lets the menu route a source while the rail is hidden.
                item.Click += async (_, _) => await SelectAsync((long)item.Tag, requireSelector: false);
                menu.Items.Add(item);
            }
        }
        for (int index = 0; index < routeInfo.Sources.Length; index++)
        {
            OutputSourceButton input = routeInfo.Sources[index];
            // Items are indexed by position, which is valid because they were just checked
            // against, or rebuilt in, the same order.
            MenuItem item = (MenuItem)menu.Items[index];
            item.Header = $"{input.Name} — {input.Description}"; item.IsChecked = input.Selected;
            item.Background = input.Program ? new SolidColorBrush(Color.FromRgb(128, 41, 41))
                : input.Preview ? new SolidColorBrush(Color.FromRgb(22, 91, 54))
                : Brushes.Transparent;
            // A resource reference keeps unhighlighted items following theme changes.
            if (input.Program || input.Preview) item.Foreground = Brushes.White;
            else item.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        }
    }

    private async Task SelectAsync(long inputId, bool requireSelector = true)
    {
        // Only one selection runs at a time.
        if (disposed || command is not null || !allowed()) return;
        string id = source();
        // Protection is rechecked at click time; the refresh shows the reason and disables the
        // controls.
        if (protection?.Invoke(id) is not null) { Refresh(); return; }
        SourceTallySettings settings = service.Get(id);
        OutputSourceInfo info = service.DescribeOutput(id);
        // Does nothing if the output is not selectable, the input is not listed, or it is already
        // the current source.
        if (settings.Kind != SwitcherAssignmentKind.Output
            || requireSelector && display() is not (OutputSourceDisplayMode.SelectSourceOnLeft or OutputSourceDisplayMode.SelectSourceOnTop or OutputSourceDisplayMode.SelectSourceOnBottom)
            || !info.CanSelect || info.OutputId is null || info.SourceId is null
            || !info.Sources.Any(input => input.Id == inputId)
            || info.SourceId == inputId || route is null) return;
        CancellationTokenSource request = new();
        // Setting command before Refresh disables every control before the await yields.
        command = request; error = null; Refresh();
        // The selection carries the current source alongside the requested input.
        try { await route(id, new(info.ConnectionId, info.OutputId.Value, info.SourceId!.Value, inputId), request.Token); }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A failure is recorded only if the request was not cancelled and the same source,
            // connection and output are still active; otherwise it would be shown against a
            // different route.
            if (!disposed && !request.IsCancellationRequested && source() == id
                && activeConnection == info.ConnectionId && activeOutput == info.OutputId)
            {
                error = ex.Message;
                reportError?.Invoke(error);
            }
        }
        finally
        {
            // Clears command only if it still refers to this request.
            if (ReferenceEquals(command, request)) command = null;
            request.Dispose();
            if (!disposed) Refresh();
        }
    }

    public void Dispose()
    {
        // The flag stops queued refreshes, hover ticks and late completions of SelectAsync from
        // touching the UI.
        disposed = true;
        protectionTimer.Stop();
        // Cancels an in-flight route so its completion does not report an error.
        service.Changed -= Changed; command?.Cancel();
        StopScrolling();
        // Detaches the rail from every host.
        left.Content = top.Content = bottom.Content = null;
        left.Visibility = top.Visibility = bottom.Visibility = labelHost.Visibility = Visibility.Collapsed;
    }
}
