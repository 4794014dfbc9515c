/*
 * Builds the app settings dialog in code: preference check boxes and two drop-downs on the General
 * panel, a local models section, and setup buttons on the Integrations panel. The controls start
 * from the passed settings, and Save builds a new AppSettings from them plus the fields this
 * window does not edit. That object is written to settingsPath, and only after the write succeeds
 * is it exposed through Settings and the dialog closed. Some setup buttons act at once instead.
 * The executable setup writes its result into the passed settings object, to be persisted by a
 * later Save. The AI setup saves straight to the file through its own callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal sealed partial class AppSettingsWindow : Window
{
    /// <summary>
    /// Uses the standard settings file; the second overload lets the caller choose the path the
    /// dialog saves to.
    /// </summary>
    internal AppSettingsWindow(AppSettings settings) : this(settings, AppSettings.FilePath)
    {
    }

    internal AppSettingsWindow(AppSettings settings, string settingsPath)
    {
        InitializeComponent();
        // Caps the height so the window fits short screens, for example a 600-pixel work area
        // gives 568 instead of 700.
        Height = Math.Min(700, SystemParameters.WorkArea.Height - 32);
        // The title bar is themed once the native window exists, which is when SourceInitialized
        // is raised.
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        // The returned check boxes are captured so the Save handler can read their final state.
        CheckBox singleRow = AddPreference(General, "SingleRowScopeTitleBars", "Keep scope title bars on one row", settings.SingleRowScopeTitleBars, "Extra controls move into the More scope controls (…) menu. Applies to all workspaces.");
        CheckBox loopFiles = AddPreference(General, "LoopFilesByDefault", "Loop new file sources by default", settings.LoopFilesByDefault, "Starts new video and audio files in loop mode. Running sources keep their current setting.");

        // Index 0 means PreferSteadyAutoSelectPlayback is true, and Save maps it back with
        // SelectedIndex == 0, so the item order must stay as listed.
        ComboBox autoSelectPlayback = new()
        {
            Name = "AutoSelectPlayback",
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "Steadier playback", "Synchronized selection" },
            SelectedIndex = settings.PreferSteadyAutoSelectPlayback ? 0 : 1
        };
        General.Children.Add(new Label { Content = "Auto-Select playback", Target = autoSelectPlayback, Padding = new Thickness(0, 0, 0, 4) });
        AutomationProperties.SetName(autoSelectPlayback, "Auto-Select playback");
        General.Children.Add(autoSelectPlayback);
        AddDescription(General, "Steadier playback lets Picture keep moving while selection updates separately. Synchronized selection pairs Picture with the matching selection and may update more slowly.", 0);

        ComboBox faceBackend = new()
        {
            Name = "FaceBackend",
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "Auto", "CPU", "Intel NPU" },
            SelectedIndex = (int)BackendCalibration.ResolveManual(settings.FaceBackend, settings.PreferIntelNpuForFaces)
        };
        General.Children.Add(new Label { Content = "Face analysis backend", Target = faceBackend, Padding = new Thickness(0, 0, 0, 4) });
        General.Children.Add(faceBackend);
        AddDescription(General, "Auto uses local calibration when available. An explicit choice takes priority. Changes apply after restart.", 0);

        Button hardwareProfile = new()
        {
            Content = "Hardware profile…",
            Name = "HardwareProfileSetup",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        General.Children.Add(hardwareProfile);
        hardwareProfile.Click += (_, _) =>
        {
            // Does nothing unless the owner is the main window, which hosts the hardware profile
            // view.
            if (Owner is MainWindow main)
                main.ShowHardwareProfile(this);
        };
        AddDescription(General, "Benchmark installed local models on supported backends and individual GPUs. Auto uses the fastest reliable measured choice; per-model overrides are available. Apply choices after restarting.", 0);

        CheckBox complianceChecks = AddPreference(General, "", "Enable compliance checks", settings.ComplianceChecksEnabled, "Monitors signal levels and audio health in paid editions. Reenabling starts a fresh run.");
        CheckBox shareRasters = AddPreference(General, "", "Share higher-resolution scope images between outputs", settings.ShareOutputScopeRasters, "Reduces repeated drawing for outputs of the same shape. Smaller traces and text may look softer.");

        StackPanel models = new();
        models.Children.Add(new TextBlock { Text = "Local AI models", FontSize = 20, FontWeight = FontWeights.SemiBold });
        AddDescription(models, "Choose models, download them in parallel, review licenses and configure object selection, detailed regions, body framing and transcription.", 0);
        Button modelSetup = new()
        {
            Content = "Open AI models…",
            Name = "AutoSelectModelSetup",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        modelSetup.Click += (_, _) => AiModelsWindow.ShowFor(this);
        models.Children.Add(modelSetup);
        AddDescription(models, "Model settings apply immediately and are saved separately from this window.", 0);
        // The models section goes into its own content host, not the General panel.
        ObjectSelectionContent.Content = models;

        AddSetup("ExternalControlSetup", "External control and controllers…", "Enable local controllers, copy the access token, and set up Bitfocus Companion or the Stream Deck beta.").Click += (_, _) =>
        {
            if (Owner is MainWindow main)
                main.ShowExternalControlSetup(this);
        };
        AddSetup("FfmpegSetup", "FFmpeg setup…", "Choose the FFmpeg installation used by Recorder and network sources.").Click += (_, _) =>
        {
            // Only a confirmed dialog updates the in-memory settings, and the path reaches disk
            // only if Save is clicked later, since Save copies settings.FfmpegExecutable.
            if (FfmpegSetupWindow.ShowFor(this, "", null, true))
                settings.FfmpegExecutable = FfmpegRuntime.PreferredExecutable;
        };
        // The edition is checked when the button is built and again on click, so a click does
        // nothing if the edition no longer allows plug-ins.
        if (EditionPolicy.AllowsPlugins(AppLicensing.Edition))
        {
            AddSetup("PluginsSetup", "Plug-ins…", "Manage the Premiere Pro and DaVinci Resolve extensions.").Click += (_, _) =>
            {
                if (EditionPolicy.AllowsPlugins(AppLicensing.Edition))
                    new PluginsWindow { Owner = this }.ShowDialog();
            };
        }
        if (EditionPolicy.AllowsScope(AppLicensing.Edition, "text-to-speech"))
        {
            // Shares the helper below, which saves AI settings on its own, outside this dialog's
            // Save.
            AddSetup("", "AI setup…", "Configure linked accounts for AI speech and supported AI shot reviews.").Click += (_, _) => AiSetupWindowForSettings(this, settings, settingsPath);
        }

        SaveButton.Click += (_, _) =>
        {
            // A new object is built instead of changing the passed settings, so a failed save
            // leaves the caller's settings untouched; the lists and the camera format map are
            // rebuilt as new collections.
            AppSettings updated = new()
            {
                Atem = settings.Atem,
                ObjectSelection = settings.ObjectSelection.Copy(),
                Ai = settings.Ai.Copy(),
                CameraFormats = new Dictionary<string, string>(settings.CameraFormats),
                SingleRowScopeTitleBars = singleRow.IsChecked.GetValueOrDefault(),
                ShareOutputScopeRasters = shareRasters.IsChecked.GetValueOrDefault(),
                LoopFilesByDefault = loopFiles.IsChecked.GetValueOrDefault(),
                ComplianceChecksEnabled = complianceChecks.IsChecked.GetValueOrDefault(),
                SonyCameras = settings.SonyCameras.ToList(),
                RecentSourceIds = settings.RecentSourceIds.ToList(),
                RecentMediaSources = settings.RecentMediaSources.ToList(),
                FfmpegExecutable = settings.FfmpegExecutable,
                PreferSteadyAutoSelectPlayback = autoSelectPlayback.SelectedIndex == 0,
                FaceBackend = (InferenceBackend)Math.Max(0, faceBackend.SelectedIndex),
                PreferIntelNpuForFaces = faceBackend.SelectedIndex == 2,
                ShowDockedTransport = settings.ShowDockedTransport,
                AiModelSetupCapabilities = settings.AiModelSetupCapabilities.ToList()
            };
            try
            {
                updated.Save(settingsPath);
            }
            catch (Exception exception)
            {
                // The window stays open and Settings keeps its earlier value, so the user can
                // retry or cancel.
                MessageBox.Show(this, "Could not save app settings: " + exception.Message, "App settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Settings is assigned before DialogResult because setting DialogResult closes the
            // dialog, and the caller reads Settings once ShowDialog returns true.
            Settings = updated;
            DialogResult = true;
        };

        DialogHelp.Install(this, "AppSettingsWindow");
    }

    /// <summary>
    /// Stays null unless Save wrote the file successfully.
    /// </summary>
    internal AppSettings? Settings { get; private set; }

    /// <summary>
    /// Adds the check box followed by its description indented 20 units, so the text lines up under
    /// the label.
    /// </summary>
    private static CheckBox AddPreference(Panel panel, string name, string label, bool value, string description)
    {
        CheckBox checkBox = new()
        {
            Name = name,
            Content = label,
            IsChecked = value
        };
        panel.Children.Add(checkBox);
        AddDescription(panel, description, 20);
        return checkBox;
    }

    /// <summary>
    /// Puts the description above its button, both in the Integrations panel; returns the button so
    /// the caller can attach its Click handler.
    /// </summary>
    private Button AddSetup(string name, string label, string description)
    {
        Button button = new()
        {
            Name = name,
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 18)
        };
        Integrations.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        Integrations.Children.Add(button);
        return button;
    }

    private static void AddDescription(Panel panel, string text, double indent)
    {
        // The bottom margin of 18 separates each described entry from the next control.
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(indent, 4, 0, 18) });
    }

    internal static void AiSetupWindowForSettings(Window owner, AppSettings settings, string settingsPath)
    {
        // Repeats the edition check so callers outside this window get the same gate, and returns
        // silently when it fails.
        if (!EditionPolicy.AllowsScope(AppLicensing.Edition, "text-to-speech"))
            return;
        // The callback saves straight to the settings file, apart from this dialog's Save.
        // If that save throws, the previous AI settings are put back before the error is rethrown,
        // so memory and disk stay in agreement.
        new AiSetupWindow(settings.Ai, updated =>
        {
            AiSettings previous = settings.Ai;
            try
            {
                // The new AI settings are assigned first so that Save writes them.
                settings.Ai = updated;
                settings.Save(settingsPath);
            }
            catch
            {
                settings.Ai = previous;
                throw;
            }
        }, null, null, null) { Owner = owner }.ShowDialog();
    }
}
