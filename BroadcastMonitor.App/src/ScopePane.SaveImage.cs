/*
 * Exports the current scope as a PNG file or as clipboard data. Dialogs choose size and
 * destination, ScopeImageExport renders under a 30-second timeout, and the PNG is encoded and
 * written on a worker thread. savingImage blocks reentry, and disposal is rechecked after each
 * dialog and await.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;

namespace BroadcastMonitor.App;

public partial class ScopePane
{
    private async void SaveImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (disposed || savingImage || !OutputAvailable) return;
        savingImage = true;
        var copyToClipboard = false;
        try
        {
            // Module and edition are copied to locals so the view factory uses the values current
            // at click time.
            var module = scopeModule;
            var capturedEdition = edition;
            // The using declaration disposes the exporter on every exit, including early returns
            // when a dialog is cancelled.
            using var exporter = new ScopeImageExport(view, () => module.CreateView(capturedEdition), OutputSource, OutputSecondSource, OutputAudioSource);
            var dialog = new SaveScopeImageDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true || disposed) return;
            copyToClipboard = dialog.CopyToClipboard;
            string? path = null;
            // The file dialog runs only for saving; for clipboard copies path stays null and is
            // never used.
            if (!copyToClipboard)
            {
                var file = new SaveFileDialog
                {
                    Title = "Save scope image",
                    Filter = "PNG image (*.png)|*.png",
                    DefaultExt = ".png",
                    AddExtension = true,
                    FileName = $"{ModuleId}-{DateTime.Now:yyyyMMdd-HHmmss}.png"
                };
                if (file.ShowDialog(Window.GetWindow(this)) != true || disposed) return;
                path = file.FileName;
            }
            DefaultsStatus.Text = "Rendering scope image…";
            // Cancellation surfaces as OperationCanceledException, which the catch below reports
            // as a timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var image = await exporter.RenderAsync(dialog.PixelWidth, dialog.PixelHeight, timeout.Token);
            if (copyToClipboard)
            {
                var data = await ScopeImageExport.CreateClipboardDataAsync(image);
                if (!disposed)
                {
                    // Passing true asks the clipboard to keep the data after the application
                    // exits.
                    Clipboard.SetDataObject(data, true);
                    DefaultsStatus.Text = $"Copied image: {dialog.PixelWidth} × {dialog.PixelHeight}";
                }
                return;
            }
            await Task.Run(() =>
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                using var stream = File.Create(path!);
                encoder.Save(stream);
            });
            if (!disposed) DefaultsStatus.Text = $"Saved image: {dialog.PixelWidth} × {dialog.PixelHeight}";
        }
        catch (Exception ex)
        {
            if (!disposed)
            {
                DefaultsStatus.Text = copyToClipboard ? "Image was not copied" : "Image was not saved";
                // A timeout suggests a smaller resolution; other errors show their own message.
                MessageBox.Show(Window.GetWindow(this), ex is OperationCanceledException ?
                    "Scope rendering timed out. Try a smaller resolution." : ex.Message,
                    copyToClipboard ? "Unable to copy scope image" : "Unable to save scope image", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally { savingImage = false; }
    }
}
