using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

public sealed partial class SourceSelector
{
    /// <summary>Set on the pane's compact selectors; the source menu is the same either way.</summary>
    public bool IsCompact { get; set; }

    /// <summary>
    /// Opens the source menu in place of the drop-down: open sources with their live previews,
    /// recently used sources, then every source under its category. Generated sources are grouped
    /// by purpose, and scenes by kind.
    /// </summary>
    internal void OpenSourceMenu()
    {
        SourceMenuOpening?.Invoke();
        if (sourceMenu?.IsOpen == true) return;
        refreshPreviews.Clear();
        sourceMenu = SelectionMenuFactory?.Invoke() ?? BuildSourceMenu();
        sourceMenu.PlacementTarget = this;
        sourceMenu.Placement = PlacementMode.Bottom;
        var refresh = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        refresh.Tick += RefreshPreviews;
        sourceMenu.Opened += (_, _) => refresh.Start();
        sourceMenu.Closed += (_, _) => refresh.Stop();
        sourceMenu.IsOpen = true;
    }

    private ContextMenu BuildSourceMenu()
    {
        var menu = new ContextMenu();
        menu.SetResourceReference(StyleProperty, "SourceContextMenuStyle");
        var sources = Items.OfType<VideoInputDescriptor>().ToList();
        var open = OpenSourceIds?.Invoke() ?? [];
        var openSources = sources.Where(source => !IsCommand(source) && open.Contains(source.Id)).ToList();
        if (openSources.Count > 0)
        {
            var group = new MenuItem { Header = "Open sources" };
            foreach (var source in openSources) group.Items.Add(CreateSourceItemCore(source, openSource: true));
            menu.Items.Add(group);
        }
        var recent = (RecentSourceIds?.Invoke() ?? []).Select(id => sources.FirstOrDefault(source => source.Id == id))
            .OfType<VideoInputDescriptor>().Where(source => !IsCommand(source)).ToList();
        if (recent.Count > 0)
        {
            var group = new MenuItem { Header = "Recent sources" };
            foreach (var source in recent) group.Items.Add(CreateSourceItem(source));
            menu.Items.Add(group);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        // Entries with no category (the "No audio" choice) stand at the top level.
        foreach (var source in sources.Where(source => Category(source) == "")) menu.Items.Add(CreateSourceItem(source));
        foreach (string name in Categories)
        {
            if (name == "Reference Frames" && !CanUseReferenceFrames) continue;
            var members = sources.Where(source => Category(source) == name).ToList();
            bool files = name == "Files" && CanAddFiles && AddFileRequested is not null;
            if (members.Count == 0 && !files) continue;
            var category = new MenuItem { Header = name };
            if (name == "Generated") AddGenerated(category, members);
            else foreach (var source in members) category.Items.Add(CreateSourceItem(source));
            if (files)
            {
                if (members.Count > 0) category.Items.Add(new Separator());
                var add = new MenuItem { Header = "Add file…" };
                add.Click += CloseMenu;
                add.Click += (_, _) => AddFileRequested?.Invoke();
                category.Items.Add(add);
            }
            menu.Items.Add(category);
        }
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "No sources available", IsEnabled = false });
        return menu;
    }

    private void AddGenerated(MenuItem category, IReadOnlyList<VideoInputDescriptor> members)
    {
        foreach (var purpose in members.GroupBy(GeneratedPurpose))
        {
            if (category.Items.Count > 0) category.Items.Add(new Separator());
            category.Items.Add(new MenuItem { Header = purpose.Key, IsEnabled = false });
            if (purpose.Key != "SDR scenes")
            {
                foreach (var source in purpose) category.Items.Add(CreateSourceItem(source));
                continue;
            }
            foreach (string kind in GeneratedSceneCategories)
            {
                var scenes = purpose.Where(source => GeneratedSceneCategory(source) == kind).ToList();
                if (scenes.Count == 0) continue;
                var group = new MenuItem { Header = kind };
                foreach (var source in scenes) group.Items.Add(CreateSourceItem(source));
                category.Items.Add(group);
            }
        }
    }
}
