/*
 * Shows a modal reminder about a saved crash report and records in Choice which of three buttons
 * was pressed, also setting DialogResult to true, so the caller reads Choice after ShowDialog
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

internal sealed class CrashReportReminderDialog : Window
{
    /// <summary>
    /// Keeps its default value unless one of the buttons is clicked.
    /// </summary>
    internal CrashReportChoice Choice { get; private set; }

    internal CrashReportReminderDialog()
    {
        Title = "Saved crash report";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        // The title bar styling waits for SourceInitialized, when the window first has a native
        // handle.
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock
        {
            Text = "Broadcast Monitor saved a report from a previous crash. You can review it before choosing whether to send it, delete it from this computer, or keep it locally without another reminder.",
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Text = "Nothing is sent automatically. Closing this reminder keeps the report locally.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 12),
        });

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Each tuple gives a button's name, caption and the choice it records; buttons appear in
        // this order.
        var actions = new[]
        {
            ("ReviewReportButton", "Review report", CrashReportChoice.Review),
            ("DeleteReportButton", "Delete report", CrashReportChoice.Delete),
            ("KeepReportButton", "Keep locally", CrashReportChoice.Keep),
        };
        foreach (var (name, label, choice) in actions)
        {
            // Keep is the cancel button, so Escape selects it, matching the text that closing
            // keeps the report locally.
            var button = new Button { Name = name, Content = label, MinWidth = 100, Margin = new Thickness(4), IsCancel = choice == CrashReportChoice.Keep };
            // Choice is set first because assigning DialogResult closes the modal window.
            button.Click += (_, _) => { Choice = choice; DialogResult = true; };
            buttons.Children.Add(button);
        }
        content.Children.Add(buttons);
        Content = content;
        DialogHelp.Install(this, nameof(CrashReportReminderDialog));
    }
}
