/*
 * Turns a ComboBox of VideoInputDescriptor items into a picker whose list is a ContextMenu: mouse
 * presses, the open keys and drop-down requests go to OpenSourceMenu, and the built-in drop-down
 * is kept shut. Menu entries come from CreateSourceItemCore. Their headers can carry a thumbnail,
 * a use-everywhere button and, when CanRemoveSource allows, a remove button, and the host supplies
 * data and reacts through the Func properties and events. Static classifiers map provider and
 * device ids to category names. While the menu is open, changes to Items prune vanished sources
 * from it, and CurrentLabel can replace the closed box's text with a test pattern name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

public sealed partial class SourceSelector : ComboBox
{
    /// <summary>
    /// The popup that stands in for the drop-down; OpenSourceMenu is expected to set it, since
    /// OpenDocumentationMenu dereferences it right after that call.
    /// </summary>
    private ContextMenu? sourceMenu;
    /// <summary>
    /// Every non-empty string that Category returns appears in this list; the empty string for the
    /// "none" provider does not.
    /// </summary>
    internal static readonly string[] Categories = ["Capture devices", "Webcams", "Audio devices", "Example audio", "Tone Generators", "Files", "Network & streaming", "ZENVAREX Transport", "Reference Frames", "Generated", "Cropped sources", "Other sources"];
    /// <summary>
    /// Every value GeneratedSceneCategory can return appears here.
    /// </summary>
    internal static readonly string[] GeneratedSceneCategories = ["Concerts and performances", "Sports", "Studio and reporting", "Conferences and events", "Everyday scenes", "Camera matching", "Lighting faults", "Scope practice", "Other scenes"];
    /// <summary>
    /// Preview loaders registered by CreateSourceHeader, one per thumbnail header, so
    /// RefreshPreviews can rerun them all.
    /// </summary>
    private readonly List<Action> refreshPreviews = [];
    /// <summary>
    /// Found in OnApplyTemplate; stays null if the template has no ContentPresenter owned by this
    /// control, and then label overrides do nothing.
    /// </summary>
    private ContentPresenter? selectionPresenter;

    internal ContextMenu? DocumentationMenu => sourceMenu;

    /// <summary>
    /// Opens the menu and then walks down one submenu level per name, so the call ("A", "B") opens
    /// the top item headed "A" and then its child headed "B". Single throws if a level has no
    /// header matching the name, or more than one.
    /// </summary>
    internal void OpenDocumentationMenu(params string[] categories)
    {
        OpenSourceMenu();
        // Keeps the menu from closing on lost focus while the chain of submenus is held open.
        sourceMenu!.StaysOpen = true;
        ItemsControl parent = sourceMenu!;
        // Each opened submenu is laid out before its own items are searched for the next name.
        foreach (string name in categories) { MenuItem choice = parent.Items.OfType<MenuItem>().Single(choice => Equals(choice.Header, name)); choice.IsSubmenuOpen = true; choice.UpdateLayout(); parent = choice; }
    }

    /// <summary>
    /// False as well when the menu has never been created.
    /// </summary>
    internal bool IsSourceMenuOpen => sourceMenu?.IsOpen == true;

    internal event Action? SourceMenuOpening;
    /// <summary>
    /// When set, OnItemsChanged leaves the open menu untouched instead of pruning it.
    /// </summary>
    internal Func<ContextMenu>? SelectionMenuFactory { get; set; }

    public Func<IReadOnlyCollection<string>>? OpenSourceIds { get; set; }

    public Func<IReadOnlyList<string>>? RecentSourceIds { get; set; }

    public Func<IReadOnlyCollection<string>>? AvailableSourceIds { get; set; }

    /// <summary>
    /// Consulted by CreateSourceHeader; a false or null answer gives a text-only header.
    /// </summary>
    public Func<VideoInputDescriptor, bool>? HasThumbnail { get; set; }

    public Func<VideoInputDescriptor, Task<BitmapSource?>>? LoadThumbnailAsync { get; set; }

    /// <summary>
    /// Used instead of LoadThumbnailAsync for entries built with openSource set; it supplies both
    /// the label text and the frame.
    /// </summary>
    public Func<VideoInputDescriptor, (string Label, BitmapSource? Preview)>? ReadOpenPreview { get; set; }

    /// <summary>
    /// Raised when the user clicks the entry that is already selected, instead of reselecting it.
    /// </summary>
    public event Action<VideoInputDescriptor>? CurrentSourceInvoked;

    public event Action<VideoInputDescriptor>? UseForAllRequested;

    public event Action? AddFileRequested;

    /// <summary>
    /// A true answer keeps an incompatible entry enabled and adds a remove button to its header.
    /// </summary>
    public Func<VideoInputDescriptor, bool>? CanRemoveSource { get; set; }

    public event Action<VideoInputDescriptor>? RemoveSourceRequested;

    public bool CanAddFiles { get; set; } = true;

    public bool CanUseReferenceFrames { get; set; } = true;

    /// <summary>
    /// Text shown in the closed box in place of the selected item; null means the template's normal
    /// selection content.
    /// </summary>
    internal string? CurrentLabel
    {
        get => (string?)GetValue(CurrentLabelProperty);
        private set => SetValue(CurrentLabelProperty, value);
    }

    /// <summary>
    /// Produces a label only when the selected item is a "test" provider source and the route
    /// describes that same source. The "pattern" setting's Value is then matched against its
    /// choices' Ids, and the matching DisplayName becomes the label. Any missing piece along the
    /// way yields null, which restores the normal content.
    /// </summary>
    internal void RefreshCurrentLabel(InputRoute? route)
    {
        InputSetting? pattern = SelectedItem is VideoInputDescriptor { ProviderId: "test" } selected && route?.Descriptor.Id == selected.Id
            ? route.ConfigurationSettings.FirstOrDefault(setting => setting.Id == "pattern")
            : null;
        CurrentLabel = pattern?.Choices.FirstOrDefault(choice => choice.Id == pattern.Value)?.DisplayName;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The presenter can only be found once the template's visual tree exists, so a pending
        // label is applied here as well.
        selectionPresenter = FindSelectionPresenter(this);
        UpdateCurrentLabelPresentation();
    }

    /// <summary>
    /// Every change goes through UpdateCurrentLabelPresentation, so setting CurrentLabel is all
    /// that callers need to do.
    /// </summary>
    private static readonly DependencyProperty CurrentLabelProperty =
        DependencyProperty.Register(nameof(CurrentLabel), typeof(string), typeof(SourceSelector),
            new PropertyMetadata(null, (sender, _) => ((SourceSelector)sender).UpdateCurrentLabelPresentation()));

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        // Cleared before the base raises SelectionChanged, so a pattern name from the old source
        // never shows on the new one.
        CurrentLabel = null;
        base.OnSelectionChanged(e);
    }

    private void UpdateCurrentLabelPresentation()
    {
        if (selectionPresenter is null)
            return;
        // ClearValue removes the local values set below, so the template's own bindings drive the
        // presenter again.
        if (CurrentLabel is null)
        {
            selectionPresenter.ClearValue(ContentPresenter.ContentProperty);
            selectionPresenter.ClearValue(ContentPresenter.ContentTemplateProperty);
            selectionPresenter.ClearValue(ContentPresenter.ContentTemplateSelectorProperty);
            selectionPresenter.ClearValue(ContentPresenter.ContentStringFormatProperty);
            return;
        }
        // Dropping the template, selector and format makes the presenter show the label as plain
        // text rather than run it through the item template.
        selectionPresenter.ContentTemplate = null;
        selectionPresenter.ContentTemplateSelector = null;
        selectionPresenter.ContentStringFormat = null;
        selectionPresenter.Content = CurrentLabel;
    }

    /// <summary>
    /// Depth-first search that returns the first ContentPresenter whose TemplatedParent is this
    /// control, skipping presenters that belong to nested controls.
    /// </summary>
    private ContentPresenter? FindSelectionPresenter(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is ContentPresenter presenter && presenter.TemplatedParent == this)
                return presenter;
            if (FindSelectionPresenter(child) is { } nested)
                return nested;
        }
        return null;
    }

    /// <summary>
    /// The press is handled so the base class cannot toggle its own drop-down; the menu opens
    /// instead.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnPreviewMouseLeftButtonDown(e); e.Handled = true; Focus(); OpenSourceMenu(); }
    /// <summary>
    /// Swallowed so scrolling over the control does not step through the items.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e) => e.Handled = true;
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The keys that would normally open or move through the drop-down, including Alt+Down,
        // open the menu instead.
        if (e.Key is Key.Down or Key.Up or Key.Enter or Key.Space or Key.F4 || (e.Key == Key.System && e.SystemKey == Key.Down))
        {
            e.Handled = true;
            OpenSourceMenu();
            return;
        }
        // Every other key except Tab and Escape is marked handled, which blocks keyboard selection
        // changes but keeps focus movement and cancel working.
        if (e.Key is not (Key.Tab or Key.Escape))
            e.Handled = true;
        base.OnPreviewKeyDown(e);
    }
    protected override void OnDropDownOpened(EventArgs e)
    {
        // SetCurrentValue shuts the native drop-down without replacing any binding on
        // IsDropDownOpen. The base is not called, so the DropDownOpened event is not raised.
        SetCurrentValue(IsDropDownOpenProperty, false);
        OpenSourceMenu();
    }

    protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // Pruning runs only for a menu built here and only while it is visible; a closed menu is
        // left as it is.
        if (SelectionMenuFactory is not null || sourceMenu?.IsOpen != true)
            return;
        var available = new HashSet<string>();
        foreach (string id in Items.OfType<VideoInputDescriptor>().Select(source => source.Id)) available.Add(id);
        PruneRemovedSources(sourceMenu, available);
    }

    /// <summary>
    /// Removes entries whose tagged source id is no longer available and recurses into untagged
    /// entries that have children. A submenu emptied this way gets a disabled "No sources
    /// available" placeholder. Untagged entries without children are kept.
    /// </summary>
    private static void PruneRemovedSources(ItemsControl parent, HashSet<string> available)
    {
        // A copy is iterated because entries are removed from the live collection during the loop.
        foreach (MenuItem item in parent.Items.OfType<MenuItem>().ToArray())
        {
            if (item.Tag is VideoInputDescriptor source)
            {
                if (!available.Contains(source.Id))
                    parent.Items.Remove(item);
            }
            else if (item.Items.Count > 0)
            {
                PruneRemovedSources(item, available);
                if (item.Items.Count == 0)
                    item.Items.Add(new MenuItem { Header = "No sources available", IsEnabled = false });
            }
        }

        // Walking backwards removes leading, trailing and doubled separators left behind by
        // removals. For example, [Sep, A, Sep, Sep, B, Sep] becomes [A, Sep, B].
        for (int index = parent.Items.Count - 1; index >= 0; index--)
            if (parent.Items[index] is Separator && (index == 0 || index == parent.Items.Count - 1 || parent.Items[index - 1] is Separator))
                parent.Items.RemoveAt(index);
    }

    private MenuItem CreateSourceItem(VideoInputDescriptor source) { return CreateSourceItemCore(source, openSource: false); }

    /// <summary>
    /// Command sources are not checkable. An incompatible source stays enabled only if it can be
    /// removed, so that its remove button still works, and the click handler then ignores it.
    /// </summary>
    private MenuItem CreateSourceItemCore(VideoInputDescriptor source, bool openSource)
    {
        var item = new MenuItem
        {
            Tag = source,
            Header = CreateRemovableSourceHeader(source, openSource),
            IsCheckable = !IsCommand(source),
            IsChecked = Equals(SelectedItem, source),
            IsEnabled = source.IsCompatible || CanRemoveSource?.Invoke(source) == true,
            ToolTip = string.IsNullOrEmpty(source.CompatibilityReason) ? null : source.CompatibilityReason
        };
        // Lets the compatibility reason show as a tooltip even on a disabled entry.
        ToolTipService.SetShowOnDisabled(item, true);
        item.Click += (_, _) => {
            if (!source.IsCompatible)
                return;

            // SetCurrentValue changes the selection without replacing a binding on SelectedItem,
            // and the change reaches OnSelectionChanged.
            if (Equals(SelectedItem, source))
                CurrentSourceInvoked?.Invoke(source);
            else
                SetCurrentValue(ComboBox.SelectedItemProperty, source);
        };
        return item;
    }

    /// <summary>
    /// Builds a grid row: a star-width label column and an auto-width use button, plus a third
    /// auto-width column for the remove button when CanRemoveSource returns true. Command sources
    /// get the plain header.
    /// </summary>
    private FrameworkElement CreateRemovableSourceHeader(VideoInputDescriptor source, bool openSource)
    {
        var header = CreateSourceHeader(source, openSource);
        if (IsCommand(source))
            return header;
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Greys the label of an incompatible source even when the entry itself stays enabled for
        // removal.
        header.IsEnabled = source.IsCompatible;
        row.Children.Add(header);

        var useIcon = new Path { Data = Geometry.Parse("M 1,5 H 11 V 13 H 1 Z M 4,2 H 14 V 10 M 4,15 H 8 M 6,13 V 15"), Width = 16, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 1.5 };
        var use = new Button
        {
            Content = useIcon, Width = 30, Height = 26, Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Right, IsEnabled = source.IsCompatible, ToolTip = "Use in all compatible scopes"
        };
        // The outline icon follows the button's Foreground, so it changes with the button's state
        // and theme.
        useIcon.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = use });
        AutomationProperties.SetName(use, "Use " + source.DisplayName + " in all compatible scopes");
        Grid.SetColumn(use, 1);
        use.Click += (_, e) => {
            // Marking the click handled keeps it from travelling further up the menu.
            e.Handled = true;
            if (!source.IsCompatible)
                return;
            if (sourceMenu is not null)
                sourceMenu.IsOpen = false;
            UseForAllRequested?.Invoke(source);
        };
        row.Children.Add(use);

        if (CanRemoveSource?.Invoke(source) != true)
            return row;
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var removeIcon = new Path { Data = Geometry.Parse("M 2,7 H 14 V 9 H 2 Z"), Width = 14, Height = 14, Stretch = Stretch.Uniform };
        var remove = new Button
        {
            Content = removeIcon, Width = 30, Height = 26, Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "Remove " + source.DisplayName + " from inputs"
        };
        // This icon is filled rather than stroked, so Fill follows the button's Foreground.
        removeIcon.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = remove });
        AutomationProperties.SetName(remove, "Remove " + source.DisplayName);
        Grid.SetColumn(remove, 2);
        remove.Click += (_, e) => {
            e.Handled = true;
            // Deferred so that a removal, which may change Items and prune this very entry through
            // OnItemsChanged, runs after the click has finished routing.
            Dispatcher.BeginInvoke(() => RemoveSourceRequested?.Invoke(source));
        };
        row.Children.Add(remove);
        return row;
    }

    /// <summary>
    /// Returns a bare TextBlock for commands, for sources without a thumbnail, or when no loader is
    /// set. Otherwise it returns a 64×36 image beside the label.
    /// </summary>
    private FrameworkElement CreateSourceHeader(VideoInputDescriptor source, bool openSource)
    {
        var label = new TextBlock { Text = source.DisplayName, VerticalAlignment = VerticalAlignment.Center };
        if (IsCommand(source) || HasThumbnail?.Invoke(source) != true || LoadThumbnailAsync is null)
            return label;

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        var preview = new Image { Width = 64, Height = 36, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0) };
        bool loading = false;
        // The loading flag drops calls that arrive during an await, so a Loaded and a visibility
        // change in quick succession trigger one load. Hidden headers skip loading until they
        // become visible.
        async void Load()
        {
            if (loading || !header.IsVisible)
                return;
            loading = true;
            try
            {
                // Open sources read their current frame and label synchronously; the return still
                // runs the finally block and clears the flag.
                if (openSource && ReadOpenPreview is not null)
                {
                    var (text, frame) = ReadOpenPreview(source);
                    label.Text = text;
                    preview.Source = frame;
                    preview.Visibility = frame is null ? Visibility.Collapsed : Visibility.Visible;
                    return;
                }
                var bitmap = await LoadThumbnailAsync(source);
                preview.Source = bitmap;
                // A null bitmap collapses the image so the label moves left into its space.
                preview.Visibility = bitmap is null ? Visibility.Collapsed : Visibility.Visible;
            }
            finally { loading = false; }
        }
        // The same loader runs on Loaded, on visibility changes and on demand through
        // RefreshPreviews.
        refreshPreviews.Add(Load);
        preview.Loaded += (_, _) => Load();
        preview.IsVisibleChanged += (_, _) => Load();
        header.Children.Add(preview);
        header.Children.Add(label);
        return header;
    }

    /// <summary>
    /// Arms are checked in order, so "hdr-hlg-pattern" and "hdr-pq-pattern" map to "HDR test
    /// signals" before the "hdr-" prefix arm can call them scenes. For example, "bars-75" maps to
    /// "Color alignment".
    /// </summary>
    internal static string GeneratedPurpose(VideoInputDescriptor source) => source.DeviceId switch
    {
        string value when value.StartsWith("bars", StringComparison.Ordinal) => "Color alignment",
        "ramp" or "steps" => "Grayscale and levels",
        "blue" or "cyan" or "gray" or "black" or "green" or "white" or "magenta" or "red" or "yellow" => "Full fields",
        "star" or "lines" or "checkerboard" or "crosshatch" or "multiburst" or "zoneplate" => "Resolution and geometry",
        "projector-dark" or "projector-light" => "Resolution and geometry",
        string value when value.StartsWith("scene-", StringComparison.Ordinal) => "SDR scenes",
        "hdr-hlg-pattern" or "hdr-pq-pattern" => "HDR test signals",
        string value when value.StartsWith("hdr-", StringComparison.Ordinal) => "HDR scenes",
        _ => "Other generated sources"
    };

    /// <summary>
    /// Exact ids are checked before the prefix arms. Any "scene-concert…" id not listed above is a
    /// performance, and any unlisted id falls to "Other scenes".
    /// </summary>
    internal static string GeneratedSceneCategory(VideoInputDescriptor source) => source.DeviceId switch
    {
        "scene-soccer" or "scene-event-basketball" or "scene-event-football" or "scene-event-hockey" or "scene-event-swimming" or "scene-event-tennis" or "scene-event-volleyball" => "Sports",
        string value when value.StartsWith("scene-concert", StringComparison.Ordinal) => "Concerts and performances",
        "scene-event-ballroom" or "scene-event-country" or "scene-event-orchestra" or "scene-event-parade" or "scene-event-theater" or "scene-event-worship" => "Concerts and performances",
        "scene-event-fashion" or "scene-event-wedding" or "scene-conference" or "scene-conference-led-amber" or "scene-conference-led-blue" or "scene-event-gala" => "Conferences and events",
        "scene-event-cooking" or "scene-event-hard-sun" or "scene-event-motorsport" or "scene-event-reporter" or "scene-event-news-anchor" or "scene-event-news-coanchors" or "scene-event-press" or "scene-studio" => "Studio and reporting",
        "scene-cafe" or "scene-daylight" or "scene-market" or "scene-night" or "scene-snow" or "scene-street" or "scene-sunset" or "scene-workshop" => "Everyday scenes",
        "scene-reference-faces" or "scene-reference-faces-b" or "scene-reference-faces-c" => "Camera matching",
        "scene-event-backlit" or "scene-event-mixed-light" or "scene-event-underexposed" => "Lighting faults",
        string value when value.StartsWith("scene-practice-", StringComparison.Ordinal) => "Scope practice",
        _ => "Other scenes"
    };

    /// <summary>
    /// Matches provider ids such as "network-command" and "crop-command", which Category files
    /// beside their non-command providers.
    /// </summary>
    private static bool IsCommand(VideoInputDescriptor source) => source.ProviderId.EndsWith("-command", StringComparison.Ordinal);

    /// <summary>
    /// "media" sources are split by DeviceId prefix: "camera-1" goes to Webcams and "audio-1" to
    /// Audio devices. Any other media source goes to Network &amp; streaming or Files according to
    /// IsNetworkSource. Unknown providers fall to "Other sources".
    /// </summary>
    internal static string Category(VideoInputDescriptor source) => source.ProviderId switch
    {
        "none" => "",
        "decklink" or "aja" => "Capture devices",
        "sony" or "ndi" or "omt" or "network-command" or "sony-command" => "Network & streaming",
        "zenvarex" => "ZENVAREX Transport",
        "reference" => "Reference Frames",
        "test" => "Generated",
        "example-audio" => "Example audio",
        "tone-generator" => "Tone Generators",
        "crop" or "crop-command" => "Cropped sources",
        "media" when source.DeviceId.StartsWith("camera-", StringComparison.Ordinal) => "Webcams",
        "media" when source.DeviceId.StartsWith("audio-", StringComparison.Ordinal) => "Audio devices",
        "media" => source.IsNetworkSource ? "Network & streaming" : "Files",
        _ => "Other sources"
    };

    /// <summary>
    /// Runs every registered loader over a copy of the list, so the list may change during the
    /// pass; each loader still applies its own visibility and busy checks.
    /// </summary>
    private void RefreshPreviews(object? sender, EventArgs e) { foreach (var refresh in refreshPreviews.ToArray()) refresh(); }
    /// <summary>
    /// Does nothing if the menu has not been created yet.
    /// </summary>
    private void CloseMenu(object sender, RoutedEventArgs e) { if (sourceMenu is not null) sourceMenu.IsOpen = false; }
}
