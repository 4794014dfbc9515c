using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>The compliance result of one pane: status, checked profiles, coverage and the worst excursion of each issue.</summary>
internal sealed class SignalComplianceWindow : Window
{
    private readonly TextBlock status = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock details = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel issues = new() { Margin = new Thickness(0, 8, 0, 0) };

    internal SignalComplianceWindow(Action reset)
    {
        Title = "Signal compliance";
        Width = 560;
        Height = 460;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var resetButton = new Button { Content = "Reset", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), ToolTip = "Clear the results, including a latched failure, and start checking again" };
        resetButton.Click += (_, _) => reset();
        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(status, Dock.Top);
        DockPanel.SetDock(details, Dock.Top);
        DockPanel.SetDock(resetButton, Dock.Bottom);
        layout.Children.Add(status);
        layout.Children.Add(details);
        layout.Children.Add(resetButton);
        layout.Children.Add(new ScrollViewer { Content = issues, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;
        DialogHelp.Install(this, nameof(SignalComplianceWindow));
    }

    internal void Present(SignalComplianceSnapshot snapshot)
    {
        status.Text = snapshot.Status switch
        {
            SignalComplianceStatus.Pass => "PASS",
            SignalComplianceStatus.Fail => "FAIL (latched until reset)",
            SignalComplianceStatus.Unknown => "UNKNOWN",
            SignalComplianceStatus.NotApplicable => "Not applicable",
            _ => "Waiting for signal",
        };
        details.Text = $"Profiles: {(snapshot.Profiles.Length == 0 ? "none" : string.Join(", ", snapshot.Profiles))}\n" +
            $"Observations: {snapshot.Observations}\n{snapshot.Coverage}";
        issues.Children.Clear();
        if (snapshot.Issues.Length == 0)
            issues.Children.Add(new TextBlock { Text = "No violations recorded." });
        foreach (var issue in snapshot.Issues)
            issues.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Text = $"{issue.Stream}: {issue.Description}\n" +
                    $"{issue.Observations} observations in {issue.Ranges} ranges, {issue.First:hh\\:mm\\:ss} – {issue.Last:hh\\:mm\\:ss}\n" +
                    $"Worst: {issue.Worst.Description} ({issue.Worst.Excursion:0.###} {issue.Worst.Units}) {issue.Worst.Worst}",
            });
    }
}
