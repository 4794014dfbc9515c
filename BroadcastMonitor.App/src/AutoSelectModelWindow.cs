/*
 * Sets up the local models behind Auto-Select. It builds its whole control tree in code: a
 * standard segmentation install and check, a picker and importer for alternative playback profiles
 * with per-label category meanings, and toggles and downloads for a paused-detail model and a
 * body-pose model. Long-running actions share the single `operation` token source as a busy flag,
 * and most other actions return early while it is set. Closing during such an action is deferred:
 * Closing cancels the token and sets closeRequested, and the install, check and download paths
 * call host.Close once they finish. Two timers poll model readiness every 500 ms while the window
 * is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using Microsoft.Win32;

namespace BroadcastMonitor.App;

internal sealed partial class AutoSelectModelWindow : Window
{
    private readonly Button download = new() { Content = "Download and install", Name = "AutoSelectDownload" };
    private readonly Button import = new() { Content = "Import ONNX file…", Name = "AutoSelectImport" };
    private readonly Button check = new() { Content = "Check model", Name = "AutoSelectCheck" };
    /// <summary>
    /// Its Content reads Cancel while an operation runs and returns to Close in each action's
    /// finally block.
    /// </summary>
    private readonly Button close = new() { Content = "Close", IsCancel = true };
    /// <summary>
    /// Maximum 1 matches the fractional progress InstallAsync reports: a value of 0.42 fills 42 %
    /// of the bar, and the status shows it with the P0 format.
    /// </summary>
    private readonly ProgressBar progress = new()
    {
        Maximum = 1,
        Height = 6,
        Margin = new Thickness(0, 8, 0, 0),
        Visibility = Visibility.Collapsed
    };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Non-null only while one long-running action runs. Progress callbacks compare their own token
    /// source to it by reference, so reports from an earlier or finished action are ignored.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set by the Closing handler when a close arrives mid-operation; the finishing action then
    /// closes host instead of showing its result.
    /// </summary>
    private bool closeRequested;
    /// <summary>
    /// Supplies the installed profiles, imports and prepares profiles, and saves the chosen one.
    /// </summary>
    private readonly AutoSelectExperimentLibrary experimentLibrary;
    private readonly StackPanel experimentPanel = new();
    /// <summary>
    /// The Playback model section. AddExperiments creates it, or the constructor creates it
    /// directly in the content when the edition has no faces scope.
    /// </summary>
    private StackPanel? playbackSetup;
    private readonly TextBlock activeModelNote = Paragraph("");
    /// <summary>
    /// Its items are ModelChoice records. The first item is the standard model, with a null
    /// profile.
    /// </summary>
    private readonly ComboBox installedModels = new() { Name = "AutoSelectInstalledModels", DisplayMemberPath = "Name" };
    private readonly StackPanel categoryMappings = new();
    /// <summary>
    /// One combo per label of the selected profile, at the same index as the label; WithRole reads
    /// these by position.
    /// </summary>
    private readonly List<ComboBox> roles = new();
    private readonly Expander mappings = new() { Header = "Category meanings (optional)", Margin = new Thickness(3, 5, 3, 3) };
    private readonly Button useModel = new() { Content = "Use selected model", Name = "AutoSelectUseModel" };
    private readonly Button importProfile = new() { Content = "Import model profile…", Name = "AutoSelectImportProfile" };
    private readonly CheckBox pausedSapiens = new()
    {
        Content = "Use Sapiens2 when paused",
        Name = "AutoSelectPausedSapiens",
        Margin = new Thickness(3, 5, 3, 0)
    };
    private readonly CheckBox preferOpenVino = new()
    {
        Content = "Prefer OpenVINO on Intel graphics",
        Name = "AutoSelectPreferOpenVino",
        Margin = new Thickness(3, 5, 3, 0)
    };
    private readonly CheckBox fastSapiens = new()
    {
        Content = "Fast Sapiens2 (less detail)",
        Name = "AutoSelectFastSapiens",
        Margin = new Thickness(3, 5, 3, 0)
    };
    private readonly Button downloadSapiens = new() { Content = "Download Sapiens2 (817 MB)", Name = "AutoSelectDownloadSapiens" };
    /// <summary>
    /// True while RefreshPausedModel writes the checkboxes from stored settings, so their Checked
    /// and Unchecked handlers do not save those values back.
    /// </summary>
    private bool refreshingPausedSapiens;
    private readonly TextBlock pausedModelStatus = Paragraph("");
    private readonly CheckBox usePose = new()
    {
        Content = "Use RTMPose Small for body framing",
        Name = "ShotPoseEnabled",
        Margin = new Thickness(3, 5, 3, 0)
    };
    private readonly Button downloadPose = new() { Content = "Download RTMPose Small + person detector (39 MB)", Name = "ShotPoseDownload" };
    private readonly TextBlock poseStatus = Paragraph("");
    /// <summary>
    /// The same guard for the body-pose checkbox while RefreshPose writes it.
    /// </summary>
    private bool refreshingPose;
    // The window the sections are shown in: this one, or AI models once MoveInto hands them over.
    private Window host;

    /// <summary>
    /// Does nothing for a null owner or the Free edition. Otherwise it opens AiModelsWindow, not
    /// this class.
    /// </summary>
    internal static void ShowFor(Window owner)
    {
        if (owner is null || AppLicensing.Edition == ProductEdition.Free) return;
        AiModelsWindow.ShowFor(owner);
    }

    /// <summary>
    /// Uses the per-user experiment library.
    /// </summary>
    private AutoSelectModelWindow() : this(AutoSelectExperimentLibrary.User)
    {
    }

    /// <summary>
    /// configurationOnly keeps the profile picker but hides the standard install expander and the
    /// paused and pose sections, and it changes the title and the first status text.
    /// </summary>
    internal AutoSelectModelWindow(AutoSelectExperimentLibrary experimentLibrary, bool configurationOnly = false)
    {
        this.experimentLibrary = experimentLibrary;
        host = this;
        Title = configurationOnly ? "Playback model profiles" : "Auto-Select model";
        Width = 680;
        MinWidth = 540;
        MinHeight = 420;
        SizeToContent = SizeToContent.Height;
        // With SizeToContent on height, this cap keeps the window within the work area; taller
        // content scrolls in the ScrollViewer added below.
        MaxHeight = SystemParameters.WorkArea.Height - 32;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = false;
        SetResourceReference(StyleProperty, typeof(Window));
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = configurationOnly ? "Playback model profiles" : "Set up Auto-Select",
            FontSize = 23,
            FontWeight = FontWeights.SemiBold
        });
        content.Children.Add(Paragraph("Choose a local model. Broadcast Monitor verifies its file and tests inference. Video stays on this computer."));

        // The experiment, paused and pose sections are built only when the edition allows the
        // faces scope.
        if (EditionPolicy.AllowsScope(AppLicensing.Edition, "faces"))
            AddExperiments(content, configurationOnly);

        var details = new StackPanel();
        var detailsExpander = new Expander
        {
            Header = "MediaPipe installation (16 MB)",
            Content = details,
            IsExpanded = !PictureExposedSkin.IsInstalled,
            Margin = new Thickness(3, 8, 3, 3)
        };
        if (configurationOnly) detailsExpander.Visibility = Visibility.Collapsed;
        // Next, the expander is inserted into the Playback model section at index 3, or at the end
        // when that section has fewer children. If AddExperiments did not run, ??= first creates
        // the section in content.
        detailsExpander.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        (playbackSetup ??= ConfigurationLayout.Section(content, "Playback model")).Children.Insert(Math.Min(3, playbackSetup.Children.Count), detailsExpander);
        details.Children.Add(Paragraph("Installed for your Windows user; no administrator access or restart is needed."));

        var links = new WrapPanel();
        // Each link opens its address through the shell. A failure is reported in the status line
        // instead of escaping the click handler.
        void Link(string title, string address)
        {
            var button = new Button { Content = title };
            button.Click += (_, _) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });
                }
                catch (Exception) { status.Text = "Could not open the model information in a browser."; }
            };
            links.Children.Add(button);
        }
        Link("Model source",
            "https://models.example/selfie_multiclass_256x256-ONNX/tree/6db8421a7150ac20558f2c24675078eb3a1a04d0");
        Link("MediaPipe model card",
            "https://storage.googleapis.com/mediapipe-assets/Model%20Card%20Multiclass%20Segmentation.pdf");
        Link("Apache 2.0 license", "https://www.apache.org/licenses/LICENSE-2.0");
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(download);
        actions.Children.Add(import);
        actions.Children.Add(check);
        details.Children.Add(actions);
        details.Children.Add(links);

        var root = new DockPanel { Margin = new Thickness(24) };
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 16, 0, 0);
        KeyboardNavigation.SetTabIndex(close, 1);
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        var footer = new StackPanel();
        footer.Children.Add(progress);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;

        // True with a null path downloads from the model source, true with a path imports that
        // file, and false only checks the installed model.
        download.Click += async (_, _) => await RunAsync(true, null);
        import.Click += async (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select the verified Auto-Select ONNX model",
                Filter = "ONNX models (*.onnx)|*.onnx"
            };
            // The dialog is owned by host, so after MoveInto it appears over the window actually
            // on screen.
            if (dialog.ShowDialog(host) == true)
                await RunAsync(true, dialog.FileName);
        };
        check.Click += async (_, _) => await RunAsync(false, null);
        // While an operation runs, this cancels the close and the token instead. When the install,
        // check or download finishes, operation is null again, so its host.Close call gets
        // through.
        Closing += (_, args) =>
        {
            if (operation is null) return;
            args.Cancel = true;
            closeRequested = true;
            operation.Cancel();
            status.Text = "Finishing cancellation…";
        };
        // An active experiment in an edition with the faces scope is reported and ends the load
        // work. Configuration-only mode just shows a hint. Otherwise an installed standard model
        // is checked at once.
        Loaded += async (_, _) =>
        {
            AutoSelectExperiment? active = AutoSelectExperiment.Active;
            if (active is not null && EditionPolicy.AllowsScope(AppLicensing.Edition, "faces"))
            {
                UpdateStatus($"In use: {active.Profile.Name} ({active.Profile.Device}).");
                return;
            }
            if (configurationOnly)
            {
                UpdateStatus("Import a model profile or choose an installed playback model. Model downloads are in AI models.");
                return;
            }

            if (PictureExposedSkin.IsInstalled)
                await RunAsync(false, null);
            else
                UpdateStatus("No model installed. Choose Download and install, or import a compatible file you already have.");
        };
        DialogHelp.Install(this, "AutoSelectModelWindow");
    }

    /// <summary>
    /// Hands the sections, below host's own, to host, which stands in for this window from then
    /// on: its loading and closing run this window's handlers, closing host closes this unshown
    /// window, and a close put off by a running operation closes host.
    /// </summary>
    internal UIElement MoveInto(Window host, UIElement above)
    {
        this.host = host;
        // Clearing Content detaches root from this window so the caller can place it in host; an
        // element can have only one parent.
        var root = (DockPanel)Content;
        Content = null;
        // One scroll area holds both, so the wheel scrolls host's sections as well as these.
        var scroll = root.Children.OfType<ScrollViewer>().Single();
        var sections = (UIElement)scroll.Content;
        // The sections must leave the scroll viewer before the new panel can take them as a child.
        scroll.Content = null;
        scroll.Content = new StackPanel { Children = { above, sections } };
        // Raising Loaded on this window runs its own Loaded handlers, which set the first status
        // and start the readiness timers.
        host.Loaded += (_, _) => RaiseEvent(new RoutedEventArgs(LoadedEvent));
        // OnClosing raises this window's Closing handler with host's arguments, so its Cancel
        // keeps host open during an operation.
        host.Closing += (_, args) => OnClosing(args);
        // Closing this window raises its Closed event, which stops both readiness timers.
        host.Closed += (_, _) => Close();
        return root;
    }

    /// <summary>
    /// Wrapped text with vertical spacing, used for every explanatory paragraph.
    /// </summary>
    private static TextBlock Paragraph(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 9, 0, 9)
    };

    /// <summary>
    /// Installs or imports when install is true and then runs the inference check; when install is
    /// false it runs only the check. It returns at once if another operation is running or the
    /// edition is Free.
    /// </summary>
    private async Task RunAsync(bool install, string? path)
    {
        if (operation is not null || AppLicensing.Edition == ProductEdition.Free) return;
        // The token source is disposed when the method ends. operation is reset first in the
        // finally block, so no callback can reach a disposed source through it.
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        close.Content = "Cancel";
        download.IsEnabled = import.IsEnabled = check.IsEnabled = false;
        experimentPanel.IsEnabled = false;
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = true;
        status.Text = install
            ? path is null ? "Connecting to the model source…" : "Reading the selected file…"
            : "Checking MediaPipe inference…";
        string message;
        try
        {
            if (install)
            {
                // A negative value marks the verifying phase and makes the bar indeterminate. For
                // example, 0.5 during a download shows "Downloading model… 50 %", while -1 shows
                // "Verifying the file…".
                await AutoSelectModelDownload.InstallAsync(path, new Progress<double>(value =>
                {
                    if (operation != cancellation || closeRequested) return;
                    progress.IsIndeterminate = value < 0;
                    if (value >= 0) progress.Value = value;
                    status.Text = value < 0
                        ? "Verifying the file…"
                        : $"{(path is null ? "Downloading" : "Importing")} model… {value:P0}";
                }), cancellation.Token);
            }
            status.Text = "Checking MediaPipe inference…";
            progress.IsIndeterminate = true;
            // A null result from PrepareAsync means success and yields the ready message with the
            // backend. Any returned text is shown unchanged as the outcome.
            message = await PictureExposedSkin.PrepareAsync(retry: true)
                ?? "MediaPipe is ready on " + PictureExposedSkin.BackendStatus + ". You can close setup and return to Picture.";
            // Runs after every completed check, whether PrepareAsync returned text or null.
            PictureExposedSkin.NotifyModelChanged();
        }
        catch (OperationCanceledException)
        {
            // A cancellation that did not come from this token, such as an HTTP timeout, is
            // reported as a timed-out download.
            message = cancellation.IsCancellationRequested ? "Setup cancelled."
                : "The download timed out. Check your connection and try again.";
        }
        catch (HttpRequestException)
        {
            message = "The model source could not be reached. Try again or import a compatible file.";
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            message = "Could not install the model. " + exception.Message;
        }
        finally
        {
            // The finally block restores the layout but leaves the three standard buttons
            // disabled. UpdateStatus re-enables them from model state, unless the window is
            // closing.
            operation = null;
            close.Content = "Close";
            progress.Visibility = Visibility.Collapsed;
            experimentPanel.IsEnabled = true;
        }
        // The deferred close now succeeds because operation is already null.
        if (closeRequested) host.Close();
        else UpdateStatus(message);
    }

    /// <summary>
    /// Download and import stay enabled until the standard model is ready. Check is enabled only
    /// for a model that is installed but not yet ready.
    /// </summary>
    private void UpdateStatus(string message)
    {
        status.Text = message;
        download.IsEnabled = import.IsEnabled = !PictureExposedSkin.IsReady;
        check.IsEnabled = PictureExposedSkin.IsInstalled && !PictureExposedSkin.IsReady;
    }

    /// <summary>
    /// Everything goes inside experimentPanel, so disabling that one panel locks the picker, paused
    /// and pose controls during an operation.
    /// </summary>
    private void AddExperiments(StackPanel content, bool configurationOnly = false)
    {
        content.Children.Add(experimentPanel);
        var playback = playbackSetup = ConfigurationLayout.Section(experimentPanel, "Playback model");
        playback.Children.Add(activeModelNote);
        AutomationProperties.SetName(installedModels, "Installed Auto-Select models");
        ConfigurationLayout.Field(playback, "Installed model", ConfigurationLayout.Beside(installedModels, importProfile));
        var panelActions = new WrapPanel();
        panelActions.Children.Add(useModel);
        mappings.Content = new ScrollViewer
        {
            Content = categoryMappings,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 280
        };
        mappings.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        playback.Children.Add(mappings);
        playback.Children.Add(panelActions);
        playback.Children.Add(Paragraph("Imported models keep their own labels. Use Category meanings to connect optional skin and accessory features."));
        if (!configurationOnly)
        {
            AddPausedModel(experimentPanel);
            AddShotPoseModel(experimentPanel);
        }

        // Subscribing before RefreshModels sets the selection builds the mapping rows for the
        // first selection as well.
        installedModels.SelectionChanged += (_, _) => BuildMappings();
        // Preselects the active experiment's profile by its hash, or the standard entry when none
        // is active.
        RefreshModels(AutoSelectExperiment.Active?.Profile.Sha256);
        useModel.Click += async (_, _) => await ChangeExperimentAsync(null);
        importProfile.Click += async (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Choose an Auto-Select profile with model.onnx beside it",
                Filter = "Auto-Select profiles (*.json)|*.json"
            };
            if (dialog.ShowDialog(host) == true)
                await ChangeExperimentAsync(dialog.FileName);
        };
    }

    /// <summary>
    /// Lists the standard entry first and then each installed profile. Duplicate names get the
    /// first 8 characters of their hash, so two profiles named "Seg" appear as "Seg (xxxxxxxx)" and
    /// "Seg (yyyyyyyy)".
    /// </summary>
    private void RefreshModels(string? selected)
    {
        var installed = experimentLibrary.Installed();
        var choices = new List<ModelChoice> { new("MediaPipe (standard)", null) };
        choices.AddRange(installed.Select(model => new ModelChoice(
            installed.Count(other => other.Name == model.Name) > 1
                ? model.Name + " (" + model.Sha256[..8] + ")"
                : model.Name,
            model)));
        ModelChoice[] choiceItems = choices.ToArray();
        installedModels.ItemsSource = choiceItems;
        // Hashes match case-insensitively. A null or unknown hash selects the standard entry,
        // whose profile has no hash.
        installedModels.SelectedItem = choiceItems.FirstOrDefault(item =>
            string.Equals(item.Profile?.Sha256, selected, StringComparison.OrdinalIgnoreCase)) ?? choiceItems[0];
        activeModelNote.Text = "In use: " + (AutoSelectExperiment.Active?.Profile.Name ?? "MediaPipe (standard)") +
            ". Select a model, then choose Use selected model.";
    }

    /// <summary>
    /// The array index is the role number stored in each combo: 0 native only, 1 background, 2 face
    /// skin, 3 body skin, 4 accessory.
    /// </summary>
    private static readonly string[] meanings =
        { "Native label only", "Background", "Face skin", "Body skin", "Accessory" };

    /// <summary>
    /// Rebuilds one row per label of the selected profile, with a role combo that starts from the
    /// profile's own mapping. The standard entry hides the expander and leaves no rows.
    /// </summary>
    private void BuildMappings()
    {
        categoryMappings.Children.Clear();
        roles.Clear();
        AutoSelectModelProfile? profile = (installedModels.SelectedItem as ModelChoice)?.Profile;
        mappings.Visibility = profile is null ? Visibility.Collapsed : Visibility.Visible;
        if (profile is null) return;
        for (int i = 0; i < profile.Labels.Length; i++)
        {
            string label = profile.Labels[i];
            var role = new ComboBox { ItemsSource = meanings, MinWidth = 140 };
            // Checks run in order, so a label listed as both background and face skin starts as
            // Background.
            role.SelectedIndex = profile.Background == i ? 1
                : profile.FaceSkin.Contains(i) ? 2
                : profile.BodySkin.Contains(i) ? 3
                : profile.Accessories.Contains(i) ? 4
                : 0;
            AutomationProperties.SetName(role, label + " meaning");
            var row = new DockPanel { Margin = new Thickness(4, 1, 4, 1) };
            DockPanel.SetDock(role, Dock.Right);
            row.Children.Add(role);
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            row.Children.Add(text);
            categoryMappings.Children.Add(row);
            roles.Add(role);
        }
    }

    /// <summary>
    /// Returns the label indices whose combo shows the given meaning. For example, rows set to 2,
    /// 0, 2, 4 give WithRole(2) = [0, 2].
    /// </summary>
    private int[] WithRole(int meaning) =>
        Enumerable.Range(0, roles.Count).Where(i => roles[i].SelectedIndex == meaning).ToArray();

    /// <summary>
    /// Builds a copy of the profile from the combos. Two or more Background rows throw, and
    /// ChangeExperimentAsync catches that and shows its message.
    /// </summary>
    private AutoSelectModelProfile ReadMappings(AutoSelectModelProfile profile)
    {
        var backgrounds = WithRole(1);
        if (backgrounds.Length > 1) throw new InvalidDataException("Choose at most one background label.");
        return profile with
        {
            Background = backgrounds.Length == 0 ? null : backgrounds[0],
            FaceSkin = WithRole(2),
            BodySkin = WithRole(3),
            Accessories = WithRole(4)
        };
    }

    /// <summary>
    /// ToString returns Name, so the entry displays correctly even without DisplayMemberPath.
    /// </summary>
    private sealed record ModelChoice(string Name, AutoSelectModelProfile? Profile)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Builds the paused-detail section. Its checkboxes save settings at once, and a timer
    /// refreshes the status text every 500 ms between Loaded and Closed.
    /// </summary>
    private void AddPausedModel(StackPanel content)
    {
        content = ConfigurationLayout.Section(content, "More detail when paused");
        content.Children.Add(pausedSapiens);
        content.Children.Add(Paragraph(
            "Enables Sapiens2 in Comparison Auto-Select, paused MediaPipe selections in Picture, and Shot Evaluator skin/region analysis. The evaluator uses paused images and can use live video when Hardware profile qualifies a fast backend. The model loads in the background and stays in GPU memory while enabled."));
        content.Children.Add(preferOpenVino);
        content.Children.Add(fastSapiens);
        fastSapiens.ToolTip = "Analyze at 512×384 instead of 1024×768. Keeps all 29 categories, with less accurate small parts and boundaries. Refresh Hardware profile after changing this setting.";
        preferOpenVino.ToolTip = "Try OpenVINO on a compatible Intel GPU for Sapiens2. DirectML is used if OpenVINO cannot run.";
        content.Children.Add(pausedModelStatus);
        var links = new WrapPanel();
        links.Children.Add(downloadSapiens);
        void Link(string title, string address)
        {
            var button = new Button { Content = title };
            button.Click += (_, _) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });
                }
                catch (Exception) { status.Text = "Could not open the model information in a browser."; }
            };
            links.Children.Add(button);
        }
        Link("Sapiens2 source",
            "https://models.example/sapiens2-onnx/tree/2d6b460e42ddb77c9694ca7787e9ca35e00cb9ce");
        Link("Sapiens2 license",
            "https://github.com/facebookresearch/sapiens2/blob/main/LICENSE.md");
        content.Children.Add(links);
        content.Children.Add(Paragraph("By downloading and using Sapiens2, you agree to its license."));

        // Runs on this window's dispatcher at Background priority, so status polling waits behind
        // input and rendering.
        var readiness = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        readiness.Tick += (_, _) => RefreshPausedStatus();
        Loaded += (_, _) =>
        {
            RefreshPausedStatus();
            readiness.Start();
        };
        Closed += (_, _) => readiness.Stop();
        downloadSapiens.Click += async (_, _) => await DownloadPausedModelAsync();
        pausedSapiens.Checked += (_, _) => ChangePausedModel(true);
        pausedSapiens.Unchecked += (_, _) => ChangePausedModel(false);
        preferOpenVino.Checked += (_, _) => ChangePausedBackend(true);
        preferOpenVino.Unchecked += (_, _) => ChangePausedBackend(false);
        fastSapiens.Checked += (_, _) => ChangePausedDetail(true);
        fastSapiens.Unchecked += (_, _) => ChangePausedDetail(false);
        // Syncs the controls when the section is built. The handlers above are already attached,
        // which is why RefreshPausedModel sets the guard flag.
        RefreshPausedModel();
    }

    /// <summary>
    /// Copies the stored settings into the checkboxes. The enable toggle works only once the model
    /// is installed, and the download button is hidden after installation.
    /// </summary>
    private void RefreshPausedModel()
    {
        refreshingPausedSapiens = true;
        try
        {
            bool installed = AutoSelectPausedModel.Installed;
            pausedSapiens.IsChecked = PicturePausedSapiens.Enabled;
            pausedSapiens.IsEnabled = installed;
            preferOpenVino.IsChecked = AutoSelectPausedModel.PreferOpenVino;
            fastSapiens.IsChecked = AutoSelectPausedModel.Fast;
            downloadSapiens.IsEnabled = !installed;
            downloadSapiens.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
            RefreshPausedStatus();
        }
        finally { refreshingPausedSapiens = false; }
    }

    /// <summary>
    /// Falls through three stages: not installed, installed but off, or readiness plus backend.
    /// While an experiment is active or the standard model is not ready, a note adds that Picture
    /// needs the standard model.
    /// </summary>
    private void RefreshPausedStatus()
    {
        pausedModelStatus.Text = !AutoSelectPausedModel.Installed ? "Not installed. Download Sapiens2 below, then enable it here."
            : !PicturePausedSapiens.Enabled ? "Installed. Enable Use Sapiens2 when paused to begin."
            : PicturePausedSapiens.Readiness + (PicturePausedSapiens.BackendStatus is { } backend ? " · " + backend : "") +
              (AutoSelectExperiment.Active is not null || !PictureExposedSkin.IsReady
                  ? " Comparison can use Sapiens2 directly. Picture requires MediaPipe (standard)." : "");
    }

    /// <summary>
    /// During an operation, a click is undone by rereading the stored setting. A failed save also
    /// reverts the checkbox and reports the error.
    /// </summary>
    private void ChangePausedBackend(bool prefer)
    {
        if (refreshingPausedSapiens) return;
        if (operation is not null) { RefreshPausedModel(); return; }
        try
        {
            AutoSelectPausedModel.SetPreferOpenVino(prefer);
            RefreshPausedStatus();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save the Sapiens2 backend preference. " + exception.Message;
            RefreshPausedModel();
        }
    }

    /// <summary>
    /// Follows the same pattern as the backend toggle. The status line also asks for a Hardware
    /// profile refresh after the change.
    /// </summary>
    private void ChangePausedDetail(bool fast)
    {
        if (refreshingPausedSapiens) return;
        if (operation is not null) { RefreshPausedModel(); return; }
        try
        {
            AutoSelectPausedModel.SetFast(fast);
            RefreshPausedStatus();
            status.Text = "Sapiens2 detail changed. Refresh Hardware profile for this mode; restart after choosing a profiled backend.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save the Sapiens2 detail preference. " + exception.Message;
            RefreshPausedModel();
        }
    }

    /// <summary>
    /// Returns without saving while a refresh or an operation is in progress. A failed save reports
    /// the error and resyncs the checkboxes.
    /// </summary>
    private void ChangePausedModel(bool enabled)
    {
        if (refreshingPausedSapiens || operation is not null) return;
        try
        {
            AutoSelectPausedModel.SetEnabled(enabled);
            RefreshPausedStatus();
            status.Text = enabled
                ? "Sapiens2 is enabled for Comparison and paused MediaPipe selections in Picture."
                : "Sapiens2 is off.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save the paused model preference. " + exception.Message;
            RefreshPausedModel();
        }
    }

    /// <summary>
    /// Follows the operation pattern of RunAsync, but its progress reports are ready-made status
    /// text and any exception becomes a failure message.
    /// </summary>
    private async Task DownloadPausedModelAsync()
    {
        if (operation is not null) return;
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        close.Content = "Cancel";
        experimentPanel.IsEnabled = false;
        download.IsEnabled = import.IsEnabled = check.IsEnabled = false;
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = true;
        status.Text = "Connecting to the Sapiens2 model source…";
        string message;
        try
        {
            await AutoSelectPausedModel.DownloadAsync(new Progress<string>(value =>
            {
                if (operation == cancellation && !closeRequested) status.Text = value;
            }), cancellation.Token);
            message = "Sapiens2 is ready. Select MediaPipe and turn on Use Sapiens2 when paused.";
        }
        catch (OperationCanceledException)
        {
            message = cancellation.IsCancellationRequested ? "Setup cancelled." : "The model download timed out.";
        }
        catch (HttpRequestException)
        {
            message = "Could not reach the Sapiens2 model source. Try again.";
        }
        catch (Exception exception)
        {
            message = "Could not install Sapiens2. Check disk space and the graphics driver, then try again. " + exception.Message;
        }
        finally
        {
            operation = null;
            close.Content = "Close";
            progress.Visibility = Visibility.Collapsed;
            experimentPanel.IsEnabled = true;
            // Rereading the settings here enables the paused toggle once installation has
            // succeeded.
            RefreshPausedModel();
        }
        if (closeRequested) host.Close();
        else UpdateStatus(message);
    }

    /// <summary>
    /// Builds the body-framing section. The local RefreshPose and ChangePose functions share the
    /// refreshingPose guard, and a 500 ms timer keeps the readiness text current.
    /// </summary>
    private void AddShotPoseModel(StackPanel parent)
    {
        var panel = ConfigurationLayout.Section(parent, "Shot Evaluator body framing");
        panel.Children.Add(usePose);
        panel.Children.Add(Paragraph("Estimates visible body joints for framing advice and Picture evidence. Includes a small person detector for up to four people. Runs locally on full shot evaluations, including paused images; existing face checks stay available. Occluded or offscreen joints remain unknown. Hardware profile can compare CPU, DirectML GPU and available OpenVINO Intel GPU/NPU methods for each model."));
        panel.Children.Add(downloadPose);
        panel.Children.Add(poseStatus);
        var source = new Button { Content = "RTMPose source and license" };
        source.Click += (_, _) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://github.com/open-mmlab/mmpose/tree/main/projects/rtmpose") { UseShellExecute = true });
            }
            catch (Exception) { status.Text = "Could not open the body-pose model source."; }
        };
        panel.Children.Add(source);
        panel.Children.Add(Paragraph("Optional OpenMMLab models under Apache 2.0. About 42 MB extracted, plus the retained download archives. No new model is downloaded until you choose Download."));

        // The checkbox can be used only once the model is installed, and the download button is
        // disabled after that.
        void RefreshPose()
        {
            refreshingPose = true;
            try
            {
                usePose.IsEnabled = ShotPoseModel.Installed;
                usePose.IsChecked = ShotPoseInference.Enabled;
                poseStatus.Text = ShotPoseModel.Installed ? ShotPoseInference.Readiness : "Not installed";
                downloadPose.IsEnabled = !ShotPoseModel.Installed;
            }
            finally { refreshingPose = false; }
        }
        // Saves the checkbox state. RefreshPose then rereads the stored state, which puts the
        // checkbox back if the save failed.
        void ChangePose()
        {
            if (refreshingPose || operation is not null) return;
            try
            {
                ShotPoseModel.SetEnabled(usePose.IsChecked == true);
            }
            catch (Exception exception)
            {
                status.Text = "Could not change body-pose model: " + exception.Message;
            }
            RefreshPose();
        }
        usePose.Checked += (_, _) => ChangePose();
        usePose.Unchecked += (_, _) => ChangePose();

        // Unlike the other actions, this handler re-enables the three standard buttons itself and
        // performs the deferred close inside its finally block.
        downloadPose.Click += async (_, _) =>
        {
            if (operation is not null) return;
            using var work = new CancellationTokenSource();
            operation = work;
            close.Content = "Cancel";
            experimentPanel.IsEnabled = false;
            download.IsEnabled = import.IsEnabled = check.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            progress.IsIndeterminate = true;
            try
            {
                await ShotPoseModel.DownloadAsync(new Progress<string>(message =>
                {
                    if (operation == work && !closeRequested) status.Text = message;
                }), work.Token);
                status.Text = "RTMPose Small is ready. Enable body framing above to use it.";
            }
            catch (OperationCanceledException) { status.Text = "Body-pose installation cancelled."; }
            catch (Exception exception) { status.Text = "Could not install RTMPose Small: " + exception.Message; }
            finally
            {
                operation = null; close.Content = "Close"; experimentPanel.IsEnabled = true;
                download.IsEnabled = import.IsEnabled = check.IsEnabled = true;
                progress.Visibility = Visibility.Collapsed;
                RefreshPose();
                if (closeRequested) host.Close();
            }
        };
        // Same polling interval and priority as the paused-model timer.
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => RefreshPose();
        Loaded += (_, _) => { RefreshPose(); timer.Start(); };
        Closed += (_, _) => timer.Stop();
        RefreshPose();
    }

    /// <summary>
    /// Imports a profile (with model.onnx beside it) or uses the selected installed one with the
    /// chosen category meanings, starts it, makes it the active Auto-Select model and remembers the
    /// choice. MediaPipe (no profile) returns to the standard model.
    /// </summary>
    private async Task ChangeExperimentAsync(string? manifest)
    {
        // Unlike the install paths, this leaves the Close button unchanged and does not act on
        // closeRequested.
        if (operation is not null || AppLicensing.Edition == ProductEdition.Free) return;
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        experimentPanel.IsEnabled = false;
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = true;
        status.Text = manifest is null ? "Starting the selected model…" : "Importing and checking the model…";
        AutoSelectExperiment? started = null;
        try
        {
            // An import path reads and installs the profile. Otherwise the selected profile is
            // taken with the current category meanings, and the standard entry yields null.
            var profile = manifest is not null
                ? await experimentLibrary.ImportAsync(manifest, cancellation.Token)
                : (installedModels.SelectedItem as ModelChoice)?.Profile is { } selected ? ReadMappings(selected) : null;
            if (profile is not null)
            {
                profile.Validate();
                started = await experimentLibrary.PrepareAsync(profile, cancellation.Token);
            }
            // A null profile saves and activates the standard model.
            experimentLibrary.SaveChoice(profile);
            AutoSelectExperiment.Activate(started);
            // After Activate takes the experiment, clearing the local stops the finally block from
            // disposing it. Only an experiment prepared but never activated, for example because
            // SaveChoice threw, is disposed there.
            started = null;
            status.Text = profile is null ? "Auto-Select uses the standard MediaPipe model." : profile.Name + " is in use for Auto-Select.";
            // Relists the models and selects the one now in use, which also refreshes the In use
            // note.
            RefreshModels(profile?.Sha256);
        }
        catch (OperationCanceledException) { status.Text = "Model change cancelled."; }
        catch (Exception exception) { status.Text = "Could not use this model. " + exception.Message; }
        finally
        {
            started?.Dispose();
            operation = null;
            progress.Visibility = Visibility.Collapsed;
            experimentPanel.IsEnabled = true;
        }
    }
}
