/*
 * Runs a WPF panel that edits speech-to-text settings for the transcription provider of one shared
 * frame source. It also shows how ready that provider and its Whisper model files are, and starts
 * model download, NPU encoder download and Turbo preparation. User changes flow through Apply,
 * which builds settings in ReadSettings and pushes them to the provider. Refresh works the other
 * way: it copies the provider's settings and status back into the controls every 200 ms while the
 * panel is loaded. The updating flag stops programmatic control changes from re-entering Apply,
 * and downloadCancellation marks the single long-running operation, during which Refresh does
 * nothing. Choices made before any provider exists are held and pushed on the next SetSource.
 */
using Microsoft.Win32;
using BroadcastMonitor.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Because the instance is itself a StackPanel, it is the element placed in the configuration
/// window's scroll viewer, and it can sit in only one parent at a time.
/// </summary>
internal sealed class TranscriptionOptions : StackPanel, IDisposable
{
    /// <summary>
    /// Index 0 is the automatic entry and index n is channel n, so the settings channel is the
    /// index minus one: picking 5 sends 4, and automatic sends -1.
    /// </summary>
    private readonly ComboBox channel = new() { MinWidth = 130 };
    private readonly ComboBox language = new() { MinWidth = 170, SelectedValuePath = nameof(SpeechLanguage.Id) };
    private readonly ComboBox model = new() { MinWidth = 170, SelectedValuePath = nameof(WhisperModels.Model.Id) };
    /// <summary>
    /// The selected index is cast directly to InferenceBackend in ReadSettings and CaptureSettings,
    /// so item order must follow that enum's values; index 2 also sets PreferIntelNpu.
    /// </summary>
    private readonly ComboBox backend = new() { ItemsSource = new[] { "Auto", "CPU", "Intel NPU" }, SelectedIndex = 0, MinWidth = 120 };
    private readonly Grid backendRow;
    private readonly Button downloadEncoder = new() { Content = "Download NPU encoder (191 MiB)", Margin = new Thickness(0, 4, 0, 4) };
    private readonly Button prepareTurbo = new() { Content = "Prepare Turbo on Intel NPU", Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Empty means the standard download path of the selected model is used; a picked file or a
    /// finished download sets it, and a user change of model clears it.
    /// </summary>
    private string selectedModelPath = "";
    internal TextBlock ReadinessBlock { get; } = new()
    {
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock readinessDetail = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0)
    };
    private readonly TextBlock pathDisplay = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Brushes.LightGray
    };
    /// <summary>
    /// Set when a download or Turbo preparation fails; while set, RefreshReadiness shows the
    /// failure ahead of every other state, until the next Apply clears it.
    /// </summary>
    private string? downloadError;
    private readonly Button download = new() { Content = "Download selected model" };
    internal TextBlock StatusBlock { get; } = new() { Text = "Transcription idle", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Polls Refresh so status and readiness follow the provider; it runs only between the Loaded
    /// and Unloaded events.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
    private SharedFrameSource? source;
    /// <summary>
    /// Non-null while one download or preparation runs; it blocks a second operation from starting
    /// and makes Refresh return early so polling does not overwrite progress text.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    private bool preparingTurbo;
    /// <summary>
    /// True while code sets the combo boxes, so their SelectionChanged handlers do not call Apply
    /// and push half-updated settings back to the provider.
    /// </summary>
    private bool updating;
    /// <summary>
    /// True when Apply ran with no provider; SetSource then sends the panel's settings to the next
    /// provider instead of overwriting them with that provider's own.
    /// </summary>
    private bool restored;
    private bool disposed;
    /// <summary>
    /// Combined with disposal and the presence of a provider to decide whether Launcher is enabled.
    /// </summary>
    private bool configurationEnabled = true;
    private Window? configurationWindow;
    internal Button Launcher { get; } = new()
    {
        Content = "Audio transcription…",
        IsEnabled = false,
        Margin = new Thickness(0, 4, 0, 8),
        ToolTip = "Configure audio transcription for the selected input"
    };

    internal TranscriptionOptions()
    {
        Launcher.Click += (_, _) => OpenConfiguration();
        // Held true for the whole of construction and cleared only after the selection handlers
        // are attached.
        updating = true;
        channel.Items.Add("Automatic (Center / channel 1)");
        for (var index = 1; index <= 64; index++)
            channel.Items.Add(index);
        channel.SelectedIndex = 0;
        language.ItemsSource = new[]
        {
            new SpeechLanguage("en", "English"),
            new SpeechLanguage("auto", "Detect language"),
            new SpeechLanguage("es", "Spanish"),
            new SpeechLanguage("fr", "French"),
            new SpeechLanguage("de", "German"),
            new SpeechLanguage("pt", "Portuguese"),
            new SpeechLanguage("it", "Italian"),
            new SpeechLanguage("ja", "Japanese"),
            new SpeechLanguage("zh", "Chinese")
        };
        language.SelectedIndex = 0;
        model.ItemsSource = WhisperModels.Choices;
        model.SelectedIndex = 0;
        var readiness = new StackPanel();
        readiness.Children.Add(ReadinessBlock);
        readiness.Children.Add(readinessDetail);
        Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 18),
            Child = readiness
        });
        Children.Add(ScopeOptionsLayout.Section("TRANSCRIPTION SETTINGS",
            SettingRow("Speech language", language),
            SettingRow("Audio channel", channel)));
        var choose = new Button { Content = "Use local ggml model…", Margin = new Thickness(0, 4, 0, 4) };
        choose.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "Whisper ggml model (*.bin)|*.bin", CheckFileExists = true };
            // Cancelling the dialog leaves the current path unchanged.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            selectedModelPath = dialog.FileName;
            Apply();
        };
        var actions = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        // These labels replace the ones from the field initialisers; RefreshReadiness relabels
        // download again on every refresh.
        download.Content = "AI models…";
        choose.Content = "Use local file…";
        download.Margin = new Thickness(0, 0, 6, 0);
        choose.Margin = new Thickness(6, 0, 0, 0);
        actions.Children.Add(download);
        Grid.SetColumn(choose, 1);
        actions.Children.Add(choose);
        Children.Add(ScopeOptionsLayout.Section("WHISPER MODEL",
            SettingRow("Model", model),
            SettingRow("Local file", pathDisplay),
            actions));
        backendRow = SettingRow("Small backend", backend);
        // The NPU section is added only when the worker runtime is available; without it
        // backendRow, downloadEncoder and prepareTurbo are never shown, though RefreshReadiness
        // still updates them.
        if (WhisperNpuWorker.RuntimeAvailable)
        {
            Children.Add(ScopeOptionsLayout.Section("INTEL NPU", backendRow, downloadEncoder, prepareTurbo,
                new TextBlock
                {
                    Text = "Small can use the Intel NPU or CPU. Open AI models to install and prepare the models and encoders before going live. If Turbo is unavailable, captions use the downloaded Small model.",
                    TextWrapping = TextWrapping.Wrap
                }));
        }
        Children.Add(ScopeOptionsLayout.Section("ENGINE STATUS", StatusBlock));
        Children.Add(new TextBlock
        {
            Text = "Select Audio transcription in a Picture caption overlay or an ancillary caption view to start. Views on the same input share these settings. Audio is processed locally and stays on this computer.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });

        // When ModelSetup.Open is set, setup is handed to that dialog and only a refresh follows.
        // Otherwise the selected model is downloaded with the model, download and file controls
        // disabled; on success selectedModelPath points at the downloaded file and is applied.
        // Cancellation ends silently, and any other failure is kept in downloadError for the
        // readiness panel.
        async void Download(object? sender, RoutedEventArgs args)
        {
            if (ModelSetup.Open != null)
            {
                ModelSetup.Open(Window.GetWindow(this));
                Refresh();
                return;
            }
            // Only one operation may run at a time, so a click while downloadCancellation is set
            // does nothing.
            if (downloadCancellation != null || model.SelectedItem is not WhisperModels.Model selected) return;
            var cancellation = new CancellationTokenSource();
            downloadCancellation = cancellation;
            downloadError = null;
            StatusBlock.Text = "Starting model download…";
            SetReadiness("Downloading model…", "Transcription will be available after the download is verified.", Brushes.LightSkyBlue);
            download.IsEnabled = model.IsEnabled = choose.IsEnabled = false;
            try
            {
                await WhisperModels.DownloadAsync(selected, new Progress<string>(message =>
                {
                    // Comparing with the captured token source drops progress from an operation
                    // that has since been replaced or cleared.
                    if (!disposed && downloadCancellation == cancellation) { StatusBlock.Text = message; readinessDetail.Text = message; }
                }), cancellation.Token);
                // A download cancelled by SetSource or Dispose keeps the previous model path.
                if (!disposed && !cancellation.IsCancellationRequested) { selectedModelPath = WhisperModels.PathFor(selected); Apply(); }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception ex) { if (!disposed) downloadError = $"Model download failed: {ex.Message}"; }
            finally
            { downloadCancellation = null; cancellation.Dispose(); if (!disposed) { download.IsEnabled = model.IsEnabled = choose.IsEnabled = true; Refresh(); } }
        }
        download.Click += Download;

        // Follows the same flow as Download, but fetches the selected model's NPU encoder and
        // rejects models without an Npu entry. Only when Small is selected is the live
        // transcription told to reload its encoder afterwards.
        async void DownloadEncoder(object? sender, RoutedEventArgs args)
        {
            if (ModelSetup.Open != null)
            {
                ModelSetup.Open(Window.GetWindow(this));
                Refresh();
                return;
            }
            if (downloadCancellation != null || model.SelectedItem is not WhisperModels.Model selected || selected.Npu is null) return;
            var cancellation = new CancellationTokenSource();
            downloadCancellation = cancellation;
            downloadError = null;
            download.IsEnabled = downloadEncoder.IsEnabled = model.IsEnabled = choose.IsEnabled = prepareTurbo.IsEnabled = false;
            SetReadiness("Downloading Whisper NPU encoder…", "The encoder is verified before the app uses it.", Brushes.LightSkyBlue);
            try
            {
                await WhisperModels.DownloadNpuEncoderAsync(selected, new Progress<string>(message =>
                {
                    if (!disposed && downloadCancellation == cancellation) StatusBlock.Text = message;
                }), cancellation.Token);
                if (selected == WhisperModels.Small && !disposed && !cancellation.IsCancellationRequested &&
                    source?.Transcription is SourceTranscription transcription) transcription.ReloadNpuEncoder();
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception ex) { if (!disposed) downloadError = $"NPU encoder download failed: {ex.Message}"; }
            finally
            {
                downloadCancellation = null;
                cancellation.Dispose();
                if (!disposed)
                {
                    // downloadEncoder and prepareTurbo are not re-enabled here; the Refresh that
                    // follows sets their state from the files on disk.
                    download.IsEnabled = model.IsEnabled = choose.IsEnabled = true;
                    Refresh();
                }
            }
        }
        downloadEncoder.Click += DownloadEncoder;

        // Compiles the Turbo encoder for the Intel NPU from the chosen local file, or from Turbo's
        // download path when none is set. While it runs, the same button is its cancel control:
        // prepareTurbo is left enabled and relabelled, and a second click cancels the token.
        async void PrepareTurbo(object? sender, RoutedEventArgs args)
        {
            if (ModelSetup.Open != null)
            {
                ModelSetup.Open(Window.GetWindow(this));
                Refresh();
                return;
            }
            // preparingTurbo is checked before downloadCancellation, so that click cancels the
            // work instead of being ignored as a second operation.
            if (preparingTurbo) { downloadCancellation?.Cancel(); return; }
            if (downloadCancellation != null || model.SelectedItem is not WhisperModels.Model selected ||
                selected != WhisperModels.Turbo) return;
            var path = string.IsNullOrWhiteSpace(selectedModelPath) ? WhisperModels.PathFor(WhisperModels.Turbo) : selectedModelPath;
            // The using block disposes the token source only after finally has cleared
            // downloadCancellation, so no disposed source stays referenced.
            using (var cancellation = new CancellationTokenSource())
            {
                downloadCancellation = cancellation;
                downloadError = null;
                preparingTurbo = true;
                download.IsEnabled = downloadEncoder.IsEnabled = model.IsEnabled = choose.IsEnabled = false;
                prepareTurbo.Content = "Cancel Turbo preparation";
                StatusBlock.Text = "Preparing Whisper Turbo on Intel NPU";
                SetReadiness("Preparing Turbo…", "The first compile can take several minutes. The compiled encoder is cached for later use.", Brushes.LightSkyBlue);
                try
                {
                    await WhisperNpuWorker.PrepareTurboAsync(path, cancellation.Token);
                    // The running transcription reloads its NPU encoder only after a preparation
                    // that was not cancelled.
                    if (!disposed && !cancellation.IsCancellationRequested && source?.Transcription is SourceTranscription transcription)
                        transcription.ReloadNpuEncoder();
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception ex) { if (!disposed) downloadError = $"Turbo preparation failed: {ex.Message}"; }
                finally
                {
                    preparingTurbo = false;
                    downloadCancellation = null;
                    if (!disposed)
                    {
                        download.IsEnabled = model.IsEnabled = choose.IsEnabled = true;
                        Refresh();
                    }
                }
            }
        }
        prepareTurbo.Click += PrepareTurbo;
        // Apply itself ignores these events while updating is set or after disposal.
        backend.SelectionChanged += (_, _) => Apply();
        channel.SelectionChanged += (_, _) => Apply();
        language.SelectionChanged += (_, _) => Apply();
        model.SelectionChanged += (_, _) =>
        {
            // Only a user change of model clears the custom path; programmatic selection in
            // ShowSettings or RestoreSettings keeps it.
            if (updating) return;
            selectedModelPath = "";
            Apply();
        };
        updating = false;
        timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            Refresh();
            timer.Start();
        };
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Builds a shared-layout row, then fixes its label column at 140 and lets the label wrap; this
    /// relies on the label being the row's first child.
    /// </summary>
    private static Grid SettingRow(string label, FrameworkElement control)
    {
        var row = ScopeOptionsLayout.Row(label, control);
        row.ColumnDefinitions[0].Width = new GridLength(140);
        ((TextBlock)row.Children[0]).TextWrapping = TextWrapping.Wrap;
        return row;
    }

    private void SetReadiness(string title, string detail, Brush color)
    {
        ReadinessBlock.Text = title;
        ReadinessBlock.Foreground = color;
        readinessDetail.Text = detail;
    }

    /// <summary>
    /// Recomputes button labels, visibility and enablement from files on disk and the selected
    /// model. It then picks one readiness message by priority: stored failure, no provider, stopped
    /// engine, hardware probe error, Turbo setup missing, model missing, loading, idle, and
    /// otherwise active.
    /// </summary>
    private void RefreshReadiness(ISourceTranscriptionProvider? provider)
    {
        // Falls back to the first choice when nothing valid is selected, so the checks below
        // always have a model.
        var selected = model.SelectedItem as WhisperModels.Model ?? WhisperModels.Choices[0];
        var path = !string.IsNullOrWhiteSpace(selectedModelPath) ? selectedModelPath
            : WhisperModels.PathFor(selected);
        pathDisplay.Text = path;
        var modelInstalled = File.Exists(path);
        var turboSelected = selected == WhisperModels.Turbo;
        var turboGpuAvailable = false;
        string? turboError = null;
        if (turboSelected)
        {
            // A probe that throws InvalidOperationException becomes a hardware-profile message
            // instead of breaking the refresh.
            try { turboGpuAvailable = InferenceDevices.Selected(path)?.Backend is "CPU" or "CUDA"; }
            catch (InvalidOperationException error) { turboError = error.Message; }
        }
        var installedRuntimeOwnsSetup = ModelSetup.Open != null;
        download.Content = installedRuntimeOwnsSetup ? "AI models…" :
            File.Exists(WhisperModels.PathFor(selected)) ? "Use downloaded model" : "Download model";
        // Example: with no external setup and Turbo selected, the button is enabled only if the
        // NPU runtime exists or the probe reported CPU or CUDA; in every other case it is enabled.
        download.IsEnabled = ((!installedRuntimeOwnsSetup && turboSelected) ? WhisperNpuWorker.RuntimeAvailable : true) || turboGpuAvailable;
        var encoderInstalled = WhisperModels.NpuEncoderInstalled(selected);
        // The backend choice applies only to Small, so its row is hidden for other models.
        backendRow.Visibility = selected == WhisperModels.Small ? Visibility.Visible : Visibility.Collapsed;
        downloadEncoder.Visibility = installedRuntimeOwnsSetup ? Visibility.Collapsed : Visibility.Visible;
        downloadEncoder.IsEnabled = selected.Npu is not null;
        downloadEncoder.Content = encoderInstalled ? "Re-download NPU encoder"
            : selected == WhisperModels.Turbo ? "Download Turbo encoder (1.32 GiB)" : "Download NPU encoder (191 MiB)";
        prepareTurbo.Visibility = !installedRuntimeOwnsSetup && turboSelected ? Visibility.Visible : Visibility.Collapsed;
        // Preparation needs Turbo selected with both its model file and its encoder present.
        prepareTurbo.IsEnabled = turboSelected && modelInstalled && encoderInstalled;
        prepareTurbo.Content = WhisperModels.TurboPrepared ? "Prepare Turbo again" : "Prepare Turbo on Intel NPU";
        if (downloadError != null)
        {
            StatusBlock.Text = downloadError;
            SetReadiness("Model setup failed", "Review the engine status and retry.", Brushes.Salmon);
        }
        else if (provider == null)
            SetReadiness("Not ready · no input", "Select an input with transcription support.", Brushes.Goldenrod);
        else if (provider.Status.StartsWith("Transcription stopped:", StringComparison.Ordinal))
            SetReadiness("Not ready · transcription stopped", provider.Status, Brushes.Salmon);
        else if (turboError != null)
            SetReadiness("Hardware profile unavailable", turboError, Brushes.Salmon);
        else if (turboSelected && !turboGpuAvailable && (!modelInstalled || !WhisperModels.TurboPrepared))
            SetReadiness("Turbo setup required",
                "Download the Turbo model and encoder, then select Prepare Turbo on Intel NPU. Live captions use Small while Turbo is unavailable.", Brushes.Goldenrod);
        else if (!modelInstalled)
            SetReadiness("Not ready · model missing", "Download the selected model or choose an existing local ggml model file below.", Brushes.Goldenrod);
        else if (provider.Status.StartsWith("Loading", StringComparison.Ordinal))
            SetReadiness("Preparing transcription…", "The local model is loading. Transcription will begin when it is ready.", Brushes.LightSkyBlue);
        else if (provider.Status == "Transcription idle")
            SetReadiness("Model available · awaiting caption view", "Select Audio transcription in a caption view to load the model and start listening.", Brushes.LightSkyBlue);
        else
            SetReadiness("Ready · transcription active", channel.SelectedIndex == 0
                ? "The model is loaded. Automatically using designated Center, or channel 1 when unavailable."
                : $"The model is loaded. Listening for speech on audio channel {channel.SelectedIndex}.", Brushes.LightGreen);
    }

    /// <summary>
    /// Maps the controls to provider settings: the automatic channel becomes -1, missing language
    /// or model values fall back to en and small, and an index of -1 (nothing selected) is clamped
    /// to backend 0.
    /// </summary>
    private SpeechTranscriptionSettings ReadSettings()
    {
        var selectedBackend = (InferenceBackend)Math.Max(0, backend.SelectedIndex);
        return new SpeechTranscriptionSettings(channel.SelectedIndex - 1,
            language.SelectedValue as string ?? "en",
            model.SelectedValue as string ?? "small",
            selectedModelPath)
        {
            Backend = selectedBackend,
            PreferIntelNpu = backend.SelectedIndex == 2
        };
    }

    /// <summary>
    /// Inverse of ReadSettings, run under updating so selection changes do not feed back into
    /// Apply. The backend shown comes from BackendCalibration.ResolveManual instead of the raw
    /// Backend value.
    /// </summary>
    private void ShowSettings(SpeechTranscriptionSettings settings)
    {
        updating = true;
        channel.SelectedIndex = settings.Channel + 1;
        language.SelectedValue = settings.Language;
        model.SelectedValue = settings.Model;
        selectedModelPath = settings.ModelPath;
        backend.SelectedIndex = (int)BackendCalibration.ResolveManual(settings.Backend, settings.PreferIntelNpu);
        updating = false;
    }

    /// <summary>
    /// Entry point for every user change: it clears any stored failure, sends the current controls
    /// to the provider, then refreshes. It is ignored while updating or after disposal.
    /// </summary>
    private void Apply()
    {
        if (updating || disposed) return;
        downloadError = null;
        // Marks that the panel holds user choices that no provider has received yet, so the next
        // provider passed to SetSource must receive them before its own settings are shown.
        var provider = source?.Transcription;
        restored = provider == null;
        provider?.Configure(ReadSettings());
        Refresh();
    }

    /// <summary>
    /// A different source closes the configuration window and cancels any running operation, since
    /// both belong to the previous input. Pending choices are pushed first, then the panel reloads
    /// from the provider's settings so it shows what the provider now reports.
    /// </summary>
    internal void SetSource(SharedFrameSource value)
    {
        if (!ReferenceEquals(source, value))
        {
            CloseConfiguration();
            downloadCancellation?.Cancel();
        }
        source = value;
        // Launcher stays disabled while there is no transcription provider.
        Launcher.IsEnabled = configurationEnabled && !disposed
            && source?.Transcription != null;
        var provider = source?.Transcription;
        if (provider != null)
        {
            if (restored)
            {
                provider.Configure(ReadSettings());
                restored = false;
            }
            ShowSettings(provider.Settings);
        }
        Refresh();
    }

    internal void SetConfigurationEnabled(bool value)
    {
        configurationEnabled = value;
        Launcher.IsEnabled = configurationEnabled && !disposed
            && source?.Transcription != null;
    }

    /// <summary>
    /// Shows the panel in a single modeless window owned by the Launcher's window; a second request
    /// just activates the window already open.
    /// </summary>
    private void OpenConfiguration()
    {
        if (disposed || !configurationEnabled || source?.Transcription is null)
            return;
        if (configurationWindow is { } existing)
        {
            existing.Activate();
            return;
        }

        // Refreshing before the window opens gives it current status from the start.
        Refresh();
        var application = Window.GetWindow(Launcher);
        configurationWindow = new Window
        {
            Title = "Audio Transcription",
            Width = 580,
            Height = 640,
            MinWidth = 480,
            MinHeight = 480,
            Owner = application,
            ShowInTaskbar = false,
            WindowStartupLocation = application is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.FromRgb(28, 28, 28)),
            Foreground = Brushes.WhiteSmoke
        };
        var layout = new DockPanel { Margin = new Thickness(16) };
        var close = new Button
        {
            Content = "Close",
            MinWidth = 80,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            IsCancel = true
        };
        close.Click += (_, _) => CloseConfiguration();
        DockPanel.SetDock(close, Dock.Bottom);
        layout.Children.Add(close);
        layout.Children.Add(new ScrollViewer
        {
            Content = this,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        configurationWindow.Content = layout;
        // Detaching the panel from the scroll viewer on close lets a later window host it again,
        // because a WPF element can have only one parent.
        configurationWindow.Closed += (_, _) =>
        {
            ((ScrollViewer)layout.Children[1]).Content = null;
            configurationWindow = null;
        };
        configurationWindow.Show();
    }

    /// <summary>
    /// Closing raises Closed, which clears configurationWindow.
    /// </summary>
    internal void CloseConfiguration() => configurationWindow?.Close();

    /// <summary>
    /// Pulls settings and status from the provider and recomputes readiness. It is skipped during a
    /// running operation so progress text stays visible; the operations' finally blocks call it
    /// once they end.
    /// </summary>
    internal void Refresh()
    {
        if (disposed || downloadCancellation != null)
            return;
        var provider = source?.Transcription;
        if (provider != null)
        {
            ShowSettings(provider.Settings);
            StatusBlock.Text = provider.Status;
        }
        else
            StatusBlock.Text = source == null ? "Select an input to configure transcription" : "Transcription provider unavailable";
        RefreshReadiness(provider);
    }

    /// <summary>
    /// Produces the persisted form of the settings, first reloading from the provider so the saved
    /// values are the provider's. The channel is stored as its 1-based number, for example index 5
    /// saves "5", and automatic saves "auto".
    /// </summary>
    internal IReadOnlyDictionary<string, string> CaptureSettings()
    {
        var provider = source?.Transcription;
        if (provider != null)
            ShowSettings(provider.Settings);
        return new Dictionary<string, string>
        {
            ["speechModel"] = model.SelectedValue as string ?? "small",
            ["speechModelPath"] = selectedModelPath,
            ["speechChannel"] = channel.SelectedIndex == 0 ? "auto" : channel.SelectedIndex.ToString(),
            ["speechLanguage"] = language.SelectedValue as string ?? "en",
            ["speechPreferIntelNpu"] = (backend.SelectedIndex == 2).ToString(),
            ["speechBackend"] = ((InferenceBackend)Math.Max(0, backend.SelectedIndex)).ToString()
        };
    }

    /// <summary>
    /// Loads persisted values under updating and checks each one: unknown model ids become small,
    /// unlisted languages become en, and channels outside 1 to 64 are ignored. A valid
    /// speechBackend wins; otherwise speechPreferIntelNpu picks index 2 when it parses as true and
    /// 0 otherwise.
    /// </summary>
    internal void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        updating = true;
        if (settings.TryGetValue("speechModel", out var selected))
            model.SelectedValue = WhisperModels.Choices.Any(choice => choice.Id == selected) ? selected : "small";
        if (settings.TryGetValue("speechModelPath", out var path))
            selectedModelPath = path;
        if (settings.TryGetValue("speechLanguage", out var configuredLanguage))
            language.SelectedValue = new[] { "auto", "en", "es", "fr", "de", "pt", "it", "ja", "zh" }.Contains(configuredLanguage) ? configuredLanguage : "en";
        if (settings.TryGetValue("speechChannel", out var configuredChannel) && int.TryParse(configuredChannel, out var channelNumber) && channelNumber is >= 1 and <= 64)
            channel.SelectedIndex = channelNumber;
        if (settings.TryGetValue("speechChannel", out var configuredAuto) && configuredAuto == "auto")
            channel.SelectedIndex = 0;
        if (settings.TryGetValue("speechBackend", out var configuredBackend) &&
            Enum.TryParse<InferenceBackend>(configuredBackend, out var configuredBackendValue) &&
            Enum.IsDefined(configuredBackendValue))
            backend.SelectedIndex = (int)configuredBackendValue;
        else if (settings.TryGetValue("speechPreferIntelNpu", out var configuredNpu))
            backend.SelectedIndex = bool.TryParse(configuredNpu, out var preferred) && preferred ? 2 : 0;
        updating = false;
        // Apply runs only if at least one speech key other than speechEnabled was present; with no
        // provider yet, it marks the choices for the next SetSource.
        if (settings.Keys.Any(key => key.StartsWith("speech") && key != "speechEnabled"))
            Apply();
    }

    /// <summary>
    /// Sets disposed first so pending async continuations and progress callbacks stop touching the
    /// controls. It then closes the window, disables Launcher, stops polling and cancels any
    /// running operation.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        CloseConfiguration();
        Launcher.IsEnabled = false;
        timer.Stop();
        downloadCancellation?.Cancel();
        source = null;
    }

    /// <summary>
    /// ToString supplies the combo box display text, while SelectedValuePath reads Id.
    /// </summary>
    private sealed record SpeechLanguage(string Id, string Name)
    {
        public override string ToString() => Name;
    }
}
