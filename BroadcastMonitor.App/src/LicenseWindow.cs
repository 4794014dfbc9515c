/*
 * Shows the application's license state and lets the user register, check the license, deactivate,
 * manage activated computers, and save or import offline activation and release files. Licensing
 * actions go through Run, which allows one operation at a time in the operation field and turns
 * failures into message text. A one-second timer calls UpdateDetails, which redraws the license
 * card and sets which buttons are enabled, so buttons come back once that operation finishes.
 * Registration starts a link, shows the user code and polls until approval; an accepted callback
 * URI can also restart polling. Closing first cancels the shared token and waits for the running
 * operation, and only then lets the window close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Threading;
using Microsoft.Win32;
using TortaBex;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Builds its whole layout in code, in the constructor. All licensing state comes from
/// AppLicensing.Client, and every button handler expects that client to be non-null whenever its
/// button is enabled.
/// </summary>
sealed class LicenseWindow : Window
{
    private readonly TextBlock details;
    private readonly TextBlock status;
    private readonly WrapPanel licenseFields;
    private readonly Border licenseCard;
    /// <summary>
    /// Last composite key used to build licenseFields. It lets the timer skip rebuilding the field
    /// panel when nothing it depends on has changed.
    /// </summary>
    private string? detailsKey;
    private readonly TextBlock message;
    private readonly TextBox code;
    private readonly StackPanel computers;
    private readonly Button register, refresh, devices, deactivate;
    private readonly Button offlineRequest, offlineImport, offlineRelease, openRequestFolder;
    /// <summary>
    /// Folder of the last saved request file. It is set only by ShowSavedRequest, which is also the
    /// only place that shows the button that opens it.
    /// </summary>
    private string? requestFolder;
    /// <summary>
    /// Cancelled by the Closing handler or StopAsync. Every client call and delay takes its token,
    /// and Run refuses new work once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// The single tracked operation. While it is incomplete, Run ignores new requests and
    /// UpdateDetails disables the action buttons.
    /// </summary>
    private Task operation = Task.CompletedTask;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// pendingLink stays true from the start of a registration until a poll succeeds. While it is
    /// set, the offline and deactivate buttons are disabled. allowClose lets the second Close call
    /// pass the Closing handler.
    /// </summary>
    private bool pendingLink, allowClose;

    internal LicenseWindow()
    {
        Title = "License — Broadcast Monitor"; Width = 740; Height = 740;
        MinWidth = 500; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Applies the application's implicit Window style, because a window built in code does not
        // pick it up on its own.
        SetResourceReference(StyleProperty, typeof(Window));
        // The native window handle exists only from SourceInitialized onward, so the title bar can
        // be themed no earlier.
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        details = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        status = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold };
        licenseFields = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; licenseCard = new Border();
        message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        code = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed, FontSize = 24, Margin = new Thickness(0,4,0,12) };
        computers = new StackPanel();
        register = new Button { Content = "Register / Change license" };
        refresh = new Button { Content = "Check license" };
        devices = new Button { Content = "Manage computers" };
        deactivate = new Button { Content = "Deactivate this computer" };
        offlineRequest = new Button { Content = "Save offline activation request" };
        offlineImport = new Button { Content = "Import offline license" };
        offlineRelease = new Button { Content = "Save offline release request" };
        openRequestFolder = new Button { Content = "Open containing folder", Visibility = Visibility.Collapsed };
        // Offline activation request: a cancelled save dialog returns null and ends the action
        // before the client is called.
        offlineRequest.Click += (_,_) => Run(async () => { var path = OfflineSavePath("ActivationRequest"); if (path is null) return; await AppLicensing.Client!.ExportOfflineRequestAsync(path, closing.Token); ShowSavedRequest(path, "Upload this request to www.lanlatec.biz/softwareoffline.php, then import the returned license."); });
        offlineImport.Click += (_,_) => Run(async () => { var dialog = new OpenFileDialog { Title = "Import offline license", Filter = "Offline license (*.json)|*.json", CheckFileExists = true }; if (dialog.ShowDialog(this) != true) return; await AppLicensing.Client!.ImportOfflineActivationAsync(dialog.FileName, closing.Token); message.Text = "Permanent offline activation complete. No Internet license checks are required."; });
        // IsPermanentOffline is read before the export, so the confirmation appears only when this
        // computer is really released. Otherwise the export re-saves an earlier release request,
        // and the message wording follows the same flag.
        offlineRelease.Click += (_,_) => Run(async () => { var releasing = AppLicensing.Client!.IsPermanentOffline; if (releasing && MessageBox.Show(this, "After the release request is saved, this computer will be deactivated. Upload the file to your account to free its seat. Continue?", "Release offline activation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; var path = OfflineSavePath("ReleaseRequest"); if (path is null) return; await AppLicensing.Client!.ExportOfflineReleaseAsync(path, closing.Token); ShowSavedRequest(path, releasing ? "This computer is deactivated. Upload the release request to www.lanlatec.biz/softwareoffline.php to free the seat." : "Saved a copy of your previous release request. Upload it to www.lanlatec.biz/softwareoffline.php to reclaim that activation's seat."); });
        // UseShellExecute lets the shell open the folder path in the file browser. Any failure is
        // shown in the message instead of being thrown.
        openRequestFolder.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(requestFolder!) { UseShellExecute = true }); } catch (Exception error) { message.Text = $"Could not open {requestFolder}: {error.Message}"; } };

        var stack = new StackPanel { Margin = new Thickness(22) };
        stack.Children.Add(new TextBlock { Text = "Broadcast Monitor", FontSize = 26, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(Label("License & computers", 14));
        var licenseStack = new StackPanel();
        licenseStack.Children.Add(status);
        licenseStack.Children.Add(details);
        licenseStack.Children.Add(licenseFields);
        licenseCard.Child = licenseStack;
        licenseCard.Padding = new Thickness(18);
        licenseCard.CornerRadius = new CornerRadius(6);
        licenseCard.Margin = new Thickness(0, 18, 0, 16);
        licenseCard.SetResourceReference(Control.BackgroundProperty, "PanelBrush");
        stack.Children.Add(licenseCard);
        var actions = new WrapPanel();
        foreach (var button in new[] { register, refresh }) { button.Margin = new Thickness(0,0,8,8); actions.Children.Add(button); }
        var purchase = new Button { Content = "Purchase Broadcast Monitor", ToolTip = "https://www.lanlatec.biz/software.php?product=broadcastmonitor", Margin = new Thickness(0,0,8,8) };
        purchase.Click += (_, _) => {
            try { Process.Start(new ProcessStartInfo("https://www.lanlatec.biz/software.php?product=broadcastmonitor") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "Could not open your browser. Visit https://www.lanlatec.biz/software.php?product=broadcastmonitor\n\n" + ex.Message, "Broadcast Monitor", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        actions.Children.Add(purchase);
        stack.Children.Add(actions);
        stack.Children.Add(Label("For a computer without Internet access, save an activation request and upload it at www.lanlatec.biz/softwareoffline.php from another computer. Import the returned license here."));
        var offlineActions = new WrapPanel();
        foreach (var b in new[] { offlineRequest, offlineImport, offlineRelease }) { b.Margin = new Thickness(0, 0, 8, 8); offlineActions.Children.Add(b); }
        stack.Children.Add(offlineActions);
        AutomationProperties.SetName(code, "Registration code");
        stack.Children.Add(code);
        stack.Children.Add(message);
        stack.Children.Add(openRequestFolder);
        stack.Children.Add(new TextBlock { Text = "Computers", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,14,0,4) });
        stack.Children.Add(Label("Review connected computers or release an activation for another device."));
        var computerActions = new WrapPanel { Margin = new Thickness(0,10,0,12) };
        foreach (var b in new[] { devices, deactivate }) { b.Margin = new Thickness(0,0,8,8); computerActions.Children.Add(b); }
        stack.Children.Add(computerActions);
        stack.Children.Add(computers);
        // IsCancel makes Escape trigger this button, so keyboard dismissal also goes through the
        // Closing handler.
        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,12,0,0) };
        close.Click += (_,_) => Close();
        var buttonRow = new DockPanel { Margin = new Thickness(0) };
        var buttonBorder = new Border { Child = close, Padding = new Thickness(22, 0, 22, 16) };
        DockPanel.SetDock(buttonBorder, Dock.Bottom);
        buttonRow.Children.Add(buttonBorder);
        // Added last, so it fills the DockPanel space left after the bottom-docked Close row. Long
        // content scrolls while Close stays visible.
        buttonRow.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        buttonRow.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
        Content = buttonRow;
        DialogHelp.Install(this, "LicenseWindow");
        register.Click += (_,_) => Run(LinkAsync);
        refresh.Click += (_,_) => Run(async () => { await AppLicensing.Client!.RefreshAsync(closing.Token); message.Text = "License checked."; });
        devices.Click += (_,_) => Run(LoadComputersAsync);
        deactivate.Click += (_,_) => {
            // The confirmation runs before Run, so declining never occupies the operation slot.
            // After success the computer list is cleared because it no longer describes a linked
            // installation.
            if (MessageBox.Show(this, "Deactivate this computer? Licensed scopes, video files, and all outputs will stop. Free Picture and Clock features remain available.", "Deactivate", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Run(async () => { await AppLicensing.Client!.DeactivateAsync(closing.Token); computers.Children.Clear(); message.Text = "This computer is deactivated."; });
        };
        timer.Tick += (_, _) => UpdateDetails();
        // The details are filled once on load so the first paint is current, and the timer starts
        // only then.
        Loaded += (_, _) => { UpdateDetails(); timer.Start(); };
        // The first close attempt is cancelled so the running operation can see the token and
        // stop. After it ends, Close is queued again with allowClose set. If the await throws,
        // allowClose is still set, so the next Close request goes through.
        Closing += async (_, e) =>
        {
            if (allowClose) return;
            e.Cancel = true; closing.Cancel(); timer.Stop();
            try { await operation; await Dispatcher.InvokeAsync(() => { allowClose = true; Close(); }); }
            catch { allowClose = true; }
        };
    }

    internal void RefreshDetails()
    {
        UpdateDetails();
    }

    internal void ReceiveCallback(Uri uri)
    {
        // Callbacks are ignored once closing has begun, and also when the client rejects the URI
        // (null client included).
        if (closing.IsCancellationRequested || AppLicensing.Client?.AcceptCallback(uri) != true) return;
        Activate();
        message.Text = "Registration callback received. Checking approval…";
        // The client accepts only the callback of its pending link, so a window opened after the
        // one that started the link polls for it too. Polling restarts only when nothing else is
        // running; otherwise the loop that is already polling picks up the approval.
        pendingLink = true;
        // The poll interval here is the fixed five seconds, because this window has no link
        // request to take an interval from.
        if (operation.IsCompleted && pendingLink) Run(() => PollAsync(5));
    }

    internal async Task StopAsync()
    {
        // Same sequence as the Closing handler, but it can be awaited by a caller that needs the
        // window fully closed.
        closing.Cancel(); timer.Stop();
        await operation;
        await Dispatcher.InvokeAsync(() => { allowClose = true; Close(); });
    }

    private void UpdateDetails()
    {
        var client = AppLicensing.Client;
        var license = client?.License;
        status.Text = AppLicensing.EditionDisplayName + " edition";
        // Edition text is rewritten on every tick. Values outside the listed editions fall to the
        // general text.
        details.Text = AppLicensing.Edition switch
        {
            ProductEdition.Free => "Picture and Clock views. Register to unlock additional scopes and Picture features.",
            ProductEdition.Express => "Full Picture features, additional scopes, Y/Y′ and parade modes. Output, video files, audio RTA, and user scope references require Professional edition.",
            ProductEdition.Professional => "All features.",
            _ => "All features unlocked.",
        };
        // A load error is shown only when no client exists, appended below the edition text.
        if (client is null && !string.IsNullOrEmpty(AppLicensing.Error))
            details.Text += "\n" + AppLicensing.Error;
        // Combines the license's string form, the offline expiry and CanSave. For example, if an
        // online check extends OfflineValidUntil, the key changes and the fields are rebuilt on
        // the next tick. CanSave is not displayed, but a change in it still forces a rebuild.
        var key = $"{license}|{client?.OfflineValidUntil}|{client?.CanSave}";
        if (detailsKey != key)
        {
            detailsKey = key;
            licenseFields.Children.Clear();
            if (license is not null)
            {
                AddField("Edition", AppLicensing.EditionDisplayName);
                AddField("License type", System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(license.LicenseModel ?? ""));
                AddField("Registered to", $"{license.AuthorizedUser?.FirstName} {license.AuthorizedUser?.LastName}".Trim());
                AddField("Email", license.AuthorizedUser?.Email);
                AddField("License expires", license.ExpiresAt?.ToLocalTime().ToString("g") ?? "No expiration");
                // client is non-null here because license was read from it. Permanent offline
                // takes precedence over any expiry date.
                AddField("Offline access until",
                    client!.IsPermanentOffline ? "Permanent — no Internet checks" :
                    client.OfflineValidUntil?.ToLocalTime().ToString("g") ?? "Online check required");
            }
        }
        // An empty message is collapsed so it leaves no gap between the code box and the folder
        // button.
        message.Visibility = string.IsNullOrWhiteSpace(message.Text) ? Visibility.Collapsed : Visibility.Visible;
        // idle is false while an operation runs or after closing begins, and every action button
        // depends on it.
        var idle = operation.IsCompleted && !closing.IsCancellationRequested;
        computers.IsEnabled = idle;
        register.IsEnabled = idle && client is not null && !client.IsPermanentOffline;
        offlineRequest.IsEnabled = idle && client is not null && !client.IsLinked && !pendingLink;
        offlineImport.IsEnabled = idle && client is not null && !client.IsLinked && !pendingLink;
        offlineRelease.IsEnabled = idle && client is not null && (client.IsPermanentOffline || client.HasOfflineRelease) && !pendingLink;
        refresh.IsEnabled = idle && client?.IsLinked == true && !client.IsPermanentOffline;
        // Managing computers stays available during a pending link because LoadComputersAsync
        // passes pendingLink on to the client.
        devices.IsEnabled = idle && client is not null && !client.IsPermanentOffline && (client.IsLinked || pendingLink);
        deactivate.IsEnabled = idle && client?.IsLinked == true && !client.IsPermanentOffline && !pendingLink;
    }

    private string? OfflineSavePath(string kind)
    {
        // Any kind other than "ReleaseRequest" gets the activation title. The file name has the
        // form BroadcastMonitor-ActivationRequest-STUDIO1.json for a machine named STUDIO1.
        var dialog = new SaveFileDialog
        {
            Title = "Save offline " + (kind == "ReleaseRequest" ? "release request" : "activation request"),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            FileName = $"BroadcastMonitor-{kind}-{Environment.MachineName}.json",
            Filter = "Request file (*.json)|*.json", DefaultExt = ".json", AddExtension = true
        };
        // ShowDialog returns null or false on cancel, and both become a null path.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private void ShowSavedRequest(string path, string instruction)
    {
        message.Text = "Saved to " + path + "\n" + instruction;
        requestFolder = Path.GetDirectoryName(path);
        openRequestFolder.Visibility = Visibility.Visible;
    }

    private static TextBlock Label(string text, double size = 12)
    {
        var label = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,3,0,4) };
        // A resource reference, not a fixed brush, so the muted color follows theme resource
        // changes.
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        return label;
    }

    private void AddField(string label, string? value)
    {
        // The fixed width makes the WrapPanel lay fields out as aligned columns that wrap with the
        // window width.
        var block = new StackPanel { Width = 250, Margin = new Thickness(0,0,14,10) };
        block.Children.Add(Label(label));
        // Blank values show "Not provided". For example, when both name parts are null,
        // "Registered to" trims to an empty string and shows that text.
        block.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "Not provided" : value, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
        licenseFields.Children.Add(block);
    }

    private void Run(Func<Task> action)
    {
        // Requests made while busy or closing are dropped silently, not queued.
        if (!operation.IsCompleted || closing.IsCancellationRequested) return;
        // ObserveAsync runs the action synchronously up to its first await, then stores the task.
        // The immediate UpdateDetails then disables the buttons until a later tick sees the task
        // complete.
        operation = ObserveAsync(action);
        UpdateDetails();
    }

    private async Task ObserveAsync(Func<Task> action)
    {
        // Cancellation is swallowed only when it comes from closing. Any other exception,
        // including a cancellation that does not come from closing, becomes a message. The
        // dispatcher checks avoid touching the UI after shutdown has begun.
        try { await action(); }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (!closing.IsCancellationRequested && Dispatcher.HasShutdownStarted is false)
            try { await Dispatcher.InvokeAsync(() => message.Text = "License request failed: " + ex.Message); }
            catch (Exception) when (Dispatcher.HasShutdownStarted) { }
        }
    }

    private async Task LinkAsync()
    {
        computers.Children.Clear();
        // AppProtocol.Register runs before the link starts, so it precedes any callback for that
        // link.
        AppProtocol.Register();
        var request = await AppLicensing.Client!.StartLinkAsync(true, closing.Token);
        // Set only after StartLinkAsync succeeds, so a failed start leaves the offline buttons
        // enabled.
        pendingLink = true;
        code.Text = request.UserCode; code.Visibility = Visibility.Visible;
        message.Text = "Enter this code on the account page and approve Broadcast Monitor. This window will update automatically.";
        LicensingClient.OpenBrowser(request);
        // Polls at the interval the link request supplies.
        await PollAsync(request.Interval);
    }

    private async Task PollAsync(int interval = 5)
    {
        // The loop ends on closing, or when pendingLink is cleared by a successful check here.
        while (!closing.IsCancellationRequested && pendingLink)
        {
            // Waits before each check, so with interval 5 the first check comes five seconds after
            // the start. Cancellation throws here and ends the loop through ObserveAsync.
            await Task.Delay(TimeSpan.FromSeconds(interval), closing.Token);
            var result = await AppLicensing.Client!.CheckLinkAsync(closing.Token);
            // After the first check the code box is hidden whatever the result.
            await Dispatcher.InvokeAsync(() => { code.Visibility = Visibility.Collapsed; });
            // A non-null result ends the pending link, and the computer list is then loaded as a
            // linked installation.
            if (result is not null) { pendingLink = false; message.Text = "License activated."; await LoadComputersAsync(); return; }
            await Dispatcher.InvokeAsync(() => message.Text = "Waiting for approval…");
        }
    }

    private async Task LoadComputersAsync()
    {
        // pendingLink tells the client whether it is listing for a link still awaiting approval.
        var list = await AppLicensing.Client!.ListInstallationsAsync(pendingLink, closing.Token);
        computers.Children.Clear();
        // For example, "3 of 5 activations used", taken from the list counts.
        computers.Children.Add(new TextBlock { Text = $"{list.UsedInstallations} of {list.MaxInstallations} activations used", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,10) });
        if (list.Installations.Length == 0)
            computers.Children.Add(Label("No computers are connected to this license."));
        foreach (var computer in list.Installations)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The current computer and permanent offline entries get a label but a disabled
            // button. Only other online activations can be released from here.
            var button = new Button
            {
                Content = computer.IsCurrent ? "This computer" : computer.PermanentOffline ? "Offline activation" : "Release",
                IsEnabled = !computer.IsCurrent && !computer.PermanentOffline,
                Margin = new Thickness(12, 0, 0, 0)
            };
            // The button is docked right before the text is added, so the text fills the remaining
            // width.
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = computer.DeviceName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(Label("Last connected: " + (computer.LastCheckin?.ToLocalTime().ToString("g") ?? "Unknown")));
            text.Children.Add(Label("Version: " + (computer.AppVersion ?? "Not available")));
            if (computer.PermanentOffline)
                text.Children.Add(Label("Release using a request file from that computer, or contact support if the computer is lost."));
            row.Children.Add(text);
            button.Click += (_, _) =>
            {
                if (MessageBox.Show(this, $"Release the activation for {computer.DeviceName}? An offline computer can retain access until its offline license expires.", "Release computer", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    Run(async () =>
                    {
                        // The pendingLink value is passed through. While a link is still pending,
                        // polling resumes at the default interval; otherwise the list is reloaded
                        // to show the freed seat.
                        await AppLicensing.Client!.ReleaseInstallationAsync(computer.InstallationKey, pendingLink, closing.Token);
                        if (pendingLink) await PollAsync();
                        else { message.Text = "Activation released."; await LoadComputersAsync(); }
                    });
            };
            var border = new Border { Child = row, Padding = new Thickness(14, 12, 14, 0), CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 0, 8) };
            // Uses the same panel brush as the license card, so each computer row follows the
            // theme.
            border.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
            computers.Children.Add(border);
        }
    }
}
