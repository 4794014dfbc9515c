/*
 * Shows a camera's Look settings in a WPF panel, reading them from the given control when the
 * panel loads and whenever Refresh is clicked. The pending token source allows only one read at a
 * time and lets Unloaded cancel that read. Comparing pending with the read's own source lets a
 * late result be discarded once the panel has been unloaded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

internal sealed class SonyLookSettingsPanel : StackPanel
{
    private readonly BroadcastMonitor.Sony.ISonyLookControl control;
    private readonly Button refresh = new() { Content = "Refresh", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
    private readonly TextBlock details = new() { Text = "Reading camera Look…", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Non-null while a read is running; Unloaded cancels it and sets it to null.
    /// </summary>
    private CancellationTokenSource? pending;

    internal SonyLookSettingsPanel(BroadcastMonitor.Sony.ISonyLookControl control)
    {
        this.control = control;
        Margin = new Thickness(0, 8, 0, 6);
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        refresh.SetValue(DockPanel.DockProperty, Dock.Right);
        AutomationProperties.SetName(refresh, "Refresh camera Look settings");
        heading.Children.Add(refresh);
        heading.Children.Add(new TextBlock { Text = "Camera Look", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Children.Add(heading);
        // A resource reference, so the text colour follows later changes to MutedTextBrush.
        details.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        Children.Add(details);
        Loaded += async (_, _) => await ReadAsync();
        // Clearing pending lets the next Loaded start a fresh read even if the cancelled one has
        // not finished.
        Unloaded += (_, _) => { pending?.Cancel(); pending = null; };
        refresh.Click += async (_, _) => await ReadAsync();
    }

    private async Task ReadAsync()
    {
        // A click or load that arrives while a read is running is ignored.
        if (pending is not null) return;
        using var request = new CancellationTokenSource();
        pending = request;
        refresh.IsEnabled = false;
        details.Text = "Reading camera Look…";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the text and button updates
            // below require.
            var read = await control.ReadLookSettingsAsync(request.Token).ConfigureAwait(true);
            // After Unloaded or a newer read has replaced pending, this result is dropped.
            if (pending != request) return;
            var lines = new List<string>();
            if (read.BaseLook is not null) lines.Add("Base Look: " + read.BaseLook);
            if (read.Shooting is not null) lines.Add("Shooting: " + read.Shooting);
            if (read.TargetDisplay is not null) lines.Add("Target display: " + read.TargetDisplay);
            if (read.MonitorLuts.Count > 0) lines.Add("Monitor LUT: " + string.Join(" · ", read.MonitorLuts));
            // When none of the four values is reported, a fixed message is shown instead of an
            // empty block.
            details.Text = lines.Count == 0 ? "The camera does not report Look settings in its current mode." : string.Join("\n", lines);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception failure) when (failure is InvalidOperationException or NotSupportedException)
        {
            // An error is shown only if this read is still current.
            if (pending == request) details.Text = "Camera Look unavailable. " + failure.Message;
        }
        finally
        {
            // Only the current read clears pending and re-enables Refresh.
            if (pending == request)
            {
                pending = null;
                refresh.IsEnabled = true;
            }
        }
    }
}
