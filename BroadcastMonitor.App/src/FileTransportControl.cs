/*
 * Builds a media-style transport bar for one file input route and keeps it in step with the
 * route's playback state. The constructor wires buttons and a position slider to the route's
 * IVideoPlayback, then picks a compact one-line layout or a stacked popup layout. Update pulls
 * PlaybackState and pushes it into the icon, slider, loop toggle and time readouts, both at
 * construction and every 100 ms while the control is loaded. The flags released, updating and
 * dragging decide when slider movement should become a Seek. StopDisplaying freezes the control,
 * and ReleaseAsync does that before disposing the route.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal sealed class FileTransportControl : UserControl
{
    private static readonly Geometry PlayIcon = Geometry.Parse("M 3,1 L 14,8 L 3,15 Z"), PauseIcon = Geometry.Parse("M 3,1 H 6 V 15 H 3 Z M 10,1 H 13 V 15 H 10 Z");
    private readonly InputRoute? route;
    private readonly IVideoPlayback? playback;
    private readonly Slider position;
    private readonly TextBlock readout, status;
    private TextBlock? durationReadout;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly Button play;
    private readonly ToggleButton loop;
    private readonly Path playIcon = new() { Width = 14, Height = 14, Stretch = Stretch.Uniform };
    /// <summary>
    /// released blocks seeks and timer restarts after StopDisplaying; updating marks slider changes
    /// made by Update so they are not echoed back as seeks; dragging is true while the slider thumb
    /// is held.
    /// </summary>
    private bool released, updating, dragging;
    public event EventHandler? RemoveRequested;

    /// <summary>
    /// Playback transport for a file route.
    /// </summary>
    public FileTransportControl(string name, InputRoute? route, bool showRemove = true, bool compact = false, bool showSourceName = true)
    {
        this.route = route;
        playback = route?.Playback;

        // The controller gets a provider that yields null once this control is released, plus a
        // predicate reporting whether keyboard focus is inside this control.
        new PlaybackShortcutController(
            this,
            () => released ? null : playback,
            () => IsKeyboardFocusWithin);

        var sourceName = new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, Visibility = showSourceName ? Visibility.Visible : Visibility.Collapsed, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = name };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // The "Pause" label is provisional, because the final Update call in the constructor sets
        // the real icon and label from the playback state.
        ConfigureButton(play = new Button(), playIcon, "Pause");
        // The playback! handlers are reachable only when playback exists, because both layouts
        // collapse or disable the button panel when it is null. Update runs right away so the icon
        // flips without waiting for the next timer tick.
        play.Click += (_, _) => { if (playback!.PlaybackState.IsPlaying) playback.Pause(); else playback.Play(); Update(); };
        var stop = new Button();
        ConfigureButton(stop, new Path { Data = Geometry.Parse("M 2,2 H 14 V 14 H 2 Z") }, "Stop");
        stop.Click += (_, _) => playback!.StopPlayback();
        var restart = new Button();
        ConfigureButton(restart, new Path { Data = Geometry.Parse("M 1,1 H 3 V 15 H 1 Z M 14,1 L 4,8 L 14,15 Z") }, "Restart");
        restart.Click += (_, _) => { playback!.Seek(TimeSpan.Zero); playback.Play(); };
        var loopIcon = new Image { Width = 14, Height = 14, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        loopIcon.SetResourceReference(Image.SourceProperty, "action-repeat-small");
        loop = new ToggleButton { Content = loopIcon };
        ConfigureTransportButton(loop);
        // The size set in ConfigureTransportButton is a local value, so it outranks anything the
        // resource style sets.
        loop.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarToggleButtonStyle");
        loop.Click += (_, _) => { playback!.SetLooping(loop.IsChecked == true); Update(); };
        AutomationProperties.SetName(loop, "Loop playback");
        buttons.Children.Add(play);
        buttons.Children.Add(stop);
        buttons.Children.Add(restart);
        var back = new Button();
        var forward = new Button();
        ConfigureButton(back, new Path { Data = Geometry.Parse("M 14,1 L 7,8 L 14,15 Z M 7,1 L 0,8 L 7,15 Z") }, "Skip back 5 seconds (Alt+Left)");
        ConfigureButton(forward, new Path { Data = Geometry.Parse("M 0,1 L 7,8 L 0,15 Z M 7,1 L 14,8 L 7,15 Z") }, "Skip forward 5 seconds (Alt+Right)");
        back.Click += (_, _) => { PlaybackCommands.Execute(playback!, PlaybackCommand.Back, false); Update(); };
        forward.Click += (_, _) => { PlaybackCommands.Execute(playback!, PlaybackCommand.Forward, false); Update(); };
        buttons.Children.Add(back);
        buttons.Children.Add(forward);
        buttons.Children.Add(loop);

        position = new Slider { Minimum = 0, IsMoveToPointEnabled = true, Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        readout = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 0, 0) };
        status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        base.Content = compact ? CreateCompactLayout(buttons, sourceName) : CreatePopupLayout(buttons, sourceName, showRemove);

        SliderDefaultReset.Configure(position);
        position.SetValue(AutomationProperties.NameProperty, "Playback position");
        position.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => dragging = true));
        // A drag produces a single seek when the thumb is released, unless the drag was canceled.
        position.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, e) => { dragging = false; if (!released && !e.Canceled) playback?.Seek(TimeSpan.FromSeconds(position.Value)); }));
        // This handles clicks and keyboard changes. Values written by Update (updating) and
        // intermediate values during a drag (dragging) are ignored here, so a timer tick never
        // seeks back to the position it just read.
        position.ValueChanged += (_, _) => { if (!released && !updating && !dragging) playback?.Seek(TimeSpan.FromSeconds(position.Value)); };
        // Loaded can fire again after Unloaded, which restarts the timer. A released control or
        // one with no route never starts it.
        Loaded += (_, _) => { if (!released && route is not null) { Update(); timer.Start(); } };
        timer.Tick += (_, _) => Update();
        Unloaded += (_, _) => timer.Stop();
        Update();
    }

    private DockPanel CreateCompactLayout(StackPanel buttons, TextBlock sourceName)
    {
        var host = new DockPanel { Margin = new Thickness(6, 3, 8, 3) };
        // This also covers the loop ToggleButton, shrinking all six buttons from the 48x44
        // transport size to 32x28.
        foreach (var button in buttons.Children.OfType<ButtonBase>())
        {
            button.Width = button.MinWidth = 32;
            button.Height = button.MinHeight = 28;
            button.Padding = new Thickness(5);
        }
        buttons.IsEnabled = playback is not null;
        sourceName.MaxWidth = 210;
        sourceName.Margin = new Thickness(6, 0, 8, 0);
        sourceName.FontSize = 12;
        status.Margin = readout.Margin = new Thickness(0, 0, 8, 0);
        readout.VerticalAlignment = status.VerticalAlignment = VerticalAlignment.Center;
        readout.ToolTip = "Current time";
        status.FontSize = 12;
        status.MaxWidth = 180;
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        // The status text is trimmed to 180 px, so its tooltip is bound to its own Text to keep
        // the whole message readable.
        status.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = status });
        foreach (System.Windows.UIElement element in new System.Windows.UIElement[] { buttons, sourceName, status, readout }) host.Children.Add(element);
        durationReadout = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Total duration" };
        // Because DockPanel fills its last child, the slider added after this right-docked readout
        // takes all remaining width. The earlier children dock left by default.
        DockPanel.SetDock(durationReadout, Dock.Right);
        host.Children.Add(durationReadout);
        position.Margin = new Thickness(0);
        // The slider starts disabled. Update enables it only when a playback has a positive
        // duration, and it returns early when there is no playback.
        position.IsEnabled = false;
        host.Children.Add(position);
        return host;
    }

    private StackPanel CreatePopupLayout(StackPanel buttons, TextBlock sourceName, bool showRemove)
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (showRemove)
        {
            var remove = new Button();
            ConfigureButton(remove, new Path { Data = Geometry.Parse("M 2,7 H 14 V 9 H 2 Z") }, "Remove this file source");
            // The control disables itself before raising the event, so no more clicks reach the
            // playback while the owner removes the source.
            remove.Click += (_, _) => { IsEnabled = false; RemoveRequested?.Invoke(this, EventArgs.Empty); };
            DockPanel.SetDock(remove, Dock.Right);
            header.Children.Add(remove);
        }
        header.Children.Add(sourceName);
        panel.Children.Add(header);

        var transport = new Grid();
        transport.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        transport.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        transport.Children.Add(buttons);
        Grid.SetRow(position, 1);
        transport.Children.Add(position);
        panel.Children.Add(transport);

        panel.Children.Add(readout);
        // The transport grid holds the buttons, so collapsing it keeps the null-forgiving click
        // handlers unreachable.
        if (playback is null) transport.Visibility = readout.Visibility = Visibility.Collapsed;
        panel.Children.Add(status);
        return panel;
    }

    private static void ConfigureTransportButton(ButtonBase button)
    {
        button.Width = button.MinWidth = 48;
        button.Height = button.MinHeight = 44;
        button.Padding = new Thickness(7);
        button.Margin = new Thickness(0, 0, 3, 0);
    }

    private static void ConfigureButton(Button button, Path icon, string label)
    {
        ConfigureTransportButton(button);
        icon.Width = icon.Height = 14;
        icon.Stretch = Stretch.Uniform;
        icon.SetResourceReference(Shape.FillProperty, "TextBrush");
        button.Content = icon;
        button.ToolTip = label;
        AutomationProperties.SetName(button, label);
    }

    private void Update()
    {
        // The status line appears only when the route reports Faulted, and it shows the route's
        // own message.
        bool missing = route?.Status.State == VideoInputState.Faulted;
        status.Text = missing ? route!.Status.Message : ""; status.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        if (playback is null) { playIcon.Data = PlayIcon; play.ToolTip = "Play"; AutomationProperties.SetName(play, "Play"); return; }
        var state = playback.PlaybackState;
        loop.IsChecked = state.IsLooping;
        loop.ToolTip = state.IsLooping ? "Disable looping playback" : "Enable looping playback";
        updating = true;
        // A floor of 1 keeps the slider range non-empty. For example, a duration of 0 gives a
        // maximum of 1 with the slider disabled, while 90.5 s gives a maximum of 90.5.
        position.Maximum = Math.Max(1, state.Duration.TotalSeconds);
        position.IsEnabled = state.Duration > TimeSpan.Zero;

        // A pending seek target is shown in place of the reported position, so after a seek to 30
        // s while still at 12 s the slider and readout show 30 s. When the route is faulted, the
        // target is ignored and the last real position is shown.
        TimeSpan shown = missing ? state.Position : state.SeekTarget ?? state.Position;
        // During a drag the thumb is left where the user holds it, while the readout below still
        // tracks playback.
        if (!dragging) position.Value = shown.TotalSeconds;
        updating = false;
        if (durationReadout is null)
        {
            // The custom hh format shows only the hours component, so 1:02:05 reads "01:02:05" and
            // whole days are not shown.
            readout.Text = $"{shown:hh\\:mm\\:ss} / {state.Duration:hh\\:mm\\:ss}";
        }
        else
        {
            readout.Text = $"{shown:hh\\:mm\\:ss}";
            durationReadout.Text = $"{state.Duration:hh\\:mm\\:ss}";
        }
        playIcon.Data = state.IsPlaying ? PauseIcon : PlayIcon;
        string label = state.IsPlaying ? "Pause" : "Play"; play.ToolTip = label; AutomationProperties.SetName(play, label);
    }
    /// <summary>
    /// Stops updating this file's transport and disables it.
    /// </summary>
    internal void StopDisplaying()
    {
        released = true;
        timer.Stop();
        IsEnabled = false;
    }
    /// <summary>
    /// This requires a non-null route. StopDisplaying runs first so the timer and slider stop
    /// touching the playback before the route is disposed.
    /// </summary>
    public async ValueTask ReleaseAsync()
    {
        StopDisplaying();
        await route!.DisposeAsync();
    }
}
