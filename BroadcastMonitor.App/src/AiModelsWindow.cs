using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Local AI models in one place: object selection (model folder, device, download) applied,
/// loaded and saved at once, the Whisper transcription models, and the Auto-Select,
/// detailed-region and body-framing models.
/// </summary>
internal sealed class AiModelsWindow : Window
{
    /// <summary>Raised when Apply saves object-selection settings, so the main window's copy of the settings follows them.</summary>
    internal static event Action<ObjectSelectionSettings>? ObjectSelectionApplied;

    /// <summary>The app settings file the window reads and Apply saves; the main window sets its session's own.</summary>
    internal static string SettingsPath { get; set; } = AppSettings.FilePath;

    internal static void ShowFor(Window owner)
    {
        AppSettings settings;
        try { settings = AppSettings.Load(SettingsPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            MessageBox.Show(owner, "The saved app settings could not be read.\n" + ex.Message, "AI models", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new AiModelsWindow(settings) { Owner = owner }.ShowDialog();
    }

    internal AiModelsWindow(AppSettings settings)
    {
        Title = "AI models";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 64);
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel();
        var objectSelection = new ObjectSelectionSettingsPanel(settings.ObjectSelection, () => AppLicensing.Edition);
        content.Children.Add(objectSelection);
        var apply = new Button { Content = "Apply object selection settings", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10, 3, 10, 3), ToolTip = "Check the model files and save the object selection settings. New selections use them." };
        apply.Click += async (_, _) =>
        {
            apply.IsEnabled = false;
            try
            {
                settings.ObjectSelection = await objectSelection.ReadValidatedAsync();
                settings.Save(SettingsPath);
                ObjectSelectionApplied?.Invoke(settings.ObjectSelection);
                objectSelection.Status.Text = "Object selection settings saved.";
                // A model given on the command line stays in use for this session.
                if (Application.Current is App app && !app.ObjectSelectionLaunchOverride)
                {
                    ObjectSelectionServices.PauseOnSelection = settings.ObjectSelection.PauseOnSelection;
                    objectSelection.Status.Text = "Loading the object selection model…";
                    app.ActivateObjectSelection(settings.ObjectSelection.Enabled ? await settings.ObjectSelection.LoadAsync(CancellationToken.None) : null);
                    objectSelection.Status.Text = "Object selection settings saved and in use.";
                }
            }
            catch (Exception ex) { objectSelection.Status.Text = ex.Message; }
            finally { apply.IsEnabled = true; }
        };
        content.Children.Add(apply);
        AddWhisper(content);

        // The Auto-Select sections follow, with their status line and the window's Close (Cancel while a download runs).
        Content = new AutoSelectModelWindow(AutoSelectExperimentLibrary.User).MoveInto(this, content);
        DialogHelp.Install(this, nameof(AiModelsWindow));
    }

    /// <summary>Downloads a Whisper model into the shared speech model folder; inputs waiting for it start transcribing.</summary>
    private void AddWhisper(StackPanel content)
    {
        content.Children.Add(new TextBlock { Text = "Audio transcription", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 6) });
        content.Children.Add(new TextBlock { Text = "Download the Whisper model that Audio transcription uses. Audio is processed locally and stays on this computer.", TextWrapping = TextWrapping.Wrap });
        var model = new ComboBox { ItemsSource = WhisperModels.Choices, SelectedIndex = 0, MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        var download = new Button { Content = "Download Whisper model", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        void Refresh() => status.Text = model.SelectedItem is WhisperModels.Model selected && File.Exists(WhisperModels.PathFor(selected)) ? "Installed: " + WhisperModels.PathFor(selected) : "Not installed.";
        model.SelectionChanged += (_, _) => Refresh();
        Refresh();
        var cancellation = new CancellationTokenSource();
        Closed += (_, _) => cancellation.Cancel();
        download.Click += async (_, _) =>
        {
            if (model.SelectedItem is not WhisperModels.Model selected) return;
            download.IsEnabled = model.IsEnabled = false;
            try
            {
                await WhisperModels.DownloadAsync(selected, new Progress<string>(message => status.Text = message), cancellation.Token);
                SourceTranscription.ModelInstalled(selected.Id);
                Refresh();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { status.Text = "Model download failed: " + ex.Message; }
            finally { download.IsEnabled = model.IsEnabled = true; }
        };
        content.Children.Add(model);
        content.Children.Add(download);
        content.Children.Add(status);
    }
}
