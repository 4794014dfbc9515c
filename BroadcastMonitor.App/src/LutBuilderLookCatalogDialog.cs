using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// The looks saved on this computer: recall one (the dialog returns true with Recalled), save the
/// current grade under a name (SavedName), or delete one.
/// </summary>
internal sealed class LutBuilderLookCatalogDialog : Window
{
    internal LutBuilderLook? Recalled { get; private set; }
    internal string? SavedName { get; private set; }

    internal LutBuilderLookCatalogDialog(LutBuilderLookStore store, LutBuilderGrade grade, string? lookName)
    {
        Title = "Look Catalog";
        Width = 460;
        Height = 480;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var list = new ListBox { DisplayMemberPath = nameof(LutBuilderCatalogEntry.Name), ToolTip = "Looks saved on this computer. Double-click to recall." };
        var name = new TextBox { Text = lookName ?? "", ToolTip = "The name to save the current grade under." };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        void Refresh() => list.ItemsSource = store.List();
        void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or JsonException)
            { status.Text = ex.Message; }
        }
        void Recall() => Run(() =>
        {
            if (list.SelectedItem is not LutBuilderCatalogEntry entry) return;
            Recalled = LutBuilderLookStore.Load(entry.Path);
            DialogResult = true;
        });
        list.MouseDoubleClick += (_, _) => Recall();
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is LutBuilderCatalogEntry entry) name.Text = entry.Name; };

        var recall = new Button { Content = "Recall", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Replace the current grade with the selected look. Undo returns to the previous grade." };
        recall.Click += (_, _) => Recall();
        var save = new Button { Content = "Save current", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Save the current grade under the name above." };
        save.Click += (_, _) => Run(() =>
        {
            var path = store.CatalogPath(name.Text);
            var trimmed = name.Text.Trim();
            if (File.Exists(path) && MessageBox.Show(this, $"Replace the saved look {trimmed}?", Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            LutBuilderLookStore.Save(path, new(trimmed, grade), overwrite: true);
            SavedName = trimmed;
            status.Text = "Saved " + trimmed + ".";
            Refresh();
        });
        var delete = new Button { Content = "Delete", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Delete the selected look from this computer." };
        delete.Click += (_, _) => Run(() =>
        {
            if (list.SelectedItem is not LutBuilderCatalogEntry entry ||
                MessageBox.Show(this, $"Delete the saved look {entry.Name}?", Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            File.Delete(entry.Path);
            Refresh();
        });
        var close = new Button { Content = "Close", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };

        var panel = new DockPanel { Margin = new Thickness(16) };
        var bottom = new StackPanel();
        ConfigurationLayout.Field(bottom, "Name", name);
        bottom.Children.Add(status);
        bottom.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { recall, save, delete, close } });
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        panel.Children.Add(list);
        Content = panel;
        Run(Refresh);
        DialogHelp.Install(this, nameof(LutBuilderLookCatalogDialog));
    }
}
