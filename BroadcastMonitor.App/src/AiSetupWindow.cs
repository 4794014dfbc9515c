using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>
/// Ask AI provider, model and key, and the speech-only accounts. The key goes to the credential
/// store at once; the provider and model are handed to save as a validated copy.
/// </summary>
internal sealed class AiSetupWindow : Window
{
    private static readonly (AiProvider Provider, string Name)[] Providers =
        [.. Enum.GetValues<AiProvider>().Select(provider => (provider, new AiSettings { Provider = provider }.ProviderName))];

    internal AiSetupWindow(AiSettings settings, Action<AiSettings> save, IAiCredentialStore? credentials = null,
        AiModelCatalog? catalog = null, ISpeechAccountStore? accounts = null)
    {
        credentials ??= new AiCredentialStore();
        catalog ??= new AiModelCatalog(AiChatClient.SharedHttp);
        var edited = settings.Copy();
        Title = "AI setup";
        Width = 620;
        Height = 700;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock { Text = "1. Ask AI provider and model", FontSize = 18, Margin = new Thickness(0, 0, 0, 8) });
        var provider = new ComboBox { ItemsSource = Providers.Select(item => item.Name).ToArray(), ToolTip = "The service that answers Ask AI and shot reviews." };
        var model = new ComboBox { IsEditable = true, ToolTip = "The model ID. Choose Refresh models to list the models your account offers." };
        var address = new TextBox { ToolTip = "The Ollama server address on this computer or your network." };
        var refresh = new Button { Content = "Refresh models", Padding = new Thickness(8, 2, 8, 2), ToolTip = "List the models this provider offers to your key." };
        AutomationProperties.SetName(provider, "AI provider");
        AutomationProperties.SetName(model, "AI model");
        ConfigurationLayout.Field(content, "Provider", provider);
        ConfigurationLayout.Field(content, "Model", ConfigurationLayout.Beside(model, refresh));
        var addressRow = ConfigurationLayout.Field(content, "Ollama address", address);

        content.Children.Add(new TextBlock { Text = "2. API key", FontSize = 18, Margin = new Thickness(0, 16, 0, 8) });
        var key = new PasswordBox { ToolTip = "Stored in Windows Credential Manager for this user, never in the settings file." };
        var saveKey = new Button { Content = "Save key", Padding = new Thickness(8, 2, 8, 2), ToolTip = "Store this key for the selected provider." };
        var removeKey = new Button { Content = "Remove key", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Delete the stored key for the selected provider." };
        AutomationProperties.SetName(key, "AI provider API key");
        ConfigurationLayout.Field(content, "Key", key);
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { saveKey, removeKey } });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        content.Children.Add(status);

        var speech = new SpeechAccountSetup(accounts ?? new SpeechAccountStore());
        content.Children.Add(speech);

        void ShowProvider()
        {
            model.ItemsSource = null;
            model.Text = edited.Model;
            address.Text = edited.OllamaAddress;
            addressRow.Visibility = edited.Provider == AiProvider.Ollama ? Visibility.Visible : Visibility.Collapsed;
            key.IsEnabled = saveKey.IsEnabled = removeKey.IsEnabled = edited.RequiresKey;
            key.Clear();
            try { status.Text = !edited.RequiresKey ? "Ollama runs without a key." : credentials.Load(edited.Provider) is null ? "No key is stored for this provider." : "A key is stored for this provider."; }
            catch (Exception ex) { status.Text = ex.Message; }
        }
        provider.SelectedIndex = Array.FindIndex(Providers, item => item.Provider == edited.Provider);
        ShowProvider();
        provider.SelectionChanged += (_, _) =>
        {
            edited.Provider = Providers[provider.SelectedIndex].Provider;
            ShowProvider();
        };
        model.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => edited.SetModel(model.Text.Trim())));
        address.TextChanged += (_, _) => edited.OllamaAddress = address.Text.Trim();
        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false;
            try
            {
                var current = model.Text;
                model.ItemsSource = await catalog.ListAsync(edited, edited.RequiresKey ? credentials.Load(edited.Provider) : null, CancellationToken.None);
                model.Text = current;
                status.Text = $"{((IReadOnlyList<string>)model.ItemsSource).Count} models listed.";
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or ArgumentException or System.Text.Json.JsonException or TaskCanceledException)
            { status.Text = ex.Message; }
            finally { refresh.IsEnabled = true; }
        };
        saveKey.Click += (_, _) =>
        {
            try
            {
                var value = key.Password.Trim();
                if (value.Length == 0 || value.Any(char.IsWhiteSpace)) throw new ArgumentException("Enter an API key without spaces.");
                credentials.Save(edited.Provider, value);
                key.Clear();
                status.Text = "Key saved for " + edited.ProviderName + ".";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        removeKey.Click += (_, _) =>
        {
            try { credentials.Delete(edited.Provider); status.Text = "Key removed for " + edited.ProviderName + "."; }
            catch (Exception ex) { status.Text = ex.Message; }
        };

        var ok = new Button { Content = "Save", MinWidth = 90, Margin = new Thickness(4), IsDefault = true, ToolTip = "Save the provider, model and speech accounts." };
        ok.Click += (_, _) =>
        {
            try
            {
                edited.Validate();
                speech.SavePending();
                save(edited.Copy());
                DialogResult = true;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, Margin = new Thickness(4), IsCancel = true };
        Closed += (_, _) => { key.Clear(); speech.ClearSecrets(); };
        var panel = new DockPanel();
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12), Children = { ok, cancel } };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = panel;
        DialogHelp.Install(this, nameof(AiSetupWindow));
    }
}
