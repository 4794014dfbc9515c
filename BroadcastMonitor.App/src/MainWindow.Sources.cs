using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Sony;
using Microsoft.Win32;

namespace BroadcastMonitor.App;

/// <summary>Adding and removing sources: network streams, files, Sony cameras and cropped sources, and their thumbnails.</summary>
public partial class MainWindow
{
    private Task discovery = Task.CompletedTask;

    private bool HasThumbnail(VideoInputDescriptor input) =>
        thumbnails.HasLive(input.Id) || input.ProviderId == "test" ||
        input.ProviderId == "reference" && ReferenceFrame(input) is { ThumbnailPng.Length: > 0 } ||
        input.ProviderId == "media" && MediaRegistration(input) is { IsImage: true };

    private Task<BitmapSource?> LoadThumbnailAsync(VideoInputDescriptor input) =>
        thumbnails.GetAsync(input, MediaRegistration(input), ReferenceFrame(input));

    private MediaInputRegistration? MediaRegistration(VideoInputDescriptor input) =>
        input.ProviderId == "media" ? providers?.Media.Registrations.FirstOrDefault(source => source.Id == input.DeviceId) : null;

    private static ReferenceFrame? ReferenceFrame(VideoInputDescriptor input) =>
        input.ProviderId == "reference" ? ReferenceFramesWindow.LoadedFrames.FirstOrDefault(frame => frame.Id.ToString("N") == input.DeviceId) : null;

    private bool CanRemoveSource(VideoInputDescriptor input) => providers is not null && input.ProviderId is "media" or "crop" or "sony";

    /// <summary>Forgets an added file, stream, cropped source or Sony camera; panes showing it let it go first.</summary>
    private async Task RemoveSourceAsync(VideoInputDescriptor input)
    {
        if (providers is null) return;
        foreach (var pane in panes.Where(pane => pane.RoutedInputIds.Contains(input.Id)).ToArray()) await pane.DisconnectInputAsync(input.Id);
        switch (input.ProviderId)
        {
            case "media":
                providers.Media.Remove(input.DeviceId);
                settings.RecentSourceIds.Remove(input.Id);
                settings.RecentMediaSources.RemoveAll(source => source.Id == input.DeviceId);
                break;
            case "crop":
                providers.Cropped.Remove(input.DeviceId);
                break;
            case "sony":
                if (settings.SonyCameras.FirstOrDefault(camera => camera.Id == input.DeviceId) is { } camera)
                {
                    settings.SonyCameras.Remove(camera);
                    try { sonyCredentials.Delete(camera); }
                    catch (System.ComponentModel.Win32Exception ex) { StatusText.Text = "The camera's saved sign-in could not be removed: " + ex.Message; }
                }
                break;
        }
        SaveSettings();
        await catalog.RefreshProviderAsync(input.ProviderId);
    }

    private void RememberSource(VideoInputDescriptor input)
    {
        if (settings.RememberSource(input, MediaRegistration(input))) SaveSettings();
    }

    private async Task SaveInputDefaultsAsync(InputRoute route)
    {
        var assignment = tally.Get(route.Descriptor.Id);
        sourceDefaults = await Task.Run(() => SourceDefaultsFile.Save(SourceDefaultsFile.FilePath, route, assignment));
    }

    private void AddNetworkSource_Click(object sender, RoutedEventArgs e) => _ = AddNetworkSourceAsync(VisiblePanes().FirstOrDefault(), false);

