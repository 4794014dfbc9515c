using System.IO;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using BroadcastMonitor.Sony;

namespace BroadcastMonitor.App;

/// <summary>
/// Sends the exported LUT to the Sony cameras that are open as sources or saved: each camera that allows it
/// gets the .cube uploaded and activated as a Base Look in the chosen User slot.
/// </summary>
internal sealed class SonyLutUploadDialog : Window
{
    private sealed record Camera(VideoInputDescriptor Descriptor, CheckBox Selected, TextBlock State);

    internal SonyLutUploadDialog(InputSessionCoordinator sessions, Func<CubeLut> compose, string? lutName, SonyLutCameraConnections? connections)
    {
        Title = "Send to Sony Cameras";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel { Margin = new Thickness(20) };
        var list = new StackPanel();
        var slot = new ComboBox { ItemsSource = Enumerable.Range(1, 16).Select(number => "User " + number).ToArray(), SelectedIndex = 0, ToolTip = "The camera's user LUT slot the Base Look is written to." };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var send = new Button { Content = "Send", MinWidth = 90, Margin = new Thickness(4), IsDefault = true, ToolTip = "Upload the LUT to every selected camera and make it the active Base Look." };
        var find = new Button { Content = "Find cameras…", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), Visibility = connections is null ? Visibility.Collapsed : Visibility.Visible, ToolTip = "Search the network for saved and new Sony cameras." };
        var close = new Button { Content = "Close", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
        var cameras = new List<Camera>();
        var closing = new CancellationTokenSource();
        Closed += (_, _) => closing.Cancel();

        void ShowCameras()
        {
            list.Children.Clear();
            cameras.Clear();
            // The open cameras, then the saved ones, each once; a saved camera is reconnected before it is sent to.
            foreach (var descriptor in sessions.OpenInputs.Where(input => input.ProviderId == "sony").Concat(connections?.Saved() ?? []).DistinctBy(input => input.Id))
            {
                var camera = new Camera(descriptor, new CheckBox { Content = descriptor.DisplayName, IsChecked = true }, new TextBlock { Margin = new Thickness(24, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
                cameras.Add(camera);
                list.Children.Add(camera.Selected);
                list.Children.Add(camera.State);
            }
            if (cameras.Count == 0)
                list.Children.Add(new TextBlock { Text = "No Sony cameras are connected. Open a Sony camera as a source first.", TextWrapping = TextWrapping.Wrap });
            send.IsEnabled = cameras.Count > 0;
        }

        find.Click += async (_, _) => { await connections!.Find(this); ShowCameras(); };
        send.Click += async (_, _) =>
        {
            send.IsEnabled = false;
            var path = Path.Combine(Path.GetTempPath(), $"{(string.IsNullOrWhiteSpace(lutName) ? "BroadcastMonitor" : lutName)}-{Guid.NewGuid():N}.cube");
            try
            {
                var lut = await Task.Run(compose);
                await File.WriteAllTextAsync(path, lut.CubeText);
                foreach (var camera in cameras.Where(camera => camera.Selected.IsChecked == true))
                {
                    camera.State.Text = "Sending…";
                    try
                    {
                        if (connections is not null && !sessions.OpenInputs.Any(input => input.Id == camera.Descriptor.Id)) await connections.Reconnect(camera.Descriptor, closing.Token);
                        await using var route = await sessions.AcquireAsync(camera.Descriptor);
                        camera.State.Text = route.CameraControl is not ISonyLutControl control ? "This source can't take a LUT."
                            : await control.ReadLutAvailabilityAsync() switch
                            {
                                SonyLutAvailability.Ready => (await control.UploadAndActivateLutAsync(path, slot.SelectedIndex + 1)).Message,
                                SonyLutAvailability.Locked => "The camera's LUT settings are locked. Unlock them on the camera and send again.",
                                SonyLutAvailability.SelectionOnly => "This camera only selects LUTs already on it; copy the file to the camera card.",
                                _ => "This camera doesn't support Base Look upload."
                            };
                    }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or ArgumentException or OperationCanceledException)
                    { camera.State.Text = "Not sent: " + ex.Message; }
                }
                status.Text = "Finished. Each camera shows its result above.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            { status.Text = "Could not prepare the LUT: " + ex.Message; }
            finally
            {
                File.Delete(path);
                send.IsEnabled = cameras.Count > 0;
            }
        };

        content.Children.Add(new TextBlock { Text = $"Send {lutName ?? "the grade"} to these cameras:", Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
        content.Children.Add(list);
        ConfigurationLayout.Field(content, "Slot", slot);
        content.Children.Add(status);
        content.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Children = { find, send, close } });
        Content = content;
        ShowCameras();
        DialogHelp.Install(this, nameof(SonyLutUploadDialog));
    }
}
