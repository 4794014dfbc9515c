using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Edits the outputs in OutputConfiguration: where each goes (NDI, OMT, ZENVAREX or a discovered
/// AJA or DeckLink output), its name, format (a card's own modes), what it shows (a workspace, a
/// scope pane or an input), its audio, and an optional LUT.
/// Save writes the configuration and returns true; Cancel leaves it as it was opened.
/// </summary>
internal sealed class OutputSetupDialog : Window
{
    private static readonly VideoOutputDescriptor[] Destinations = [new("ndi", "sender", "NDI", []), new("omt", "sender", "OMT", []), new("zenvarex", "sender", "ZENVAREX", [])];
    private static readonly string[] Formats =
        ["1920x1080:30000/1001", "1920x1080:25/1", "1920x1080:30/1", "1920x1080:50/1", "1920x1080:60000/1001", "1280x720:50/1", "1280x720:60000/1001", "3840x2160:30000/1001", "3840x2160:25/1"];

    internal OutputSetupDialog(MainWindow workspace, OutputConfiguration configuration, IReadOnlyList<VideoOutputDescriptor>? cards = null)
    {
        VideoOutputDescriptor[] destinations = [.. Destinations, .. cards ?? []];
        Owner ??= workspace.IsVisible ? workspace : null;
        Title = "Outputs";
        Width = 640;
        Height = 620;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var outputs = new ListBox { DisplayMemberPath = nameof(OutputConfiguration.DestinationName), Height = 120, ToolTip = "The configured outputs." };
        var destination = new ComboBox { ItemsSource = destinations.Select(item => item.DisplayName).ToArray(), ToolTip = "Where the output is sent." };
        var name = new TextBox { ToolTip = "The name receivers see for this output." };
        var format = new ComboBox { ItemsSource = Formats, IsEditable = true, ToolTip = "Width × height and frame rate, such as 1920x1080:30000/1001, or a card's mode." };
        var picture = new SourceSelector { ToolTip = "What the output shows: a workspace tab, one of its scope panes, or an input's picture." };
        (int Workspace, string Pane, string Input) source = (0, "", "");
        var audio = new TextBox { ToolTip = "The input whose audio goes with the output, or empty for none." };
        var lut = new ComboBox { ToolTip = "A LUT from the library applied to the output picture, or none." };
        lut.Items.Add("None");
        foreach (var cube in LutLibrary.Loaded) lut.Items.Add(cube);
        // The shown output's own LUT, where the library holds no identical one.
        var ownLut = new ComboBoxItem();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var editor = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var (label, control) in new (string, FrameworkElement)[] { ("Destination", destination), ("Name", name), ("Format", format), ("Picture", picture), ("Audio input", audio), ("LUT", lut) })
            ConfigurationLayout.Field(editor, label, control);
        OutputConfiguration? shown = null;

        void ShowSource((int, string, string) chosen)
        {
            source = chosen;
            var tabs = workspace.OutputWorkspaces;
            var tab = source.Workspace < tabs.Count ? tabs[source.Workspace] : (source.Workspace + 1).ToString();
            var scope = Enumerable.Range(0, tabs.Count).SelectMany(workspace.OutputScopes).FirstOrDefault(scope => scope.OutputPaneId == source.Pane);
            picture.ItemsSource = new[] { source.Input.Length > 0 ? "Input · " + (workspace.OutputInputs.FirstOrDefault(input => input.Id == source.Input)?.DisplayName ?? source.Input)
                : source.Pane.Length > 0 ? $"Workspace {tab} · {scope?.CaptionForControl ?? source.Pane}" : "Workspace " + tab };
            picture.SelectedIndex = 0;
        }
        // The picture's menu: each workspace tab whole or one of its scope panes, or an input by category.
        picture.SelectionMenuFactory = () =>
        {
            var menu = new ContextMenu();
            menu.SetResourceReference(StyleProperty, "SourceContextMenuStyle");
            void Choice(ItemsControl parent, string header, (int, string, string) chosen)
            {
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = chosen == source };
                item.Click += (_, _) => ShowSource(chosen);
                parent.Items.Add(item);
            }
            var tabs = new MenuItem { Header = "Workspaces" };
            for (var index = 0; index < workspace.OutputWorkspaces.Count; index++)
            {
                var tab = new MenuItem { Header = workspace.OutputWorkspaces[index] };
                Choice(tab, "Whole workspace", (index, "", ""));
                foreach (var scope in workspace.OutputScopes(index)) Choice(tab, scope.CaptionForControl, (index, scope.OutputPaneId!, ""));
                tabs.Items.Add(tab);
            }
            var inputs = new MenuItem { Header = "Inputs" };
            foreach (var group in workspace.OutputInputs.Where(input => input.HasVideo && SourceSelector.Category(input).Length > 0).GroupBy(SourceSelector.Category))
            {
                var category = new MenuItem { Header = group.Key };
                foreach (var input in group) Choice(category, input.DisplayName, (source.Workspace, "", input.Id));
                inputs.Items.Add(category);
            }
            menu.Items.Add(tabs);
            menu.Items.Add(inputs);
            return menu;
        };

        /// <summary>A card lists its own modes; a network output takes a typed WxH:N/D format.</summary>
        void ShowFormats(string formatId)
        {
            var modes = destination.SelectedIndex < 0 ? [] : destinations[destination.SelectedIndex].Modes;
            (format.IsEditable, format.DisplayMemberPath, format.ItemsSource) = modes.Count == 0 ? (true, "", Formats) : (false, nameof(VideoMode.DisplayName), (System.Collections.IEnumerable)modes);
            if (modes.Count == 0) format.Text = formatId;
            else format.SelectedItem = OutputConfiguration.Mode(modes, formatId) ?? modes[0];
        }
        destination.SelectionChanged += (_, _) =>
        {
            if (shown is not null) ShowFormats(format.SelectedItem is VideoMode mode ? OutputConfiguration.Format(mode) : format.Text.Trim());
        };

        void Show(OutputConfiguration? item)
        {
            shown = null;
            editor.IsEnabled = item is not null;
            if (item is null) return;
            // A card that is not found now keeps the output's destination and format.
            destination.SelectedIndex = Array.FindIndex(destinations, entry => item.IsDestination(entry.Id));
            name.Text = item.SourceName;
            ShowFormats(item.FormatId);
            ShowSource((item.WorkspaceIndex, item.ScopePaneId, item.VideoInputId));
            audio.Text = item.AudioInputId;
            var library = LutLibrary.Loaded.FirstOrDefault(cube => cube.Name == item.LutName && cube.CubeText == item.LutCubeText);
            lut.Items.Remove(ownLut);
            if (library is null && item.LutCubeText.Length > 0) { ownLut.Content = item.LutName; lut.Items.Add(ownLut); }
            lut.SelectedItem = (object?)library ?? (item.LutCubeText.Length > 0 ? ownLut : "None");
            shown = item;
        }

        /// <summary>Writes the editor into the shown output; a bad value leaves it unchanged.</summary>
        bool Apply()
        {
            if (shown is null) return true;
            var chosen = destination.SelectedIndex < 0 ? null : destinations[destination.SelectedIndex];
            var parts = format.Text.Trim().Split(':', 'x', '/');
            if (chosen is not null && format.SelectedItem is not VideoMode && (parts.Length != 4 || !parts.All(part => int.TryParse(part, out var value) && value > 0))) { status.Text = "Enter a format such as 1920x1080:30000/1001."; return false; }
            if (name.Text.Trim().Length is 0 or > 64) { status.Text = "Enter an output name of 1–64 characters."; return false; }
            if (chosen is not null)
            {
                shown.DestinationId = shown.IsDestination(chosen.Id) ? shown.DestinationId : chosen.Id;
                shown.DestinationName = chosen.DisplayName + " · " + name.Text.Trim();
                shown.FormatId = format.SelectedItem is VideoMode mode ? mode.Id : format.Text.Trim();
            }
            (shown.NdiName, shown.OmtName, shown.ZenvarexName) = (name.Text.Trim(), name.Text.Trim(), name.Text.Trim());
            (shown.WorkspaceIndex, shown.ScopePaneId, shown.VideoInputId) = source;
            shown.AudioInputId = audio.Text.Trim();
            (shown.LutName, shown.LutCubeText) = lut.SelectedItem is CubeLut cube ? (cube.Name, cube.CubeText)
                : lut.SelectedItem == ownLut ? (shown.LutName, shown.LutCubeText) : ("", "");
            status.Text = "";
            return true;
        }

        void Refresh(OutputConfiguration? select)
        {
            outputs.ItemsSource = null;
            outputs.ItemsSource = configuration.Outputs;
            outputs.SelectedItem = select;
            Show(select);
        }

        outputs.SelectionChanged += (_, _) => { if (!ReferenceEquals(outputs.SelectedItem, shown) && Apply()) Show(outputs.SelectedItem as OutputConfiguration); };
        var add = new Button { Content = "Add output", Margin = new Thickness(0, 6, 6, 0), Padding = new Thickness(8, 2, 8, 2), ToolTip = "Add an NDI output of the first workspace." };
        add.Click += (_, _) =>
        {
            if (!Apply()) return;
            var added = new OutputConfiguration { DestinationName = "NDI · " + AppIdentity.ProductName, WorkspaceIndex = 0 };
            configuration.Outputs.Add(added);
            Refresh(added);
        };
        var remove = new Button { Content = "Remove", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 2, 8, 2), ToolTip = "Remove the selected output." };
        remove.Click += (_, _) =>
        {
            if (outputs.SelectedItem is not OutputConfiguration item) return;
            configuration.Outputs.Remove(item);
            Refresh(configuration.Outputs.FirstOrDefault());
        };
        var save = new Button { Content = "Save", MinWidth = 90, Margin = new Thickness(4), IsDefault = true, ToolTip = "Save the outputs." };
        save.Click += (_, _) =>
        {
            if (!Apply()) return;
            try { configuration.Save(); DialogResult = true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { status.Text = ex.Message; }
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(outputs);
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { add, remove } });
        content.Children.Add(editor);
        content.Children.Add(status);
        content.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Children = { save, cancel } });
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The dialog edits the outputs in place, so any close but Save gives them back as they were opened.
        var opened = configuration.Outputs.Select(entry => (entry, JsonSerializer.Serialize(entry))).ToArray();
        Closed += (_, _) =>
        {
            if (DialogResult == true) return;
            configuration.Outputs.Clear();
            foreach (var (entry, json) in opened)
            {
                var saved = JsonSerializer.Deserialize<OutputConfiguration>(json)!;
                foreach (var property in typeof(OutputConfiguration).GetProperties().Where(property => property.CanWrite)) property.SetValue(entry, property.GetValue(saved));
                configuration.Outputs.Add(entry);
            }
        };
        Refresh(configuration.Outputs.FirstOrDefault());
        DialogHelp.Install(this, nameof(OutputSetupDialog));
    }
}
