using System.IO;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>The menu: the program's windows, each behind the edition check its job needs.</summary>
public partial class MainWindow
{
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void ReferenceFrames_Click(object sender, RoutedEventArgs e)
    {
        if (Allowed(EditionPolicy.AllowsReferenceFrames, "Reference frames")) ReferenceFramesWindow.ShowLibrary(this);
    }

    private void LutBuilder_Click(object sender, RoutedEventArgs e)
    {
        if (!Allowed(EditionPolicy.AllowsLut, "The LUT Builder")) return;
        NewLutBuilder().Show();
    }

    /// <summary>A LUT Builder whose viewer reads the app's AI settings, as the main window's own panes do.</summary>
    private LutBuilderWindow NewLutBuilder()
    {
        var builder = new LutBuilderWindow(sessions, AppLicensing.Edition, SonyLutConnections()) { Owner = this };
        builder.Viewer.ReadAiSettings = () => settings.Ai;
        builder.Viewer.OpenAiSetup = () => AppSettingsWindow.AiSetupWindowForSettings(this, settings, SettingsPath);
        return builder;
    }

    /// <summary>The saved Sony cameras for LUT upload: listed from the catalog, found through Add Sony camera, reconnected by input.</summary>
    private SonyLutCameraConnections? SonyLutConnections() => providers is null ? null : new(
        () => [.. catalog.Inputs.Where(input => input.ProviderId == "sony")],
        owner => AddSonyCameraAsync(null, false),
        async (input, token) =>
        {
            await using var route = await sessions.AcquireAsync(input, token);
        });

    private void FileConversion_Click(object sender, RoutedEventArgs e)
    {
        if (Allowed(EditionPolicy.AllowsFileConversion, "File conversion")) new FileConversionWindow { Owner = this }.Show();
    }

    private void Atem_Click(object sender, RoutedEventArgs e)
    {
        if (atem is null || !Allowed(EditionPolicy.AllowsAtem, "The ATEM switcher")) return;
        new AtemConfigurationWindow(atem, settings.Atem, defaults => { settings.Atem = defaults; SaveSettings(); }) { Owner = this }.ShowDialog();
    }

    private void PerformanceSummary_Click(object sender, RoutedEventArgs e)
    {
        var summary = new PerformanceSummaryWindow { Owner = this };
        // Calibration runs only where an Intel NPU and its models give it a workload.
        if (CalibrationPreparation.IsCompleted && calibration is { Candidates.Length: > 0 } profiles)
            summary.EnableCalibration(() => _ = ReviewCalibrationAsync(profiles, summary), CalibrationSummary(profiles));
        summary.EnableHardwareProfile(() => ShowHardwareProfile(summary));
        summary.Show();
    }

    private void AppSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new AppSettingsWindow(settings, SettingsPath) { Owner = this };
        if (window.ShowDialog() != true || window.Settings is not { } updated) return;
        // The cameras list is shared with the Sony provider, so the same list stays in use.
        updated.SonyCameras = settings.SonyCameras;
        settings = updated;
        if (providers is not null)
        {
            providers.Media.LoopFilesByDefault = settings.LoopFilesByDefault;
            providers.Media.FfmpegExecutable = settings.FfmpegExecutable;
        }
        foreach (var pane in panes)
        {
            pane.ConfigureTitleBar(settings.SingleRowScopeTitleBars);
            pane.ConfigureCompliance(settings.ComplianceChecksEnabled);
            pane.ConfigureAutoSelectPlayback(settings.PreferSteadyAutoSelectPlayback);
            pane.ReadAiSettings = () => settings.Ai;
        }
    }

    /// <summary>The app settings file the settings windows write; an isolated session keeps its own, as it does its outputs.</summary>
    private string SettingsPath => isolated ? Path.Combine(dataDirectory, "AppSettings.isolated.json") : AppSettings.FilePath;

    private void AiModels_Click(object sender, RoutedEventArgs e) => AiModelsWindow.ShowFor(this);

    private void Plugins_Click(object sender, RoutedEventArgs e)
    {
        if (Allowed(EditionPolicy.AllowsPlugins, "Plug-ins")) new PluginsWindow { Owner = this }.ShowDialog();
    }

    private void ExternalControl_Click(object sender, RoutedEventArgs e) => ShowExternalControlSetup(this);

    private void License_Click(object sender, RoutedEventArgs e) => ShowLicenseWindow();

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        if (updates is not { State: AppUpdateState.Ready } ready) return;
        var notes = new UpdateNotesWindow(ready.InstalledVersion, ready.Version!, ready.NotesMarkdown) { Owner = this };
        if (notes.ShowDialog() != true) return;
        // The update is applied once this process has exited.
        ready.ApplyAfterExit();
        Close();
    }

    private void ReportProblem_Click(object sender, RoutedEventArgs e) =>
        new BugReportWindow(new ErrorReporting.CrashReport(Guid.NewGuid().ToString("N"), DateTimeOffset.Now, ProductVersion.Current, "Problem report", ""),
            dailyDiagnostics: true, AppLicensing.ReportContact) { Owner = this }.ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private bool Allowed(Func<ProductEdition, bool> policy, string feature)
    {
        if (policy(AppLicensing.Edition)) return true;
        MessageBox.Show(this, $"{feature} is not included in the {AppLicensing.EditionDisplayName} edition.", AppIdentity.ProductName);
        return false;
    }
}
