/*
 * Turns a settings host into columns of square toolbar buttons, where each group button shows one
 * section of the host in a popup flyout placed to the toolbar's right. Rebuild wraps each section
 * in a collapsed Border host and gets its button from CreateGroup. Open shows only the chosen host
 * inside the shared shell, and Close hides the popup again. Hovering opens a section after a short
 * timer, while a click or an arrow key opens it at once. While the popup is open, a global input
 * hook and the owner window's events dismiss it, and Dispose removes the subscriptions made here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Media = System.Windows.Media;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Turns a settings host's top-level labelled controls into a flyout toolbar.
/// Existing controls keep their initial bindings, handlers and AutomationProperties.Name labels.
/// </summary>
public sealed class ScopeSettingsToolbar : Grid, IDisposable
{
    /// <summary>
    /// Section is the original settings element, Host is the Border that wraps it inside the flyout
    /// content, and Button is its toolbar entry.
    /// </summary>
    private sealed record Group(FrameworkElement Section, Border Host, ButtonBase Button);

    // Lays the toolbar buttons out in fixed square slots, filling each column
    // top to bottom with as many rows as the available height allows.
    private sealed class ButtonPanel : Panel
    {
        /// <summary>
        /// Each button occupies a square slot of this size in device-independent units, whatever
        /// its own size.
        /// </summary>
        private const double SlotSize = 36;

        /// <summary>
        /// Picks how many rows fit in the given height, capped by the button count and never below
        /// one. For example, a height of 100 with 5 buttons gives floor(100/36) = 2 rows, and a
        /// height of 20 still gives 1 row.
        /// </summary>
        private static int Rows(double height, int count)
        {
            // Controls can measure an infinite height in an unbounded layout
            // slot. Treat that as a single column holding every button.
            if (!double.IsFinite(height))
                return Math.Max(1, count);

            // With zero buttons the inner Max turns the count into 1, so the result is still one
            // row and later divisions never divide by zero.
            return Math.Max(1, Math.Min(Math.Max(1, count), (int)Math.Floor(height / SlotSize)));
        }

        /// <summary>
        /// Collapsed children take no slot. With 5 visible buttons and 2 rows, the panel asks for
        /// ceil(5/2) = 3 columns, which is 108 wide and 72 tall.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            UIElement[] children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
            foreach (UIElement child in children) child.Measure(new(SlotSize, SlotSize));
            int rows = Rows(availableSize.Height, children.Length);
            return new(Math.Ceiling(children.Length / (double)rows) * SlotSize, Math.Min(rows, children.Length) * SlotSize);
        }

        /// <summary>
        /// Must compute the same rows as MeasureOverride so that the arranged layout matches the
        /// measured size.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            UIElement[] children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
            int rows = Rows(finalSize.Height, children.Length);
            // Index i goes to column i / rows and row i % rows. With 2 rows, the fourth button (i
            // = 3) lands at (36, 36).
            for (int i = 0; i < children.Length; i++)
                children[i].Arrange(new(i / rows * SlotSize, i % rows * SlotSize, SlotSize, SlotSize));
            return finalSize;
        }
    }

    /// <summary>
    /// Caches the groups built for each settings root. When the same root comes back, its hosts and
    /// buttons are reused rather than wrapped a second time.
    /// </summary>
    private readonly Dictionary<FrameworkElement, List<Group>> groupsByRoot = new();
    private readonly ButtonPanel buttons = new();
    // Feature-specific actions that are not already labelled controls inside a
    // ScopeSettingsGroup. They appear as ordinary toolbar entries after the
    // flyout-backed settings groups, instead of being stranded outside the hosts.
    private readonly List<ButtonBase> additionalButtons = new();
    /// <summary>
    /// Flyout body. It holds either the options element or a lone group host, and it is reached
    /// through scroll and shell.
    /// </summary>
    private readonly ContentControl content = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ScrollViewer scroll;
    private readonly Border shell;
    private readonly Popup popup;
    private readonly DispatcherTimer hoverTimer;
    private readonly FrameworkElement options;
    private readonly string fallbackTitle;
    private readonly ContentControl? dynamicOptions;
    private readonly DependencyPropertyDescriptor? contentDescriptor;
    /// <summary>
    /// Records every Visibility and IsEnabled watcher added by ObserveAvailability so that Dispose
    /// can remove each one.
    /// </summary>
    private readonly List<(DependencyPropertyDescriptor Descriptor, FrameworkElement Element, EventHandler Handler)> availabilitySubscriptions = new();
    private List<Group> groups = new();
    /// <summary>
    /// active is the group whose flyout is showing. pending is the group that is waiting for the
    /// hover timer.
    /// </summary>
    private Group? active, pending;
    private Window? owner;
    private bool disposed, rebuilding;

    internal Panel Buttons => buttons;
    internal Popup Flyout => popup;
    public UIElement FlyoutContent => shell;
    /// <summary>
    /// Lets hosts coordinate adjacent settings affordances for the whole flyout lifetime.
    /// </summary>
    public event EventHandler? FlyoutOpened;
    public event EventHandler? FlyoutClosed;

    /// <summary>
    /// fallbackTitle names untitled sections and any run of untitled siblings.
    /// </summary>
    public ScopeSettingsToolbar(FrameworkElement options, string fallbackTitle = "Display")
    {
        this.options = options;
        this.fallbackTitle = fallbackTitle;
        // Continue lets Tab move through the buttons and then on past the toolbar.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Continue);
        scroll = new(){Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        shell = new(){Child=scroll,Width=400,Padding=new(12),CornerRadius=new(5),BorderThickness=new(1)};
        shell.SetResourceReference(BackgroundProperty, "PanelBrush"); shell.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        // Placed to the right of the toolbar. StaysOpen is true, so dismissal is handled by this
        // class instead of by the popup.
        popup = new(){Child=shell,Placement=PlacementMode.Right,StaysOpen=true,AllowsTransparency=true,PopupAnimation=PopupAnimation.Fade};
        Children.Add(buttons); Children.Add(popup);
        // A 220 ms delay at Input priority stops a pointer passing over the buttons from opening
        // each flyout in turn.
        hoverTimer = new(DispatcherPriority.Input, Dispatcher){Interval=TimeSpan.FromMilliseconds(220)};
        hoverTimer.Tick += HoverTimer_Tick;
        // The global dismissal hook exists only while the popup is open, because Closed removes it
        // again.
        popup.Opened += (_,_) => { AttachDismissal(); FlyoutOpened?.Invoke(this, EventArgs.Empty); };
        popup.Closed += (_,_) => { DetachDismissal(); FlyoutClosed?.Invoke(this, EventArgs.Empty); };
        Loaded += Toolbar_Loaded; Unloaded += Toolbar_Unloaded;
        // Hiding the toolbar also hides any open flyout.
        IsVisibleChanged += (_,_) => { if (!IsVisible) Close(); };
        dynamicOptions = options as ContentControl;
        // An Expander is a ContentControl too, but it is treated as one fixed section. Only other
        // content controls are watched for their Content being replaced.
        if (dynamicOptions is not null && options is not Expander)
        {
            // The handler stays registered until Dispose removes it.
            contentDescriptor = DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, dynamicOptions.GetType());
            contentDescriptor.AddValueChanged(dynamicOptions, OptionsContentChanged);
        }
        Rebuild();
    }

    public void AddButton(ButtonBase button)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A repeated call with the same button is ignored, so it is neither listed nor wired
        // twice.
        if (additionalButtons.Contains(button))
            return;

        additionalButtons.Add(button);
        buttons.Children.Add(button);
        // Pressing an extra action dismisses any open flyout.
        button.Click += (_,_) => Close();
        // Rebuild may have collapsed the toolbar when it had no root and no extra buttons.
        Visibility = Visibility.Visible;
    }

    private void Rebuild()
    {
        // Replacing the dynamic content below raises OptionsContentChanged
        // again; the guard keeps that from re-entering the rebuild.
        if (rebuilding)
            return;

        rebuilding = true;
        try
        {
            // The flyout is closed first, because the hosts and buttons it refers to are about to
            // be rebuilt.
            Close();
            // Group buttons are added back at the end, and extra buttons are always added after
            // them.
            buttons.Children.Clear();
            // For a dynamic host the section is its current Content. Otherwise it is the options
            // element itself.
            FrameworkElement? section = dynamicOptions is not null && options is not Expander
                ? dynamicOptions.Content as FrameworkElement
                : options;
            // A dynamic root that is already wrapped in one of this toolbar's
            // hosts maps back to the root it was built from, so its groups are
            // reused instead of being wrapped again.
            if (section is Border previousHost)
            {
                // If no cached group owns this Border, Key is null and the section stays the
                // Border.
                var ownerEntry = groupsByRoot.FirstOrDefault(entry => entry.Value.Any(group => ReferenceEquals(group.Host, previousHost)));
                section = ownerEntry.Key ?? section;
            }

            if (section is null)
            {
                // Without a settings root only the feature-owned actions remain.
                groups = new();
                foreach (var button in additionalButtons)
                    buttons.Children.Add(button);
                Visibility = additionalButtons.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                return;
            }

            Visibility = Visibility.Visible;
            // On a miss the out variable is null, and it is replaced on the next line.
            if (!groupsByRoot.TryGetValue(section, out groups!))
            {
                groups = new();
                // Only an untitled Panel is split into several groups. A titled panel or any other
                // element becomes a single group.
                if (section is Panel panel && ScopeSettingsGroup.GetTitle(section) is null)
                {
                    var children = panel.Children.OfType<FrameworkElement>().ToArray();
                    // The children are detached first so each can be re-parented into a group host
                    // or into a run's StackPanel.
                    panel.Children.Clear();
                    StackPanel? loose = null;
                    foreach (var child in children)
                    {
                        // An element that already carries its own title is its
                        // own group (or an Expander): it ends any pending run
                        // of untitled elements.
                        if (ScopeSettingsGroup.GetTitle(child) is not null || child is Expander)
                        {
                            loose = null;
                            var group = CreateGroup(child); groups.Add(group); panel.Children.Add(group.Host); continue;
                        }
                        // Consecutive untitled siblings share one group titled
                        // with the fallback title.
                        if (loose is null)
                        {
                            loose = new StackPanel();
                            ScopeSettingsGroup.SetTitle(loose, fallbackTitle);
                            // The whole run of untitled siblings is gathered before the group is
                            // built, so its availability is judged and watched with its children.
                            foreach (var next in children.SkipWhile(c => !ReferenceEquals(c, child)).TakeWhile(c => ScopeSettingsGroup.GetTitle(c) is null && c is not Expander))
                                loose.Children.Add(next);
                            var looseGroup = CreateGroup(loose); groups.Add(looseGroup); panel.Children.Add(looseGroup.Host);
                        }
                        // Members of the run were already moved in when the StackPanel was
                        // created, so this check keeps them from being added twice.
                        if (!loose.Children.Contains(child)) loose.Children.Add(child);
                    }
                }
                else
                {
                    // Clearing Content detaches the section before CreateGroup makes it the child
                    // of a Border. Setting the host afterwards raises OptionsContentChanged, which
                    // the rebuilding flag ignores.
                    if (dynamicOptions is not null && options is not Expander)
                        dynamicOptions.Content = null;
                    var group = CreateGroup(section); groups.Add(group);
                    // A dynamic host shows the wrapper as its own content. A static root's wrapper
                    // goes straight into the flyout body.
                    if (dynamicOptions is not null && options is not Expander) dynamicOptions.Content = group.Host; else content.Content = group.Host;
                }
                groupsByRoot[section] = groups;
            }
            // In the other cases the flyout body shows the options element, which now contains the
            // group hosts.
            if (content.Content is null) content.Content = options;
            foreach (var group in groups) buttons.Children.Add(group.Button);
            foreach (var button in additionalButtons)
                buttons.Children.Add(button);
        }
        finally
        {
            // Cleared in finally so that an exception does not leave every later rebuild blocked.
            rebuilding = false;
        }
    }

    /// <summary>
    /// Builds the wrapper and the toolbar button for one section, then wires hover, click, key and
    /// visibility behaviour to that group.
    /// </summary>
    private Group CreateGroup(FrameworkElement section)
    {
        // The title comes from the group title, then the automation name, then the fallback title.
        var requestedTitle = ScopeSettingsGroup.GetTitle(section) ?? AutomationProperties.GetName(section);
        string title = string.IsNullOrWhiteSpace(requestedTitle) ? fallbackTitle : requestedTitle;
        if (section is Expander expander)
            expander.IsExpanded = true; // retain keyboard-reachable disclosure affordances
        Border wrapper = new() { Child = section, Visibility = Visibility.Collapsed };
        var activeToggle = ScopeSettingsGroup.GetToggle(section);
        // A section without a toggle always has a flyout. A toggled section has one only if it
        // asks for it.
        bool hasFlyout = activeToggle is null || ScopeSettingsGroup.GetHasFlyout(section);
        // A toggle without a flyout is described by its own text when it has one.
        var generatedTooltip = !hasFlyout && activeToggle!.Content is string toggleTooltip
            ? toggleTooltip
            : title;
        // For a titled toggle group with a flyout, "Zebras" becomes "Zebras · Click to toggle;
        // hover for settings". A toggle without a flyout whose text is "Grid" becomes "Grid ·
        // Click to toggle".
        var tooltip = generatedTooltip + (activeToggle is null
            ? ""
            : hasFlyout ? " · Click to toggle; hover for settings" : " · Click to toggle");
        ButtonBase b;
        if (activeToggle is not null)
        {
            ToggleButton toggleButton = new();
            toggleButton.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
            // Two-way keeps the toolbar button and the original toggle in step.
            toggleButton.SetBinding(
                ToggleButton.IsCheckedProperty,
                new Binding(nameof(ToggleButton.IsChecked))
                {
                    Source = activeToggle,
                    Mode = BindingMode.TwoWay
                });
            b = toggleButton;
        }
        else b = new Button();
        b.Width = b.Height = 30; b.Margin = new(3); b.Padding = new(5); b.ToolTip = tooltip;
        ToolTipService.SetInitialShowDelay(b, 450);
        // Screen readers get the tooltip's first part without the usage hint.
        AutomationProperties.SetName(b, generatedTooltip);
        var iconKey = IconResource(title);
        // A toggle without a flyout whose content is an Image keeps that image. Every other button
        // gets an icon chosen by its title.
        if (hasFlyout || activeToggle is not { Content: Image toggleIcon })
        {
            // This comparison is case-sensitive, unlike the lower-cased lookups used for the other
            // titles.
            if (title == "LUT comparison")
                b.Content = ScopeToolbarIcons.CreateLineIcon(b, "M 2,1 H 18 V 13 H 2 Z M 10,1 V 13", null);
            else if (iconKey is not null)
            {
                Image icon = new(){Width=16,Height=16,VerticalAlignment=VerticalAlignment.Center};
                icon.SetResourceReference(Image.SourceProperty, iconKey);
                b.Content = icon;
            }
            else
                b.Content = new TextBlock { Text = Icon(title), FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16 };
        }
        else
        {
            // A toggle without a flyout that shows an image keeps that image
            // on the toolbar button.
            b.Content = new Image { Source = toggleIcon.Source, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        }
        // The button is disabled whenever the section is disabled, and Open refuses disabled
        // buttons.
        b.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled)) { Source = section });
        Group group = new(section, wrapper, b);
        ObserveAvailability(group);
        // Entering a button without a flyout closes any other flyout. Otherwise the hover timer
        // restarts for this group.
        b.MouseEnter += (_,_) => {
            if (!hasFlyout) { Close(); return; }
            pending = group; hoverTimer.Stop(); hoverTimer.Start(); };
        // Leaving before the timer fires cancels the open, but only when this group is still the
        // pending one.
        b.MouseLeave += (_,_) => { if (pending == group) { pending = null; hoverTimer.Stop(); } };
        b.Click += (_,_) => {
            if (!hasFlyout) { Close(); return; }
            // A toggle group reveals its settings only when switched on.
            if (activeToggle is null || b is ToggleButton { IsChecked: true } && ScopeSettingsGroup.ShouldRevealOnEnable(section))
                Open(group, focus: true);
        };
        // Left or Down with no modifiers opens the flyout and moves focus into it.
        b.PreviewKeyDown += (_,e) => { if (hasFlyout && e.Key is Key.Left or Key.Down && Keyboard.Modifiers is ModifierKeys.None) { Open(group, true); e.Handled = true; } };
        // If the active group's button disappears, its flyout closes.
        b.IsVisibleChanged += (_,_) => { if (active == group && !b.IsVisible) Close(); };
        return group;
    }

    /// <summary>
    /// Gives the children that the availability checks walk: a panel's children, or the single
    /// element child of a decorator or content control.
    /// </summary>
    private static IEnumerable<FrameworkElement> SettingsChildren(FrameworkElement element) => element switch
    {
        Panel panel => panel.Children.OfType<FrameworkElement>(),
        Decorator { Child: FrameworkElement child } => new[] { child },
        ContentControl { Content: FrameworkElement child } => new[] { child },
        _ => Array.Empty<FrameworkElement>()
    };

    private static bool IsSettingControl(FrameworkElement element) =>
        element is ButtonBase or System.Windows.Controls.Primitives.Selector or TextBoxBase or System.Windows.Controls.Primitives.RangeBase;

    /// <summary>
    /// This is true when the element is visible and enabled and either is a setting control itself
    /// or contains one that qualifies. For example, a panel with a collapsed slider and a visible
    /// check box passes because of the check box.
    /// </summary>
    private static bool HasApplicableSettings(FrameworkElement element)
    {
        if (element.Visibility != Visibility.Visible || !element.IsEnabled) return false;
        return IsSettingControl(element) || SettingsChildren(element).Any(HasApplicableSettings);
    }

    private void ObserveAvailability(Group group)
    {
        // Collapses the button when nothing in its section can be used, and drops any hover or
        // open flyout that belongs to it.
        void update() {
            group.Button.Visibility = HasApplicableSettings(group.Section) ? Visibility.Visible : Visibility.Collapsed;
            if (group.Button.Visibility != Visibility.Visible)
            {
                if (pending == group) { pending = null; hoverTimer.Stop(); }
                if (active == group) Close();
            }
        }
        EventHandler changed = (_,_) => update();
        // Watches every element down to the setting controls, but not inside them, so that
        // showing, hiding, enabling or disabling any of them re-runs the check.
        void subscribe(FrameworkElement element) {
            foreach (var property in new[] { UIElement.VisibilityProperty, UIElement.IsEnabledProperty })
            {
                var descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType());
                descriptor.AddValueChanged(element, changed);
                availabilitySubscriptions.Add((descriptor, element, changed));
            }
            if (IsSettingControl(element)) return;
            foreach (var child in SettingsChildren(element)) subscribe(child);
        }
        subscribe(group.Section);
        // Runs once straight away so the button starts in the right state.
        update();
    }

    /// <summary>
    /// Maps a lower-cased title to an image resource key. A null result makes CreateGroup use a
    /// font glyph instead.
    /// </summary>
    private static string? IconResource(string title) => title.ToLowerInvariant() switch
    {
        "color clusters"             => "tool-color-sampler-small",
        "tools"                      => "tool-wrench-small",
        "auto-select"                => "tool-select-magic-wand-small",
        "faces"                      => "users-man-woman-filled-small",
        "display"                    => "tv-small",
        "focus" or "focus assist"    => "tool-sharpen-filled-small",
        "false color" or "source 3d lut" => "color-replacer-small",
        "exposure zebras" or "zebras" => "hatches-small",
        "trace"                      => "activity-monitor-small",
        "reference levels"           => "tool-ruler-small",
        "reference"                  => "tool-ruler-square-filled-small",
        "presets" or "guides"        => "gridlines2-small",
        "targets"                    => "tool-ruler-filled-small",
        "assessment"                 => "badge-ok-filled-small",
        "limits"                     => "protection-warning-filled-small",
        "meters" or "loudness targets" => "audio-levels-small",
        "phase"                      => "draw-circle-small",
        "surround"                   => "sound-source-filled-small",
        "rta"                        => "music-filled-small",
        "spectrum"                   => "sound-graph-small",
        "test detection"             => "chart-line-2d-small",
        "tonal split"                => "gradient-vertical-small",
        "native pixel" or "measurement source" => "tool-color-sampler-small",
        "hdr reference"              => "image-brightness-small",
        "camera and graphics"        => "type-image-color-small",
        _ => null
    };

    /// <summary>
    /// Gives the glyph text for a lower-cased title, with a default glyph for any other title.
    /// </summary>
    private static string Icon(string title) => title.ToLowerInvariant() switch
    {
        "display"                => "\uE7F4",
        "exposure zebras" or "zebras" => "\uE793",
        "focus assist"           => "\uE71E",
        "history" or "captions" or "timecode" => "\uE8F2",
        "source 3d lut" or "false color" => "\uE790",
        "trace"                  => "\uE9D9",
        "targets" or "guides" or "reference levels" or "reference" => "\uE809",
        "performance"            => "\uE945",
        "meters" or "loudness targets" or "peak measurement" => "\uE9E9",
        "surround" or "phase"    => "\uE8B9",
        "spectrum" or "rta"      => "\uE9D2",
        "limits" or "assessment" => "\uE9D5",
        "tonal split"            => "\uE7A6",
        "measurement source"     => "\uE9CE",
        "hdr reference"          => "\uE706",
        "native pixel"           => "\uE71B",
        "speech announcements"   => "\uE767",
        "camera and graphics"    => "\uE714",
        "test detection"         => "\uE9D9",
        _ => "\uE713"
    };

    private void HoverTimer_Tick(object? sender, EventArgs e)
    {
        // The pending group is cleared before opening, and it is skipped if its button has since
        // become hidden.
        hoverTimer.Stop(); var group = pending; pending = null;
        if (group != null && group.Button.IsVisible) Open(group, false);
    }

    private void Open(Group group, bool focus)
    {
        // Does nothing after Dispose, while the toolbar is hidden, or when the button is disabled
        // or collapsed.
        if (disposed || !IsVisible || !group.Button.IsEnabled || group.Button.Visibility != Visibility.Visible) return;
        hoverTimer.Stop(); pending = null;
        // Stays in keyboard mode when focus was asked for or is already inside the flyout, for
        // example when moving from one group to another.
        bool keyboard = focus || shell.IsKeyboardFocusWithin;
        if (keyboard) group.Button.Focus();
        active = group;
        if (group.Section is Expander expander)
            expander.IsExpanded = true;
        // All hosts share one container, and only the chosen section is made visible.
        foreach (var item in groups) item.Host.Visibility = item == group ? Visibility.Visible : Visibility.Collapsed;
        popup.PlacementTarget = this;
        // Lines the top of the flyout up with the button that opened it.
        popup.VerticalOffset = group.Button.TranslatePoint(new(), this).Y;
        // The height is the owner window height minus 40, capped at 700 and floored at 100. A
        // 500-tall window gives 460, and a 120-tall one gives 100.
        shell.MaxHeight = Math.Max(100, Math.Min(700, (owner?.ActualHeight ?? SystemParameters.WorkArea.Height) - 40));
        shell.Width = Math.Min(400, SystemParameters.WorkArea.Width - 24);
        // Each group opens scrolled to its top.
        popup.IsOpen = true; scroll.ScrollToTop();
        // Focus moves to the first focusable element inside the flyout.
        if (keyboard) shell.MoveFocus(new(FocusNavigationDirection.First));
    }

    public void Close()
    {
        // The hover state is cleared too, so a timer tick after closing cannot reopen the flyout.
        hoverTimer.Stop(); pending = null; popup.IsOpen = false; active = null;
    }

    /// <summary>
    /// The owner is used for the height limit and for the window events that dismiss the flyout.
    /// </summary>
    private void Toolbar_Loaded(object _, RoutedEventArgs e) => owner = Window.GetWindow(this);

    /// <summary>
    /// Unloading removes the global input hook and forgets the window.
    /// </summary>
    private void Toolbar_Unloaded(object _, RoutedEventArgs e) { Close(); DetachDismissal(); owner = null; }

    private void OptionsContentChanged(object? _, EventArgs e) => Rebuild();

    private void AttachDismissal()
    {
        // Removing before adding keeps the handler from being added twice.
        InputManager.Current.PostProcessInput -= Input_PostProcess;
        InputManager.Current.PostProcessInput += Input_PostProcess;
        if (owner is null) return;
        owner.Deactivated += Owner_Changed;
        owner.LocationChanged += Owner_Changed;
        owner.StateChanged += Owner_Changed;
    }

    private void DetachDismissal()
    {
        InputManager.Current.PostProcessInput -= Input_PostProcess;
        if (owner is null) return;
        owner.Deactivated -= Owner_Changed;
        owner.LocationChanged -= Owner_Changed;
        owner.StateChanged -= Owner_Changed;
    }
    /// <summary>
    /// Deactivating, moving or resizing the window closes the flyout.
    /// </summary>
    private void Owner_Changed(object? _, EventArgs e) => Close();
    private void Input_PostProcess(object? _, ProcessInputEventArgs e)
    {
        if (!popup.IsOpen) return;
        var input = e.StagingItem.Input;
        // An unhandled Escape closes the flyout. Focus goes back to the active button only if it
        // was inside the flyout, and the key is then marked handled.
        if (input is KeyEventArgs { RoutedEvent: var r, Key: Key.Escape, Handled: false } key && r == Keyboard.KeyDownEvent)
        {
            var button = active?.Button;
            bool restore = shell.IsKeyboardFocusWithin;
            Close();
            if (restore) button?.Focus();
            key.Handled = true;
            return;
        }

        // Keyboard-focus changes arrive from WPF's global input source; watching
        // them here closes the popup when focus leaves this toolbar entirely.
        if (input is KeyboardFocusChangedEventArgs { RoutedEvent: var focusEvent } focus && focusEvent == Keyboard.GotKeyboardFocusEvent && !Contains(focus.NewFocus as DependencyObject)) Close();
        else if (input is MouseButtonEventArgs { RoutedEvent: var mouseEvent } mouse && mouseEvent == Mouse.PreviewMouseDownEvent && !Contains(mouse.OriginalSource as DependencyObject)) Close();
    }
    /// <summary>
    /// Walks up every parent link until it reaches the toolbar or its shell. The visited set stops
    /// loops, because several links can lead to the same ancestor.
    /// </summary>
    private bool Contains(DependencyObject? element)
    {
        HashSet<DependencyObject> visited = new();
        var ancestors = new Stack<DependencyObject>();
        if (element is not null) ancestors.Push(element);
        while (ancestors.TryPop(out var current))
        {
            if (!visited.Add(current)) continue;
            if (current == this || current == shell) return true;
            // VisualTreeHelper.GetParent is only asked about Visual and Visual3D objects, the
            // types it accepts.
            if (current is Media.Visual or Media.Media3D.Visual3D) Push(Media.VisualTreeHelper.GetParent(current));
            Push(LogicalTreeHelper.GetParent(current));
            if (current is FrameworkElement fe) { Push(fe.Parent); Push(fe.TemplatedParent); }
            if (current is FrameworkContentElement fce) Push(fce.Parent);
            // Jumping from a popup to its placement target lets elements in nested popups count as
            // inside when that target lies in the flyout.
            if (current is Popup popup) Push(popup.PlacementTarget);
        }
        return false;
        void Push(DependencyObject? parent) { if (parent != null) ancestors.Push(parent); }
    }

    /// <summary>
    /// A second call does nothing. The first closes the flyout, removes the input and window hooks,
    /// and removes all property watchers.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Close();
        DetachDismissal();
        foreach (var (descriptor, element, handler) in availabilitySubscriptions)
            descriptor.RemoveValueChanged(element, handler);
        availabilitySubscriptions.Clear();
        // dynamicOptions is set whenever contentDescriptor is set, so the null-forgiving operator
        // holds here.
        contentDescriptor?.RemoveValueChanged(dynamicOptions!, OptionsContentChanged);
        Loaded -= Toolbar_Loaded;
        Unloaded -= Toolbar_Unloaded;
    }
}
