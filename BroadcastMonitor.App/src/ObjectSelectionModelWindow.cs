/*
 * Shows a modal dialog that downloads a model pair into a chosen folder through an install
 * delegate. When the download succeeds, the dialog exposes the resulting folder through
 * ModelDirectory and lets the user confirm with DialogResult true. The constructor builds the
 * whole layout in code and wires the handlers. DownloadAsync locks the inputs, runs the delegate
 * with a cancellation token and restores the controls in its finally block. The busy,
 * closeRequested and dismissed flags are shared by DownloadAsync and the Closing and Closed
 * handlers, so closing during a download cancels it first and closes only after cleanup ends.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace BroadcastMonitor.App
{
    internal sealed class ObjectSelectionModelWindow : Window
    {
        private readonly TextBox folder = new()
        {
            Text = ObjectSelectionModelDownload.DefaultRoot,
            Name = "SelectionDownloadFolder",
            Margin = new Thickness(0, 6, 0, 6)
        };
        private readonly TextBlock status = new()
        {
            Text = "Ready. No download starts until you choose Download models.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10)
        };
        private readonly Button download = new()
        {
            Content = "Download models",
            Name = "SelectionDownloadStart",
            IsDefault = true
        };
        private readonly Button browse = new() { Content = "Change location…" };
        private readonly Button use = new()
        {
            Content = "Use these models",
            Name = "SelectionDownloadUse",
            IsEnabled = false
        };
        private readonly Button close = new() { Content = "Cancel", IsCancel = true };
        private readonly ProgressBar progress = new() { Height = 6, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
        /// <summary>
        /// Takes the trimmed folder path, a progress sink for status text and a cancellation token,
        /// and returns the installed model folder; the parameterless constructor supplies
        /// ObjectSelectionModelDownload.DownloadAsync, while the other constructor accepts any
        /// delegate of this shape.
        /// </summary>
        private readonly Func<string, IProgress<string>, System.Threading.CancellationToken, Task<string>> install;
        /// <summary>
        /// Token source of the running download, set in DownloadAsync and cleared in its finally
        /// block; it is null when idle, so the close handlers' ?.Cancel() then does nothing.
        /// </summary>
        private System.Threading.CancellationTokenSource? operation;
        /// <summary>
        /// True while a download runs; it blocks re-entry into DownloadAsync and makes Closing
        /// cancel the download instead of closing the window.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when a close was attempted during a download, so the finally block closes the window
        /// after cleanup and late progress messages stop overwriting the cancellation text.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Set once the window has closed; it stops progress updates and the deferred Close call in
        /// DownloadAsync.
        /// </summary>
        private bool dismissed;

        /// <summary>
        /// Folder returned by the last successful install; it is cleared when a download starts or
        /// the folder text changes.
        /// </summary>
        internal string? ModelDirectory { get; private set; }
        internal ObjectSelectionModelWindow()
            : this(ObjectSelectionModelDownload.DownloadAsync)
        {
        }

        internal ObjectSelectionModelWindow(
            Func<string, IProgress<string>, System.Threading.CancellationToken, Task<string>> install)
        {
            this.install = install;
            Title = "Object selection models";
            Width = 610;
            SizeToContent = SizeToContent.Height;
            // Keeps the window at least 320 units tall and otherwise leaves 64 units of the work
            // area free; for example, a 1040-unit work area gives a maximum of 976.
            MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 64);
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(StyleProperty, typeof(Window));
            SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

            // Link takes this struct by ref; assigning its only field before the first call makes
            // it definitely assigned, which C# requires for passing a local by ref.
            Sections sections;
            StackPanel content = new();
            content.Children.Add(new TextBlock
            {
                Text = "Get object selection models",
                FontSize = 24,
                FontWeight = FontWeights.SemiBold
            });
            content.Children.Add(new TextBlock
            {
                Text = "Download a free compatible MobileSAM model pair (about 43 MiB). "
                    + "No account, API key or Python setup is required. "
                    + "Selection runs locally after setup; video and images are not uploaded.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 10)
            });
            content.Children.Add(new TextBlock
            {
                Text = "Source: model-converter/MobileSAM on Hugging Face, a tested community conversion. "
                    + "The app verifies both model files before installation and includes license "
                    + "and attribution notices.",
                TextWrapping = TextWrapping.Wrap
            });
            sections.links = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            Link("Model source",
                "https://huggingface.co/model-converter/MobileSAM/tree/0d3b403339b4674a82493d5e97964dd78089ddc8",
                ref sections);
            Link("Upstream project / license",
                "https://github.com/upstream-author/MobileSAM/tree/f706ad9c4eb7f219c00d9050e46328518ffb65d2",
                ref sections);
            content.Children.Add(sections.links);

            StackPanel section = ConfigurationLayout.Section(content, "Installation");
            ConfigurationLayout.Field(section, "Download location",
                ConfigurationLayout.Beside(folder, browse));
            folder.SetResourceReference(Control.BackgroundProperty, "ControlBrush");
            folder.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            folder.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush");
            folder.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
            folder.Padding = new Thickness(6, 4, 6, 4);
            folder.BorderThickness = new Thickness(1);
            // Binds the tooltip to the box's own text, so a path too long for the box can still be
            // read in full.
            folder.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = folder });
            AutomationProperties.SetName(folder, "Object selection model download location");
            content.Children.Add(new TextBlock
            {
                Text = "A version folder is created here only after both files pass verification. "
                    + "Existing files are not replaced. Cancel removes partial downloads. "
                    + "You can also return to App settings and Browse to a complete compatible pair you already have.",
                TextWrapping = TextWrapping.Wrap
            });
            WrapPanel actions = new() { Margin = new Thickness(0, 10, 0, 0) };
            actions.Children.Add(download);
            section.Children.Add(actions);
            section.Children.Add(progress);
            section.Children.Add(status);
            content.Children.Add(new TextBlock
            {
                Text = "After download, choose Use these models, then Save in App settings to activate the model. "
                    + "Downloaded files remain available if you cancel App settings; the configuration is saved only by Save.",
                TextWrapping = TextWrapping.Wrap
            });

            StackPanel buttons = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            buttons.Children.Add(close);
            buttons.Children.Add(use);
            DockPanel root = new() { Margin = new Thickness(24) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            browse.Click += (_, _) =>
            {
                OpenFolderDialog dialog = new() { Title = "Choose where to store object selection models" };
                if (dialog.ShowDialog(this) == true)
                {
                    folder.Text = dialog.FolderName;
                }
            };
            // Any edit, including one from the browse dialog, drops the previous result, so Use
            // cannot confirm a result obtained for an earlier location.
            folder.TextChanged += (_, _) =>
            {
                ModelDirectory = null;
                use.IsEnabled = false;
            };
            download.Click += async (_, _) => await DownloadAsync();
            // Use is enabled only after install succeeds, so a caller that gets true from
            // ShowDialog can read ModelDirectory.
            use.Click += (_, _) => DialogResult = true;
            Closing += (_, args) =>
            {
                // During a download the first close is vetoed and the token is cancelled; the
                // finally block in DownloadAsync calls Close again once busy is false, and that
                // call passes through.
                if (busy)
                {
                    args.Cancel = true;
                    closeRequested = true;
                    operation?.Cancel();
                    status.Text = "Cancelling download and removing partial files…";
                }
            };
            Closed += (_, _) =>
            {
                dismissed = true;
                operation?.Cancel();
            };
            DialogHelp.Install(this, nameof(ObjectSelectionModelWindow));
        }

        private async Task DownloadAsync()
        {
            // Guards against starting a second download while one is active.
            if (busy)
            {
                return;
            }
            // A relative path is rejected before any state changes, so the controls stay enabled;
            // for example "models" fails, while a rooted path such as C:\models passes.
            if (!Path.IsPathFullyQualified(folder.Text.Trim()))
            {
                status.Text = "Choose a full download folder path.";
                return;
            }
            busy = true;
            closeRequested = false;
            ModelDirectory = null;
            // Locks every input except Cancel, whose caption changes so the user can still abort
            // the download through Closing.
            download.IsEnabled = browse.IsEnabled = folder.IsEnabled = use.IsEnabled = false;
            close.Content = "Cancel download";
            progress.Visibility = Visibility.Visible;
            progress.IsIndeterminate = true;
            using System.Threading.CancellationTokenSource cancellation = new();
            try
            {
                operation = cancellation;
                // Progress<T> posts each message to the UI context captured here, so a message can
                // arrive late; the check drops messages that arrive after the download ends, after
                // a close request or after the window has closed.
                ModelDirectory = await install(folder.Text.Trim(), new Progress<string>(message =>
                {
                    if (busy && !closeRequested && !dismissed)
                    {
                        status.Text = message;
                    }
                }), cancellation.Token);
                status.Text = "Models verified. Choose Use these models, then Save to activate the model.";
                use.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
                // A cancellation this token did not cause came from somewhere else inside install,
                // and it is shown as a timeout.
                status.Text = cancellation.IsCancellationRequested
                    ? "Download cancelled. Partial files removed."
                    : "Download timed out. Check the connection and retry.";
            }
            catch (Exception exception)
            {
                status.Text = "Could not install models: " + exception.Message;
            }
            finally
            {
                // Runs on every outcome; use is left as set above, which means it is enabled only
                // after success.
                busy = false;
                operation = null;
                download.IsEnabled = browse.IsEnabled = folder.IsEnabled = true;
                close.Content = "Cancel";
                progress.IsIndeterminate = false;
                progress.Visibility = Visibility.Collapsed;
                // Completes a close attempted mid-download; busy is already false, so Closing lets
                // this call through.
                if (closeRequested && !dismissed)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Adds a button to the shared links panel that opens the address; a launch failure is
        /// shown in the status text instead of propagating.
        /// </summary>
        private void Link(string label, string address, ref Sections header)
        {
            Button button = new() { Content = label };
            header.links.Children.Add(button);
            button.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute true has the shell open the address with its default
                    // handler, which a plain process start of an address cannot do.
                    Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
                }
                catch (Exception exception)
                {
                    status.Text = exception.Message;
                }
            };
        }

        /// <summary>
        /// LayoutKind.Auto lets the runtime choose the field layout of this private holder.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct Sections
        {
            public WrapPanel links;
        }
    }
}
