using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>
/// Local AI models in one place: object selection (model folder, device, download) applied and
/// saved at once, and the Auto-Select, detailed-region and body-framing models.
/// </summary>
internal sealed class AiModelsWindow : Window
{
    internal static void ShowFor(Window owner)
    {
        AppSettings settings;
        try { settings = AppSettings.Load(AppSettings.FilePath); }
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

        var content = new StackPanel { Margin = new Thickness(20) };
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
                settings.Save(AppSettings.FilePath);
                objectSelection.Status.Text = "Object selection settings saved.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or InvalidOperationException)
            { objectSelection.Status.Text = ex.Message; }
            finally { apply.IsEnabled = true; }
        };
        content.Children.Add(apply);

        content.Children.Add(new TextBlock { Text = "Auto-Select, detailed regions and body framing", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 6) });
        content.Children.Add(new TextBlock { Text = "Download and choose the models that find subjects, detailed regions and body poses for Auto-Select and shot evaluation.", TextWrapping = TextWrapping.Wrap });
        var autoSelect = new Button { Content = "Auto-Select models…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 3, 10, 3),
            ToolTip = "Download, check and choose the Auto-Select and body framing models." };
        autoSelect.Click += (_, _) => new AutoSelectModelWindow(AutoSelectExperimentLibrary.User) { Owner = this }.ShowDialog();
        content.Children.Add(autoSelect);

        var close = new Button { Content = "Close", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0), IsCancel = true };
        close.Click += (_, _) => Close();
        content.Children.Add(close);
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DialogHelp.Install(this, nameof(AiModelsWindow));
    }
}
