using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ErrorReporting;

namespace BroadcastMonitor.App;

/// <summary>
/// Shows a crash report, redacted as the support log is, with the user's description and contact,
/// so it can be reviewed and then copied or saved for support. Nothing is sent from here.
/// </summary>
internal sealed class BugReportWindow : Window
{
    internal BugReportWindow(CrashReport report, bool dailyDiagnostics, ReportContact? contact)
    {
        Title = "Review crash report";
        Width = 680;
        Height = 640;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var details = new TextBox
        {
            Text = SupportDiagnostics.Report(report, dailyDiagnostics ? SupportDiagnostics.ReadToday() : null), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas, Menlo, monospace"),
            ToolTip = "The report as it will be copied or saved. Addresses, paths and credentials are removed."
        };
        var description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70, ToolTip = "What were you doing when the problem happened?" };
        var name = new TextBox { Text = contact?.Name ?? "", ToolTip = "Optional: who support may reply to." };
        var email = new TextBox { Text = contact?.Email ?? "", ToolTip = "Optional: where support may reply." };

        string Compose() => new StringBuilder()
            .AppendLine("Description: " + description.Text.Trim())
            .AppendLine($"Contact: {name.Text.Trim()} <{email.Text.Trim()}>").AppendLine()
            .Append(details.Text).ToString();

        var copy = new Button { Content = "Copy report", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Copy the report with your description to paste into a support request." };
        copy.Click += (_, _) => Clipboard.SetText(Compose());
        var save = new Button { Content = "Save report…", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Save the report with your description as a text file." };
        save.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Text file (*.txt)|*.txt", FileName = $"BroadcastMonitor-crash-{report.Id}.txt" };
            if (dialog.ShowDialog(this) != true) return;
            try { File.WriteAllText(dialog.FileName, Compose()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { MessageBox.Show(this, ex.Message, "Could not save the report", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
        var close = new Button { Content = "Close", MinWidth = 90, Margin = new Thickness(4), IsCancel = true };
        close.Click += (_, _) => Close();

        var fields = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (label, box) in new (string, TextBox)[] { ("Description", description), ("Name", name), ("E-mail", email) })
        {
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, Margin = new Thickness(0, 4, 10, 4), VerticalAlignment = VerticalAlignment.Top };
            box.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(text, fields.RowDefinitions.Count - 1);
            Grid.SetRow(box, fields.RowDefinitions.Count - 1);
            Grid.SetColumn(box, 1);
            fields.Children.Add(text);
            fields.Children.Add(box);
        }
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { copy, save, close } };
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(fields, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(fields);
        panel.Children.Add(details);
        Content = panel;
        DialogHelp.Install(this, nameof(BugReportWindow));
    }
}
