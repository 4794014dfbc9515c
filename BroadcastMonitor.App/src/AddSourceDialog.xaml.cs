/*
 * Collects the settings for one network video source: either a URL the app pulls from (RTSP, HTTP,
 * UDP, SRT, OMT) or a local SRT or RTMP listener that a camera pushes to. Every input change goes
 * through Setup_Changed into RefreshSetup. RefreshSetup toggles panels, builds the address to
 * enter on the camera, and starts a background FFmpeg check keyed on protocol, receiver need and
 * executable. Add and Test both run PrepareNetworkSourceAsync for the edition and FFmpeg checks;
 * Test then holds a live connection open and polls frames on a timer until it is stopped. Token
 * sources linked to the window lifetime, a test version counter and a few flags stop stale async
 * results from reaching the UI, and make closing wait for a running test.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.CommonInputs;

namespace BroadcastMonitor.App;

public partial class AddSourceDialog : Window
{
    /// <summary>
    /// Cancelled in the Closed handler, or earlier when closing has to wait for a test; every
    /// linked token source below derives from it, so async handlers check it before touching
    /// controls.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Blocks a second discovery from starting while the first one is still awaited.
    /// </summary>
    private bool discoveringCameras;
    /// <summary>
    /// The pending ONVIF stream-address request; a newer selection, Add or Test cancels it.
    /// </summary>
    private CancellationTokenSource cameraLookup;
    private CancellationTokenSource networkTestCancellation;
    /// <summary>
    /// Non-null only while a test runs; Test_Click uses it to decide between starting and stopping,
    /// and Closing waits on it.
    /// </summary>
    private Task networkTestTask;
    /// <summary>
    /// Raised for each new test and each invalidation, so a frame converted on a worker thread
    /// after a settings change is dropped.
    /// </summary>
    private int networkTestVersion;
    /// <summary>
    /// networkTestRendering stops timer ticks from overlapping; the two closing flags let
    /// StopTestBeforeClosing defer one close and then let the second Close call through.
    /// </summary>
    private bool networkTestRendering, networkTestInvalidated, closeAfterNetworkTest, closingNetworkTest;
    /// <summary>
    /// Last source mode index seen, so the port default is reset only when the mode really changes.
    /// </summary>
    private int previousMode;
    /// <summary>
    /// Guards Setup_Changed, because writing PortBox.Text raises the same change event again.
    /// </summary>
    private bool updating;
    private bool validating;
    /// <summary>
    /// Used when interface enumeration throws; otherwise the constructor replaces both values.
    /// </summary>
    private readonly string defaultAddress = "0.0.0.0";
    private readonly string preferredCameraAddress = "127.0.0.1";
    /// <summary>
    /// The "protocol|receiver|executable" key of the last started check, so repeated refreshes with
    /// unchanged inputs do not start the check again.
    /// </summary>
    private string ffmpegCheckKey;
    private CancellationTokenSource ffmpegCheck;

    public AddSourceDialog()
    {
        InitializeComponent();
        DialogHelp.Install(this, "AddSourceDialog");
        DialogPlacement.Install(this);
        // Hides the RTMP receive mode unless the edition allows RTMP receiving.
        RtmpModeItem.Visibility = EditionPolicy.AllowsRtmpReceive(AppLicensing.Edition)
            ? Visibility.Visible
            : Visibility.Collapsed;
        SourceHint.Text = "Enter an RTSP, HTTP, HTTPS, UDP, SRT, or OMT URL (omt://host:port). OMT sender lists update automatically in the background.";
        SelectedFfmpegExecutable = FfmpegRuntime.PreferredExecutable;
        try
        {
            var addresses = ReceiveAddressChoices.Order(
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                        adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(adapter =>
                    {
                        var properties = adapter.GetIPProperties();
                        var gateway = properties.GatewayAddresses.Any(item =>
                            item.Address.AddressFamily == AddressFamily.InterNetwork && !item.Address.Equals(IPAddress.Any));
                        return properties.UnicastAddresses
                            .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
                            .Select(item => new ReceiveAddressCandidate(item.Address.ToString(), gateway));
                    }));
            defaultAddress = ReceiveAddressChoices.Default(addresses);
            preferredCameraAddress = defaultAddress == "0.0.0.0" ? "127.0.0.1" : defaultAddress;
            // The wildcard and loopback addresses are always offered; Distinct removes duplicates
            // if one of them is already listed.
            AddressBox.ItemsSource = addresses.Concat(["0.0.0.0", "127.0.0.1"]).Distinct().ToArray();
        }
        catch (NetworkInformationException) { }
        // Reached when enumeration threw or found nothing, so the combo box always has choices.
        if (AddressBox.Items.Count == 0) AddressBox.ItemsSource = new[] { "0.0.0.0", "127.0.0.1" };
        AddressBox.SelectedItem = defaultAddress;
        // Hides profiles that use source mode 2 (RTMP receive) when the edition does not allow it.
        CameraProfileBox.ItemsSource = CameraSetupProfiles.All.Where(profile =>
            profile.SourceMode != 2 || EditionPolicy.AllowsRtmpReceive(AppLicensing.Edition)).ToArray();
        CameraProfileBox.SelectedIndex = 0;
        // Sets the initial panel state directly, because the change handlers return early while
        // named controls are still null during InitializeComponent.
        RefreshSetup();
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        // Cancelling here makes every pending async handler skip its UI updates after the window
        // is gone.
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            ffmpegCheck?.Cancel();
            cameraLookup?.Cancel();
        };
        // May cancel the close and repeat it once a running test has finished.
        Closing += StopTestBeforeClosing;
    }

    private CameraSetupProfile SelectedCameraProfile => CameraProfileBox.SelectedItem as CameraSetupProfile;

    /// <summary>
    /// Source mode indexes: 0 pulls from a URL, 1 listens for SRT, 2 listens for RTMP.
    /// </summary>
    public bool ReceiveRtmp => SourceModeBox.SelectedIndex == 2;
    public bool IsReceiving => SourceModeBox.SelectedIndex > 0;
    public string RtspTransport => RtspTransportBox.SelectedIndex == 1 ? "udp" : "tcp";
    /// <summary>
    /// Only the checkbox that matches the current mode counts; URLs that are neither OMT nor RTSP
    /// never start a preview.
    /// </summary>
    public bool StartPreview => IsReceiving ? StartPreviewBox.IsChecked == true :
        OmtInputProvider.IsOmt(LocationBox.Text.Trim()) ? StartOmtPreviewBox.IsChecked == true :
        NetworkStreamOptions.IsRtsp(LocationBox.Text.Trim()) && StartRtspPreviewBox.IsChecked == true;
    public bool UseForAllScopes { get; private set; }
    public string SelectedFfmpegExecutable { get; private set; }
    /// <summary>
    /// An empty string means no FFmpeg protocol applies, and RefreshSetup hides the FFmpeg panel.
    /// </summary>
    private string FfmpegProtocol => IsReceiving
        ? ReceiveRtmp ? "rtmp" : "srt"
        : NetworkStreamOptions.FfmpegUrlProtocol(LocationBox.Text);

    /// <summary>
    /// In receive modes this builds the listener address, so reading it can throw ArgumentException
    /// for a bad port, latency or RTMP path.
    /// </summary>
    public string SourceLocation => IsReceiving
        ? BuildReceiverAddress((AddressBox.SelectedItem as string) ?? "0.0.0.0", true)
        : LocationBox.Text.Trim();

    /// <summary>
    /// With no name entered the default is, for example, "SRT receiver · 7001", the URL host, or
    /// the file name when the location is not an absolute non-file URI.
    /// </summary>
    public string SourceName => string.IsNullOrWhiteSpace(NameBox.Text)
        ? IsReceiving ? $"{(ReceiveRtmp ? "RTMP" : "SRT")} receiver · {PortBox.Text.Trim()}"
            : Uri.TryCreate(SourceLocation, UriKind.Absolute, out var source) && !source.IsFile
                ? source.Host
                : Path.GetFileName(SourceLocation)
        : NameBox.Text.Trim();

    private string BuildReceiverAddress(string host, bool listener = false)
    {
        if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
            throw new ArgumentException("Enter a listening port between 1 and 65535.");
        if (!ReceiveRtmp)
        {
            // Latency is entered in milliseconds and written multiplied by 1000. Invariant
            // formatting keeps the digits free of culture separators.
            if (!int.TryParse(LatencyBox.Text, out var latency) || latency is < 20 or > 10000)
                throw new ArgumentException("Enter a latency between 20 and 10000 milliseconds.");
            return FormattableString.Invariant(
                $"srt://{host}:{port}?mode={(listener ? "listener" : "caller")}&latency={latency * 1000}");
        }
        var application = ApplicationBox.Text.Trim().Trim('/');
        var streamKey = StreamKeyBox.Text.Trim();
        if (string.IsNullOrEmpty(application) || string.IsNullOrEmpty(streamKey))
            throw new ArgumentException("Enter an RTMP application and stream key.");
        return $"rtmp://{host}:{port}/{string.Join("/", application.Split('/').Select(Uri.EscapeDataString))}/{Uri.EscapeDataString(streamKey)}";
    }

    /// <summary>
    /// Returns while AddButton is null, because the event also fires during InitializeComponent. A
    /// profile other than "manual" also switches the source mode, and a profile with an RTSP path
    /// rebuilds the URL from the camera fields.
    /// </summary>
    private void CameraProfile_Changed(object sender, RoutedEventArgs e)
    {
        if (AddButton == null || SelectedCameraProfile is not { } profile) return;
        CameraInstructions.Text = profile.Instructions;
        CameraFields.Visibility = profile.RtspPath == null ? Visibility.Collapsed : Visibility.Visible;
        CameraDocumentationButton.Visibility = string.IsNullOrEmpty(profile.Documentation)
            ? Visibility.Collapsed : Visibility.Visible;
        if (profile.Id != "manual") SourceModeBox.SelectedIndex = profile.SourceMode;
        if (profile.RtspPath != null)
        {
            CameraPathBox.Text = profile.RtspPath;
            CameraFields_Changed(sender, e);
        }
    }

    private void CameraFields_Changed(object sender, RoutedEventArgs e)
    {
        if (AddButton == null || SelectedCameraProfile?.RtspPath == null || string.IsNullOrWhiteSpace(CameraHostBox.Text))
            return;
        try
        {
            var host = CameraHostBox.Text.Trim().Trim('[', ']');
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
                throw new ArgumentException("Enter a camera IP address or hostname.");
            if (!int.TryParse(CameraPortBox.Text, out var port) || port < 1 || port > 65535)
                throw new ArgumentException("Enter an RTSP port between 1 and 65535.");
            var path = CameraPathBox.Text.Trim();
            var pathAndQuery = path.Split('?', 2);
            var builder = new UriBuilder("rtsp", host, port) { Path = pathAndQuery[0] };
            if (pathAndQuery.Length == 2) builder.Query = pathAndQuery[1];
            LocationBox.Text = builder.Uri.AbsoluteUri;
        }
        catch (ArgumentException exception)
        {
            // On invalid input LocationBox keeps its old text and Add stays disabled until the
            // next refresh.
            SetupStatus.Text = exception.Message;
            AddButton.IsEnabled = false;
        }
    }

    private async void DiscoverCameras_Click(object sender, RoutedEventArgs e)
    {
        if (discoveringCameras) return;
        discoveringCameras = true;
        DiscoverCamerasButton.IsEnabled = false;
        CameraDiscoveryStatus.Text = "Searching active networks for ONVIF cameras…";
        try
        {
            var cameras = await NetworkCameraDiscovery.DiscoverAsync(lifetime.Token);
            // The discovery may finish after the window closed; then its results are ignored.
            if (lifetime.IsCancellationRequested) return;
            DiscoveredCamerasBox.ItemsSource = cameras;
            DiscoveredCamerasBox.Visibility = cameras.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            CameraDiscoveryStatus.Text = cameras.Count == 0
                ? "No ONVIF cameras replied. Many broadcast cameras do not advertise ONVIF; use a manual profile, or Sony/NDI input discovery."
                : $"Found {cameras.Count} camera(s). Select one to request its RTSP stream address.";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (!lifetime.IsCancellationRequested)
                CameraDiscoveryStatus.Text = $"Discovery could not complete: {exception.Message}";
        }
        finally
        {
            // Runs on every exit path, so the button is always re-enabled.
            discoveringCameras = false;
            DiscoverCamerasButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each selection cancels the previous lookup and starts one linked to the window lifetime. If
    /// the current profile has no RTSP path, it switches to "generic-rtsp" so the camera fields are
    /// used.
    /// </summary>
    private async void DiscoveredCamera_Changed(object sender, RoutedEventArgs e)
    {
        if (validating || DiscoveredCamerasBox.SelectedItem is not DiscoveredNetworkCamera camera) return;
        cameraLookup?.Cancel();
        using var lookup = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        cameraLookup = lookup;
        if (SelectedCameraProfile?.RtspPath == null)
            CameraProfileBox.SelectedItem = CameraSetupProfiles.All.Single(profile => profile.Id == "generic-rtsp");
        CameraHostBox.Text = camera.Host;
        if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = camera.Name;
        CameraDiscoveryStatus.Text = "Requesting the camera's ONVIF stream address…";
        try
        {
            var streamUri = await NetworkCameraDiscovery.GetStreamUriAsync(camera, lookup.Token);
            // The reply is dropped if a newer selection replaced it, Add is running, or the mode
            // left URL pull (index 0).
            if (lookup.IsCancellationRequested || validating || SourceModeBox.SelectedIndex != 0) return;
            var uri = new Uri(streamUri);
            // An RTSP URI without an explicit port reports no port of its own, so 554 is used.
            CameraPortBox.Text = (uri.Port > 0 ? uri.Port : 554).ToString(CultureInfo.InvariantCulture);
            CameraPathBox.Text = uri.PathAndQuery;
            LocationBox.Text = streamUri;
            CameraDiscoveryStatus.Text = "Camera stream address loaded. Review it below, then add the source.";
        }
        catch (OperationCanceledException) when (lookup.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!lookup.IsCancellationRequested)
                CameraDiscoveryStatus.Text = "Camera found, but its stream address needs manual setup or ONVIF credentials. Select a profile and enter its documented RTSP path/URL; authenticated URLs are supported.";
        }
        finally
        {
            // The using statement disposes this source, so the field is cleared only if no newer
            // lookup has already replaced it.
            if (ReferenceEquals(cameraLookup, lookup)) cameraLookup = null;
        }
    }

    private void CameraDocumentation_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(SelectedCameraProfile?.Documentation)) return;
        // Shell execution opens the documentation link with the system's default handler.
        try { Process.Start(new ProcessStartInfo(SelectedCameraProfile.Documentation) { UseShellExecute = true }); }
        catch (Exception exception) { CameraDiscoveryStatus.Text = $"Documentation could not open: {exception.Message}"; }
    }

    private void Setup_Changed(object sender, RoutedEventArgs e)
    {
        if (SetupStatus == null || updating) return;
        // Any edit invalidates a running or shown test before the panels change.
        InvalidateNetworkTest();
        updating = true;
        try
        {
            if (SourceModeBox.SelectedIndex != previousMode)
            {
                // Only on a real mode change: 1935 for RTMP, otherwise 7001 (also set when
                // returning to URL mode, where the port is hidden).
                PortBox.Text = ReceiveRtmp ? "1935" : "7001";
                previousMode = SourceModeBox.SelectedIndex;
            }
            RefreshSetup();
        }
        finally
        {
            updating = false;
        }
    }

    private void RefreshSetup()
    {
        LocationPanel.Visibility = IsReceiving ? Visibility.Collapsed : Visibility.Visible;
        ReceiverPanel.Visibility = IsReceiving ? Visibility.Visible : Visibility.Collapsed;
        LatencyPanel.Visibility = ReceiveRtmp ? Visibility.Collapsed : Visibility.Visible;
        RtmpPathPanel.Visibility = ReceiveRtmp ? Visibility.Visible : Visibility.Collapsed;
        // Receive modes always need an external FFmpeg; for URLs NetworkStreamOptions decides.
        var externalReceiver = IsReceiving || NetworkStreamOptions.UsesExternalReceiver(LocationBox.Text.Trim());
        RtspSettingsPanel.Visibility = !IsReceiving && NetworkStreamOptions.IsRtsp(LocationBox.Text.Trim())
            ? Visibility.Visible : Visibility.Collapsed;
        OmtSettingsPanel.Visibility = !IsReceiving && OmtInputProvider.IsOmt(LocationBox.Text.Trim())
            ? Visibility.Visible : Visibility.Collapsed;
        if (!IsReceiving && OmtInputProvider.IsOmt(LocationBox.Text.Trim()))
            SourceHint.Text = EditionPolicy.AllowsOmt(AppLicensing.Edition)
                ? "OMT: enter omt://hostname:port. No external FFmpeg or NDI runtime is required. The Test button checks reception without adding the source."
                : "OMT input and output require Professional edition.";
        else SourceHint.Text = "Enter an RTSP, HTTP, HTTPS, UDP, SRT, or OMT URL (omt://host:port).";
        FfmpegPanel.Visibility = FfmpegProtocol.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FfmpegUsage.Text = externalReceiver
            ? "This source requires an external FFmpeg installation."
            : "This URL uses built-in FFmpeg support. External FFmpeg is optional and does not replace the decoder for this stream.";
        // Started without awaiting; CheckFfmpegAsync skips the work when its key is unchanged.
        // With no protocol, any pending check is cancelled and the key is cleared so a later
        // switch back checks again.
        if (FfmpegProtocol.Length > 0) _ = CheckFfmpegAsync();
        else
        {
            ffmpegCheck?.Cancel();
            ffmpegCheckKey = null;
        }
        SetupStatus.Text = "";
        AddButton.IsEnabled = !validating;
        // Test stays disabled while Add validates or while a running test is being cancelled; with
        // no test the null check yields true.
        TestButton.IsEnabled = !validating && (!networkTestCancellation?.IsCancellationRequested ?? true);
        if (!IsReceiving) return;
        try
        {
            var selectedHost = (AddressBox.SelectedItem as string) ?? "0.0.0.0";
            // A wildcard listener shows the camera the preferred address chosen in the constructor
            // instead of 0.0.0.0.
            var cameraHost = selectedHost == "0.0.0.0" ? preferredCameraAddress : selectedHost;
            // Caller form (listener false) is what the camera must be set to.
            CameraAddressBox.Text = BuildReceiverAddress(cameraHost);
            AddressHint.Text = selectedHost == "0.0.0.0"
                ? cameraHost == "127.0.0.1"
                    ? "Listening on all interfaces. The destination below is local-only; select a camera-network address for a remote camera."
                    : $"Listening on all interfaces. The camera destination below uses {cameraHost}."
                : "Listening on the selected network address.";
            ReceiverHint.Text = ReceiveRtmp
                ? $"Set the camera’s server to rtmp://{cameraHost}:{PortBox.Text}/{ApplicationBox.Text.Trim('/')} and stream key to {StreamKeyBox.Text}. Allow TCP port {PortBox.Text} through Windows Firewall. One publisher per port; stream keys are not authentication."
                : $"Set the camera to SRT Caller mode and allow UDP port {PortBox.Text} through Windows Firewall. One publisher per port. Preview may take a few seconds to appear; receiving resumes automatically after disconnects.";
        }
        catch (ArgumentException exception)
        {
            // Invalid port, latency or RTMP path clears the shown destination and blocks Add.
            SetupStatus.Text = exception.Message;
            CameraAddressBox.Text = "";
            AddButton.IsEnabled = false;
        }
    }

    private async void ChooseFfmpeg_Click(object sender, RoutedEventArgs e) => await OpenFfmpegSetupAsync();

    /// <summary>
    /// Skips the check when the key matches the last one unless forced by the Check button or by
    /// the setup window. Any earlier check is cancelled first, and the new source is linked to the
    /// window lifetime.
    /// </summary>
    private async Task CheckFfmpegAsync(bool force = false)
    {
        var protocol = FfmpegProtocol;
        if (protocol.Length == 0) return;
        var requireReceiver = IsReceiving || NetworkStreamOptions.UsesExternalReceiver(LocationBox.Text.Trim());
        var key = $"{protocol}|{requireReceiver}|{SelectedFfmpegExecutable}";
        if (!force && ffmpegCheckKey == key) return;
        ffmpegCheck?.Cancel();
        using var check = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        ffmpegCheck = check;
        ffmpegCheckKey = key;
        FfmpegStatus.Text = "Checking installed FFmpeg…";
        InstallFfmpegButton.Visibility = Visibility.Visible;
        try
        {
            // Runs on the thread pool so probing the executable does not block the dispatcher.
            var availability = await Task.Run(() => FfmpegRuntime.CheckAsync(protocol, SelectedFfmpegExecutable, requireReceiver, check.Token), check.Token);
            if (check.IsCancellationRequested) return;
            if (availability.IsCompatible)
            {
                // The check may resolve a different executable, so the key is rebuilt from it;
                // otherwise the next refresh with the same inputs would start the check again.
                SelectedFfmpegExecutable = availability.Executable;
                ffmpegCheckKey = $"{protocol}|{requireReceiver}|{SelectedFfmpegExecutable}";
            }
            FfmpegStatus.Text = availability.IsCompatible
                ? $"{availability.Version}" + (requireReceiver ? " — ready for " : " — optional external support for ") + protocol.ToUpperInvariant() + "."
                : availability.Message;
            FfmpegStatus.ToolTip = availability.Executable;
            InstallFfmpegButton.Visibility = Visibility.Visible;
            InstallFfmpegButton.IsEnabled = true;
        }
        catch (OperationCanceledException) when (check.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (!check.IsCancellationRequested)
            {
                FfmpegStatus.Text = "FFmpeg could not be checked: " + exception.Message;
                // Clearing the key lets the next refresh retry after a failure.
                ffmpegCheckKey = null;
            }
        }
        finally
        {
            // Leaves the field alone when a newer check has already taken its place.
            if (ReferenceEquals(ffmpegCheck, check)) ffmpegCheck = null;
        }
    }

    private async void CheckFfmpeg_Click(object sender, RoutedEventArgs e) => await CheckFfmpegAsync(force: true);

    private async void InstallFfmpeg_Click(object sender, RoutedEventArgs e) => await OpenFfmpegSetupAsync();
    private async void WinGetHelp_Click(object sender, RoutedEventArgs e) => await OpenFfmpegSetupAsync();

    /// <summary>
    /// Stops any running test first, because the modal setup window can change the executable the
    /// test uses. It returns if the window was closed while waiting.
    /// </summary>
    private async Task OpenFfmpegSetupAsync()
    {
        await StopNetworkTestAsync();
        if (lifetime.IsCancellationRequested) return;
        if (FfmpegSetupWindow.ShowFor(this, FfmpegProtocol, SelectedFfmpegExecutable,
            IsReceiving || NetworkStreamOptions.UsesExternalReceiver(LocationBox.Text.Trim())))
        {
            // After a confirmed setup, the preferred executable is read again and a forced check
            // runs, even when the inputs look unchanged.
            SelectedFfmpegExecutable = FfmpegRuntime.PreferredExecutable;
            InvalidateNetworkTest();
            await CheckFfmpegAsync(force: true);
        }
    }

    private void CopyAddress_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(CameraAddressBox.Text)) return;
        // Setting the clipboard throws COMException while another process holds it open.
        try { Clipboard.SetText(CameraAddressBox.Text); SetupStatus.Text = "Camera destination copied."; }
        catch (COMException) { SetupStatus.Text = "Clipboard is busy. Select and copy the address above."; }
    }

    /// <summary>
    /// Shared by Add and Test. Each check throws ArgumentException with a message for the status
    /// line, and reading SourceLocation can throw too. For RTMP or external-receiver URLs it
    /// requires an FFmpeg that supports the protocol, then stores the resolved executable both in
    /// the property and in a copy of the options record.
    /// </summary>
    private async Task<NetworkSourceTestOptions> PrepareNetworkSourceAsync(CancellationToken cancellationToken)
    {
        if (!EditionPolicy.AllowsNetworkSourceSetup(AppLicensing.Edition))
            throw new ArgumentException("Network source setup requires a registered edition.");
        var options = new NetworkSourceTestOptions(SourceLocation, ReceiveRtmp, RtspTransport, SelectedFfmpegExecutable);
        options.Validate();
        if (OmtInputProvider.IsOmt(options.Location) && !EditionPolicy.AllowsOmt(AppLicensing.Edition))
            throw new ArgumentException("OMT support requires Professional edition.");
        if (!AppLicensing.CanUseLocation(options.Location, options.ReceiveRtmp))
            throw new ArgumentException(options.ReceiveRtmp
                ? "RTMP receiving requires a registered edition."
                : "This network source is unavailable in the current edition.");
        if (options.ReceiveRtmp || NetworkStreamOptions.UsesExternalReceiver(options.Location))
        {
            var executable = await FfmpegRuntime.RequireProtocolAsync(options.ReceiveRtmp
                ? "rtmp"
                : NetworkStreamOptions.InputProtocol(options.Location), options.FfmpegExecutable, cancellationToken);
            SelectedFfmpegExecutable = executable;
            options = options with { FfmpegExecutable = executable };
        }
        // Catches a cancellation that arrived after the last awaited call.
        cancellationToken.ThrowIfCancellationRequested();
        return options;
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (validating) return;
        // Holding Shift while adding sets UseForAllScopes.
        UseForAllScopes = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        cameraLookup?.Cancel();
        validating = true;
        // Inputs stay locked during validation so the values checked are the values the caller
        // reads afterwards.
        AddButton.IsEnabled = TestButton.IsEnabled = false;
        CameraSetupExpander.IsEnabled = RtspSettingsPanel.IsEnabled = NameBox.IsEnabled = FfmpegPanel.IsEnabled = LocationPanel.IsEnabled = ReceiverPanel.IsEnabled = false;
        SourceModeBox.IsEnabled = false;
        try
        {
            try
            {
                await StopNetworkTestAsync();
                SetupStatus.Text = "Checking source settings…";
                // The returned options are only validated here; after DialogResult closes the
                // dialog, the caller reads the public properties.
                await PrepareNetworkSourceAsync(lifetime.Token);
                if (!lifetime.IsCancellationRequested) DialogResult = true;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception exception) { if (!lifetime.IsCancellationRequested) SetupStatus.Text = exception.Message; }
        }
        finally
        {
            validating = false;
            SourceModeBox.IsEnabled = CameraSetupExpander.IsEnabled = RtspSettingsPanel.IsEnabled = NameBox.IsEnabled = FfmpegPanel.IsEnabled = LocationPanel.IsEnabled = ReceiverPanel.IsEnabled = true;
            AddButton.IsEnabled = TestButton.IsEnabled = true;
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles: a running test is stopped instead of starting another.
        if (networkTestTask != null)
        {
            await StopNetworkTestAsync();
            return;
        }
        if (validating) return;
        cameraLookup?.Cancel();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        networkTestCancellation = cancellation;
        networkTestInvalidated = false;
        // The new version makes frames from any earlier test or invalidation stale.
        var version = ++networkTestVersion;
        TestButton.Content = "Stop test";
        NetworkTestPanel.Visibility = Visibility.Visible;
        NetworkTestPicture.Visibility = Visibility.Collapsed;
        NetworkTestImage.Source = null;
        NetworkTestStatus.Text = "Checking source settings and opening the connection…";
        try
        {
            // Stored before awaiting so StopNetworkTestAsync and the Closing handler can find and
            // wait on it.
            networkTestTask = RunNetworkTestAsync(version, cancellation.Token);
            await networkTestTask;
        }
        finally
        {
            networkTestTask = null;
            networkTestCancellation = null;
            // After the window closed, only the fields are reset and the controls are left alone.
            if (!lifetime.IsCancellationRequested)
            {
                TestButton.Content = "Test";
                TestButton.IsEnabled = !validating;
            }
        }
    }

    /// <summary>
    /// A 200 ms dispatcher timer polls the newest frame while the method waits. After the first
    /// video arrives within 20 seconds, an infinite delay keeps the connection open, so the test
    /// ends only through cancellation or an error.
    /// </summary>
    private async Task RunNetworkTestAsync(int version, CancellationToken cancellationToken)
    {
        NetworkSourceTestOptions options = null;
        NetworkSourceTest test = null;
        var receivedVideo = false;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += async (_, _) =>
        {
            if (test == null || networkTestRendering || cancellationToken.IsCancellationRequested) return;
            networkTestRendering = true;
            try
            {
                // The using block spans the awaited conversion, so the frame stays alive until the
                // bitmap is built.
                using var frame = test.AcquireFrame();
                // With no frame or stale video, the picture is hidden and the test's own status is
                // shown.
                if (frame == null || !test.HasRecentVideo)
                {
                    NetworkTestPicture.Visibility = Visibility.Collapsed;
                    NetworkTestStatus.Text = test.Status.Message;
                    return;
                }
                var bitmap = await Task.Run(() => AiCapture.SourceImage(frame));
                // Drops the bitmap if settings changed, the test stopped or the window closed
                // during conversion.
                if (version != networkTestVersion || cancellationToken.IsCancellationRequested || lifetime.IsCancellationRequested)
                    return;
                NetworkTestImage.Source = bitmap;
                NetworkTestPicture.Visibility = Visibility.Visible;
                NetworkTestStatus.Text = $"Video received · {frame.Width} × {frame.Height}. {test.Status.Message}";
            }
            catch (Exception exception)
            {
                if (!cancellationToken.IsCancellationRequested && !lifetime.IsCancellationRequested)
                    NetworkTestStatus.Text = "Preview could not be drawn: " +
                        NetworkSourceTest.Redact(exception.Message, options?.Location);
            }
            finally
            {
                networkTestRendering = false;
            }
        };
        try
        {
            options = await PrepareNetworkSourceAsync(cancellationToken);
            test = await NetworkSourceTest.OpenAsync(options, cancellationToken,
                () => EditionPolicy.AllowsOmt(AppLicensing.Edition));
            NetworkTestStatus.Text = "Waiting up to 20 seconds for video. For receive modes, start the sender now…";
            timer.Start();
            await test.WaitForVideoAsync(TimeSpan.FromSeconds(20), cancellationToken);
            receivedVideo = true;
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (!lifetime.IsCancellationRequested)
            {
                // The message depends on why it stopped: the settings changed, the user stopped it
                // after video arrived, or it was cancelled before any video.
                NetworkTestStatus.Text = networkTestInvalidated
                    ? "Settings changed. Test again to check this configuration."
                    : receivedVideo ? "Test stopped. This source has not been added."
                    : "Test cancelled before video was received.";
            }
        }
        catch (Exception exception)
        {
            if (!lifetime.IsCancellationRequested)
                NetworkTestStatus.Text = "Test failed: " +
                    NetworkSourceTest.Redact(exception.Message, options?.Location);
        }
        finally
        {
            // The timer stops before disposal so no tick uses a disposed test; test is still null
            // when preparing or opening failed.
            timer.Stop();
            if (test != null)
            {
                try { await test.DisposeAsync(); }
                catch (Exception exception)
                {
                    if (!lifetime.IsCancellationRequested)
                        NetworkTestStatus.Text = "Test cleanup failed: " +
                            NetworkSourceTest.Redact(exception.Message, options?.Location);
                }
            }
        }
    }

    /// <summary>
    /// Acts only while the test panel is visible. The version bump discards an in-flight frame, and
    /// the flag makes the cancellation message report the settings change.
    /// </summary>
    private void InvalidateNetworkTest()
    {
        if (NetworkTestPanel == null || NetworkTestPanel.Visibility != Visibility.Visible) return;
        networkTestInvalidated = true;
        ++networkTestVersion;
        NetworkTestImage.Source = null;
        NetworkTestPicture.Visibility = Visibility.Collapsed;
        NetworkTestStatus.Text = "Settings changed. Test again to check this configuration.";
        networkTestCancellation?.Cancel();
    }

    /// <summary>
    /// Returns once the test has fully finished, disposal included; RunNetworkTestAsync catches its
    /// own exceptions, so this await does not throw them.
    /// </summary>
    private async Task StopNetworkTestAsync()
    {
        var task = networkTestTask;
        if (task == null) return;
        networkTestCancellation?.Cancel();
        TestButton.Content = "Stopping…";
        TestButton.IsEnabled = false;
        await task;
    }

    /// <summary>
    /// With no unfinished test, or on the second pass, the close goes through. Otherwise the close
    /// is cancelled and the lifetime is cancelled, which also cancels the test's linked token. Once
    /// the test has stopped, Close runs again. closingNetworkTest ignores further close requests in
    /// the meantime.
    /// </summary>
    private async void StopTestBeforeClosing(object sender, CancelEventArgs e)
    {
        if (closeAfterNetworkTest || networkTestTask is not { IsCompleted: false }) return;
        e.Cancel = true;
        if (closingNetworkTest) return;
        closingNetworkTest = true;
        lifetime.Cancel();
        await StopNetworkTestAsync();
        closeAfterNetworkTest = true;
        Close();
    }
}
