using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.App;

/// <summary>
/// Settings of one routed source: its configuration choices (applied to every scope using the
/// source), the device's own property pages, its switcher tally (the switcher input or output it
/// is, the border and DeckLink ancillary tally) and output source display, and saving the choices
/// as the source's defaults.
/// </summary>
internal sealed class SourceConfigurationDialog : Window
{
    private readonly InputRoute route;
    private readonly Dictionary<string, ComboBox> choices = [];
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    internal SourceConfigurationDialog(InputRoute route, string name, Action<string> copyText, ProductEdition edition,
        SourceTallyService? tally = null, Func<bool>? tallyAllowed = null,
        Func<OutputSourceDisplayMode>? readDisplay = null, Action<OutputSourceDisplayMode>? setDisplay = null,
        Func<InputRoute, Task>? saveDefaults = null)
    {
        this.route = route;
        Title = "Configure " + name;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel { Margin = new Thickness(20) };
        foreach (var setting in route.ConfigurationSettings)
        {
            content.Children.Add(new TextBlock { Text = setting.DisplayName, Margin = new Thickness(0, 8, 0, 2) });
            var selector = new ComboBox { ItemsSource = setting.Choices, DisplayMemberPath = nameof(InputSettingChoice.DisplayName), SelectedValuePath = nameof(InputSettingChoice.Id), SelectedValue = setting.Value, ToolTip = setting.HelpText };
            choices[setting.Id] = selector;
            content.Children.Add(selector);
        }
        if (tally is not null && tallyAllowed?.Invoke() == true && SourceTallySettings.Supports(route.Descriptor))
        {
            AddTally(content, tally, route.Descriptor.Id);
            if (readDisplay is not null && setDisplay is not null)
            {
                content.Children.Add(new TextBlock { Text = "Output source display", Margin = new Thickness(0, 8, 0, 2) });
                var display = new ComboBox { ItemsSource = Enum.GetValues<OutputSourceDisplayMode>(), SelectedItem = readDisplay(), ToolTip = "How this pane shows and selects the source routed to its switcher output" };
                display.SelectionChanged += (_, _) => { if (display.SelectedItem is OutputSourceDisplayMode mode) setDisplay(mode); };
                content.Children.Add(display);
            }
        }
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        if (route.HasPropertyPages)
            AddButton(buttons, "Device settings…", "Open the device driver's own settings", async () => await route.ShowPropertyPagesAsync(new WindowInteropHelper(this).Handle));
        AddButton(buttons, "Copy details", "Copy the source's settings and status as text", () =>
        {
            copyText($"{name} ({route.Descriptor.Id})\nStatus: {route.Status.State} {route.Status.Message}\n" +
                string.Join("\n", route.ConfigurationSettings.Select(setting => $"{setting.DisplayName}: {setting.Value}")));
            return Task.CompletedTask;
        });
        if (saveDefaults is not null)
            AddButton(buttons, "Save as defaults", "Use these settings whenever this source is opened", async () => { await ApplyAsync(); await saveDefaults(route); status.Text = "Saved as the source's defaults."; });
        if (choices.Count > 0)
            AddButton(buttons, "Apply", "Apply to every scope using this source", async () => { await ApplyAsync(); status.Text = "Applied."; });
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 80, Margin = new Thickness(4) };
        buttons.Children.Add(close);
        content.Children.Add(status);
        content.Children.Add(buttons);
        Content = content;
        DialogHelp.Install(this, nameof(SourceConfigurationDialog));
    }

    /// <summary>The switcher input or output the source is, its border and ancillary tally, each assigned as it changes.</summary>
    private void AddTally(Panel content, SourceTallyService tally, string id)
    {
        var current = tally.Get(id);
        var assignments = tally.Choices(current);
        var source = new ComboBox
        {
            ItemsSource = assignments, DisplayMemberPath = nameof(SwitcherAssignmentChoice.Name), IsEditable = true,
            SelectedItem = assignments.FirstOrDefault(choice => choice.Kind == current.Kind && choice.Id == current.Id),
            ToolTip = "The switcher input or output this source is, or an input number"
        };
        var border = new CheckBox { Content = "Show the tally border", IsChecked = current.ShowBorder, Margin = new Thickness(0, 6, 0, 0) };
        var ancillary = new CheckBox
        {
            Content = "Ancillary tally from this source", IsChecked = current.UseAncillaryTally, Margin = new Thickness(0, 6, 0, 0),
            Visibility = id.StartsWith("decklink:", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed,
            ToolTip = "Read the tally embedded in this DeckLink signal while no switcher is connected"
        };
        void Assign()
        {
            try
            {
                status.Text = tally.Assign(id, source.SelectedItem is SwitcherAssignmentChoice choice ? choice.Name : source.Text,
                    border.IsChecked == true, ancillary.IsChecked == true) ? "" : "Choose a switcher input or output, or type an input number.";
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { status.Text = ex.Message; }
        }
        source.SelectionChanged += (_, _) => Assign();
        source.LostKeyboardFocus += (_, _) => Assign();
        border.Click += (_, _) => Assign();
        ancillary.Click += (_, _) => Assign();
        content.Children.Add(new TextBlock { Text = "Switcher tally", Margin = new Thickness(0, 8, 0, 2) });
        foreach (var control in new Control[] { source, border, ancillary }) content.Children.Add(control);
    }

    private void AddButton(Panel buttons, string label, string tip, Func<Task> action)
    {
        var button = new Button { Content = label, ToolTip = tip, MinWidth = 80, Margin = new Thickness(4) };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { button.IsEnabled = true; }
        };
        buttons.Children.Add(button);
    }

    private Task ApplyAsync() => choices.Count == 0 ? Task.CompletedTask :
        route.ApplySettingsAsync(choices.Where(choice => choice.Value.SelectedValue is string).ToDictionary(choice => choice.Key, choice => (string)choice.Value.SelectedValue));
}
