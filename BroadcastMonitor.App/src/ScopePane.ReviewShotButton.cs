/*
 * Opens an AI review of the current waveform or vectorscope graph in an embedded host. The review
 * pane is created once and reused; its callbacks hide the host or rerun this handler.
 * reviewingShot blocks overlapping reviews until finally resets it.
 */
using System.Diagnostics.CodeAnalysis;
using BroadcastMonitor.Core;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Scopes;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

public partial class ScopePane
{
    /// <summary>Reviews the selected pane's current graph.</summary>
    private async void ReviewShotButton_Click(object sender, RoutedEventArgs e)
    {
        // Passed to ReviewAsync as a delegate, so it reads the pane's view and selection whenever
        // it is called rather than once.
        bool CanReview() => view is WaveformView or VectorscopeView &&
            CommonInputCapabilityCatalog.Get(InputSelector.SelectedItem as VideoInputDescriptor).CanAnalyze(AiDataKind.FrameStatistics);

        if (disposed || reviewingShot || ModuleId != "video") return;
        if (!CanReview()) return;
        if (shotReview is null)
        {
            shotReview = new AiShotReviewPane(() => { ShotReviewHost.Visibility = Visibility.Collapsed; ShotReviewHost.Content = null; }, () => ReviewShotButton_Click(this, new RoutedEventArgs()));
        }
        ShotReviewHost.Content = shotReview;
        ShotReviewHost.Visibility = Visibility.Visible;
        reviewingShot = true;
        ReviewShotButton.IsEnabled = false;
        // Id and label are captured at click time; the label falls back to "This source" when no
        // descriptor is selected.
        var sourceId = InputId;
        var sourceLabel = (InputSelector.SelectedItem as VideoInputDescriptor)?.DisplayName ?? "This source";
        try
        {
            await shotReview.ReviewAsync(
                () => CaptureForAiAsync(sourceId, sourceLabel, false),
                ReadAiSettings!(), new AiCredentialStore(), new(AiChatClient.SharedHttp), CanReview).ConfigureAwait(true);
        }
        finally
        {
            reviewingShot = false;
            // Resetting to the earliest possible time puts the next configuration check no later
            // than any other time.
            nextAiConfigurationCheck = DateTime.MinValue;
            UpdateShotReviewButton();
        }
    }
}