    /// <summary>Adds a stream or receiver from the Add Source dialog, and shows it where it was asked for.</summary>
    private async Task AddNetworkSourceAsync(ScopePane? pane, bool second)
    {
        if (providers is null) return;
        if (!EditionPolicy.AllowsNetworkSourceSetup(AppLicensing.Edition))
        {
            MessageBox.Show(this, $"Adding network sources is not included in the {AppLicensing.EditionDisplayName} edition.", "Add network source");
            return;
        }
        var dialog = new AddSourceDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        if (!AppLicensing.CanUseLocation(dialog.SourceLocation, dialog.ReceiveRtmp))
        {
            MessageBox.Show(this, $"This kind of source is not included in the {AppLicensing.EditionDisplayName} edition.", "Add network source");
            return;
        }
        MediaInputRegistration registration;
        try
        {
            providers.Media.FfmpegExecutable = dialog.SelectedFfmpegExecutable;
            registration = providers.Media.Register(dialog.SourceLocation, dialog.SourceName, dialog.ReceiveRtmp, dialog.RtspTransport);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(this, ex.Message, "Add network source", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await catalog.RefreshProviderAsync(providers.Media.Id);
        RefreshInputs();
        var inputId = "media:" + registration.Id;
        if (dialog.UseForAllScopes) UseInAllCompatibleScopes(inputId);
        else if (dialog.StartPreview && pane is not null) pane.SelectCroppedInput(inputId, second);
    }

    private void AddFileSource_Click(object sender, RoutedEventArgs e)
    {
        if (VisiblePanes().FirstOrDefault() is { } pane) _ = AddFileSourceAsync(pane.InputSelector);
    }

    /// <summary>Adds video, audio or image files and selects the first in the selector that asked.</summary>
    private async Task AddFileSourceAsync(SourceSelector selector)
    {
        if (providers is null) return;
        var dialog = new OpenFileDialog
        {
            Title = "Add file", Multiselect = true,
            Filter = "Media files|*.mp4;*.mov;*.mxf;*.mkv;*.avi;*.m4v;*.mts;*.wav;*.mp3;*.flac;*.aac;*.m4a;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        string? first = null;
        foreach (var path in dialog.FileNames)
        {
            if (!AppLicensing.CanUseLocation(path))
            {
                MessageBox.Show(this, $"Playing files is not included in the {AppLicensing.EditionDisplayName} edition.", "Add file");
                return;
            }
            try { var id = "media:" + providers.Media.Register(path).Id; first ??= id; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            { MessageBox.Show(this, ex.Message, "Add file", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        await catalog.RefreshProviderAsync(providers.Media.Id);
        RefreshInputs();
        // A selector that does not list the file (an audio-only one in the picture's) keeps its input.
        if (first is not null && selector.ItemsSource is IEnumerable<VideoInputDescriptor> inputs && inputs.FirstOrDefault(input => input.Id == first) is { } added)
            selector.SelectedItem = added;
    }

    private void AddSonyCamera_Click(object sender, RoutedEventArgs e) => _ = AddSonyCameraAsync(VisiblePanes().FirstOrDefault(), false);

    /// <summary>Saves a Sony camera found on the network with its sign-in, live-view address and pinned fingerprint, then shows it where it was asked for.</summary>
    private async Task AddSonyCameraAsync(ScopePane? pane, bool second)
    {
        if (providers is null) return;
        var found = new ComboBox { DisplayMemberPath = nameof(SonyCameraInfo.DisplayName) };
        var user = new TextBox();
        var password = new PasswordBox();
        var status = new TextBlock { Text = "Looking for Sony cameras…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var content = new StackPanel { Margin = new Thickness(20) };
        foreach (var (label, control) in new (string, FrameworkElement)[] { ("Camera", found), ("User", user), ("Password", password) })
            ConfigurationLayout.Field(content, label, control);
        var save = new Button { Content = "Save camera", IsDefault = true, MinWidth = 100, Margin = new Thickness(4) };
        content.Children.Add(status);
        content.Children.Add(new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { save, new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(4) } }
        });
        var dialog = new Window
        {
            Title = "Add Sony camera", Owner = this, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = content
        };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        dialog.SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(dialog);
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                var cameras = await Task.Run(providers.Sony.Discover);
                found.ItemsSource = cameras;
                found.SelectedItem = cameras.FirstOrDefault();
                status.Text = cameras.Count == 0 ? "No Sony camera was found on this computer's networks." : "";
            }
            catch (InvalidOperationException ex) { status.Text = ex.Message; }
        };
        SonyCameraInfo? camera = null;
        save.Click += async (_, _) =>
        {
            if (found.SelectedItem is not SonyCameraInfo added) { status.Text = "Choose a camera found on the network."; return; }
            save.IsEnabled = false;
            try
            {
                var local = SonyConnectionSettings.LocalAddressFor(added.Address);
                var connection = new SonyConnectionSettings(user.Text.Trim(), password.Password, await Task.Run(() => providers.Sony.Fingerprint(added)), local);
                connection.Validate(added);
                if (settings.SonyCameras.Count >= 128) throw new ArgumentException("At most 128 Sony cameras can be saved.");
                sonyCredentials.Save(added, connection);
                camera = added;
                dialog.DialogResult = true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception) { status.Text = ex.Message; }
            finally { save.IsEnabled = true; }
        };
        if (dialog.ShowDialog() != true || camera is null) return;
        settings.SonyCameras.RemoveAll(saved => saved.Id == camera.Id);
        settings.SonyCameras.Add(camera);
        SaveSettings();
        await catalog.RefreshProviderAsync(providers.Sony.Id);
        RefreshInputs();
        pane?.SelectCroppedInput("sony:" + camera.Id, second);
    }

    private void AddCroppedSource_Click(object sender, RoutedEventArgs e)
    {
        if (VisiblePanes().FirstOrDefault() is { } pane) EditCroppedSource(pane, null, false);
    }

    /// <summary>Adds a cropped source (one cell of a grid over another input), or edits one, and shows it in the pane.</summary>
    private void EditCroppedSource(ScopePane pane, string? id, bool second)
    {
        if (providers is null) return;
        if (!EditionPolicy.AllowsCroppedSources(AppLicensing.Edition))
        {
            MessageBox.Show(this, $"Cropped sources are not included in the {AppLicensing.EditionDisplayName} edition.", "Cropped source");
            return;
        }
        var existing = providers.Cropped.Registrations.FirstOrDefault(crop => "crop:" + crop.Id == id) ?? new CroppedSourceRegistration();
        var originals = catalog.Inputs.Where(input => input.HasVideo && input.ProviderId != "crop").ToArray();
        var input = new ComboBox { ItemsSource = originals, DisplayMemberPath = nameof(VideoInputDescriptor.DisplayName),
            SelectedItem = originals.FirstOrDefault(candidate => candidate.Id == existing.InputId) ?? originals.FirstOrDefault(candidate => candidate.Id == pane.InputId) };
        var name = new TextBox { Text = existing.DisplayName };
        var columns = new TextBox { Text = existing.Columns.ToString() };
        var rows = new TextBox { Text = existing.Rows.ToString() };
        var column = new TextBox { Text = existing.Column.ToString() };
        var row = new TextBox { Text = existing.Row.ToString() };
        var inset = new TextBox { Text = existing.Inset.ToString() };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var content = new StackPanel { Margin = new Thickness(20) };
        foreach (var (label, control) in new (string, FrameworkElement)[] { ("Original input", input), ("Name", name), ("Grid columns", columns),
            ("Grid rows", rows), ("Column", column), ("Row", row), ("Inset (pixels)", inset) })
            ConfigurationLayout.Field(content, label, control);
        var save = new Button { Content = "Save", IsDefault = true, MinWidth = 90, Margin = new Thickness(4) };
        content.Children.Add(status);
        content.Children.Add(new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { save, new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(4) } }
        });
        var dialog = new Window
        {
            Title = "Cropped source", Owner = this, Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = content
        };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        CroppedSourceRegistration? saved = null;
        save.Click += (_, _) =>
        {
            static int Number(TextBox box) => int.TryParse(box.Text.Trim(), out var value) ? value : -1;
            try
            {
                var registration = existing with
                {
                    DisplayName = name.Text.Trim(), InputId = (input.SelectedItem as VideoInputDescriptor)?.Id ?? "",
                    Columns = Number(columns), Rows = Number(rows), Column = Number(column), Row = Number(row), Inset = Number(inset)
                };
                registration.Validate();
                providers.Cropped.Register(registration);
                saved = registration;
                dialog.DialogResult = true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { status.Text = ex.Message; }
        };
        if (dialog.ShowDialog() != true || saved is null) return;
        _ = ShowCroppedAsync();

        async Task ShowCroppedAsync()
        {
            await catalog.RefreshProviderAsync(providers.Cropped.Id);
            RefreshInputs();
            pane.SelectCroppedInput("crop:" + saved.Id, second);
        }
    }

    private void RefreshSources_Click(object sender, RoutedEventArgs e) => _ = catalog.RefreshAsync();

    /// <summary>Looks again for the sources that come and go by themselves: OMT and NDI senders, DeckLink devices and ZENVAREX publishers.</summary>
    private async Task RefreshDiscoveredSourcesAsync()
    {
        foreach (var provider in providers?.Inputs.Where(provider => provider.Id is "omt" or "ndi" or "decklink" or "zenvarex") ?? [])
        {
            try { await catalog.RefreshProviderAsync(provider.Id); }
            catch (Exception ex) { DiagnosticLog.Write("Discovery", $"Provider {provider.Id} failed", ex); }
        }
    }
}
