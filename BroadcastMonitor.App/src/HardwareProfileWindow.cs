using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// The hardware profile: per installed model, each device's measured speed, the device Auto uses,
/// and an override. Measuring is refused while the program is busy; choices apply after a restart.
/// </summary>
internal sealed class HardwareProfileWindow : Window
{
    internal HardwareProfileWindow(HardwareProfiles profiles, Func<bool> busy, Func<Task> restart)
    {
        Title = "Hardware profile";
        Width = 760;
        Height = 560;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var rows = new StackPanel();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var measure = new Button { Content = "Measure all models", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Time every installed model on every device that can run it." };
        var apply = new Button { Content = "Restart to apply", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Models open on their profiled devices after Broadcast Monitor restarts." };
        var close = new Button { Content = "Close", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
        apply.Click += async (_, _) => await restart();

        void Refresh()
        {
            rows.Children.Clear();
            foreach (var entry in profiles.Entries)
            {
                rows.Children.Add(new TextBlock { Text = entry.Model.Name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
                foreach (var trial in profiles.Trials(entry))
                    rows.Children.Add(new TextBlock
                    {
                        Margin = new Thickness(12, 0, 0, 0), TextWrapping = TextWrapping.Wrap,
                        Text = trial.Reliable ? $"{trial.Device.Name}: median {trial.Timing!.MedianMs:0.0} ms, 95th percentile {trial.P95Ms ?? trial.Timing.WorstMs:0.0} ms"
                            : $"{trial.Device.Name}: {trial.Error ?? "unreliable timing"}"
                    });
                var choice = new ComboBox { Margin = new Thickness(12, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 320,
                    ToolTip = "Auto uses the fastest reliable measured device." };
                var auto = $"Auto ({profiles.Chosen(entry)?.Name ?? "not measured; the model's default"})";
                choice.Items.Add(auto);
                foreach (var device in profiles.Devices.Where(entry.Model.Supports)) choice.Items.Add(device);
                choice.SelectedItem = profiles.Devices.FirstOrDefault(device => device.Id == profiles.Override(entry)) ?? (object)auto;
                choice.SelectionChanged += (_, _) => profiles.SetOverride(entry, (choice.SelectedItem as InferenceDevice)?.Id);
                rows.Children.Add(choice);
            }
            if (profiles.Entries.Count == 0) rows.Children.Add(new TextBlock { Text = "No local models are installed yet.", TextWrapping = TextWrapping.Wrap });
        }

        measure.Click += async (_, _) =>
        {
            if (busy()) { status.Text = "Stop outputs and recordings before measuring, so the timings are not disturbed."; return; }
            measure.IsEnabled = false;
            try
            {
                var progress = new Progress<string>(message => status.Text = message);
                foreach (var entry in profiles.Entries)
                    profiles.Remember(entry, await HardwareProfiles.MeasureAsync(entry, profiles.Devices, progress, CancellationToken.None, Environment.ProcessPath, null, null));
                status.Text = "Measured. Restart to apply the new choices.";
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
            { status.Text = ex.Message; }
            finally { measure.IsEnabled = true; Refresh(); }
        };

        var panel = new DockPanel { Margin = new Thickness(16) };
        var bottom = new StackPanel { Children = { status, new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { measure, apply, close } } } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        panel.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = panel;
        Refresh();
        DialogHelp.Install(this, nameof(HardwareProfileWindow));
    }
}
