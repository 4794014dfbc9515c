/*
 * A WPF window that holds one conversation with an AI provider about a single captured video
 * frame. The constructor builds the whole layout in code and wires local functions around it.
 * Every attachment path (scope panes, reference frames, visible captures) ends in AddAttachment,
 * which fills additionalScopes and unsentScopes up to six entries. SendAsync encodes the capture
 * and the unsent attachments off the UI thread and streams the reply into a RichTextBox on a 100
 * ms timer. Only a complete reply moves the exchange into history and clears unsentScopes. A
 * static registry lets other windows find open conversations for a source id, and most attach and
 * edit paths refuse while a request is pending.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Http;
using System.Text;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Each instance is tied to one AiCapture for its whole life; the attachment delegates below are
/// assigned in the constructor and cleared when the window closes.
/// </summary>
internal sealed class AiChatWindow : Window
{
    /// <summary>
    /// Registered on Loaded and removed on Closed. Shared across threads under a lock, and
    /// FindForSource only returns windows owned by the calling thread.
    /// </summary>
    private static readonly List<AiChatWindow> openConversations = [];

    /// <summary>
    /// Incoming captures must share this capture's SourceId, and adding a scope needs its
    /// NativeFrame, which is released on close.
    /// </summary>
    private readonly AiCapture capture;
    /// <summary>
    /// Holds only completed exchanges, added in pairs (user message, then assistant reply) after a
    /// full reply arrives; each send passes it as prior context.
    /// </summary>
    private readonly List<AiChatMessage> history = [];
    /// <summary>
    /// Non-null exactly while SendAsync runs; it is the request's two-minute timeout source, and
    /// the Cancel button and window close cancel the same source.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Set first in the Closed handler and checked after every await, so late continuations leave
    /// the closed window's controls alone.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Every attachment ever added, whether sent or not; its count enforces the six-attachment cap
    /// and numbers the labels.
    /// </summary>
    private readonly List<AiScopeAttachment> additionalScopes = [];
    /// <summary>
    /// Attachments not yet delivered to the provider; cleared only after a successful reply, so a
    /// failed or canceled send retries with them.
    /// </summary>
    private readonly List<AiScopeAttachment> unsentScopes = [];
    /// <summary>
    /// Evaluated on every check rather than cached, so an edition change applies at the next check.
    /// </summary>
    internal Func<ProductEdition> AppLicensingEdition { get; set; } = () => ProductEdition.Free;
    internal Action<AiScopeAttachment>? AppendScopeAttachment { get; private set; }
    /// <summary>
    /// With the default empty list, the Add Reference Frame menu shows only a disabled placeholder
    /// item.
    /// </summary>
    internal Func<IReadOnlyList<ReferenceFrame>> ReadReferenceFrames { get; set; } = () => [];
    internal Func<ReferenceFrame, Task>? AppendReferenceFrame { get; private set; }
    private Action<AiCapture, string>? AppendVisibleCapture { get; set; }
    /// <summary>
    /// All four conditions must hold: the window is open, no request is running, fewer than six
    /// attachments exist, and the edition allows AI feedback.
    /// </summary>
    internal bool CanAppendCapture => !closed && pending is null &&
        additionalScopes.Count < 6 && EditionPolicy.AllowsAiFeedback(AppLicensingEdition());
    /// <summary>
    /// Distinguishes only the pending case; every other failing condition gets the combined
    /// message.
    /// </summary>
    internal string UnavailableCaptureReason => pending is null
        ? "This conversation is closed, unavailable for this edition, or has reached its six-attachment limit."
        : "Wait for the current request to finish.";
    /// <summary>
    /// Entry point for other windows to push a visible scope capture into this conversation; it
    /// brings the window forward afterwards.
    /// </summary>
    internal void AddVisibleCapture(AiCapture incoming, string scopeName)
    {
        // Throws unless called on this window's dispatcher thread, since the attachment touches UI
        // elements.
        Dispatcher.VerifyAccess();
        if (!CanAppendCapture)
            throw new InvalidOperationException(UnavailableCaptureReason);
        // The constructor's lambda re-checks the state and also rejects a capture from a different
        // source.
        AppendVisibleCapture!(incoming, scopeName);
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
    /// <summary>
    /// Set by RefreshProvider, for example "14:03:22 · frame 1200 · " followed by the provider
    /// name, or "frame unavailable" when no native frame is kept.
    /// </summary>
    internal string ConversationDescription { get; private set; } = "";
    /// <summary>
    /// A null or whitespace id gives an empty list. Otherwise it returns the open, visible windows
    /// on the caller's thread for that source, reversed so the most recently loaded comes first.
    /// </summary>
    internal static IReadOnlyList<AiChatWindow> FindForSource(string? sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId)) return [];
        lock (openConversations)
            return openConversations.Where(chat => chat.Dispatcher.CheckAccess() &&
            !chat.closed && chat.IsVisible && chat.capture.SourceId == sourceId).Reverse().ToArray();
    }

    /// <summary>
    /// The edition gate comes from Modules(edition): the module id must be among those offered for
    /// the current edition.
    /// </summary>
    internal bool CanAddScopeFromPane(string moduleId) =>
        !closed && pending is null && capture.NativeFrame is not null && additionalScopes.Count < 6 &&
        AiAdditionalScopeWindow.Modules(AppLicensingEdition()).Any(module => module.Id == moduleId);
    /// <summary>
    /// The first failing condition in this chain picks the message. If all earlier checks pass, the
    /// module is simply not offered.
    /// </summary>
    internal string UnavailableScopeReason(string moduleId) => closed ? "This conversation has closed." :
        pending is not null ? "Wait for this conversation's current AI request to finish, or start a new conversation." :
        !EditionPolicy.AllowsAiFeedback(AppLicensingEdition()) ? "Ask AI requires Professional edition." :
        capture.NativeFrame is null ? "This conversation has no retained native video frame. Start a new conversation." :
        additionalScopes.Count >= 6 ? "This conversation already has six additional attachments. Start a new conversation." :
        "This scope cannot be rendered from a single captured video frame. Start a new conversation.";
    /// <summary>
    /// Renders the chosen module from the retained frame in a modal dialog owned by this window and
    /// attaches the result if the user accepts.
    /// </summary>
    internal void AddScopeFromPane(IScopeModule module, IReadOnlyDictionary<string, string>? settings)
    {
        Dispatcher.VerifyAccess();
        if (!CanAddScopeFromPane(module.Id))
            throw new InvalidOperationException(UnavailableScopeReason(module.Id));
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Passes the edition delegate itself, so the dialog reads the edition when it needs it.
        var window = new AiAdditionalScopeWindow(capture, module, AppLicensingEdition, settings) { Owner = this };
        // The conversation may have closed while the dialog was open, so the result is attached
        // only if it is still open.
        if (window.ShowDialog() == true && !closed) AppendScopeAttachment!(window.Result!);
    }

    /// <summary>Ask AI opens a conversation with the stored keys (or the given store) and the shared HTTP client.</summary>
    public AiChatWindow(AiCapture capture, Func<AiSettings> readSettings, Action openSetup, IAiCredentialStore? credentials = null)
        : this(capture, openSetup, readSettings, credentials ?? new AiCredentialStore(), new AiChatClient(AiChatClient.SharedHttp)) { }

    /// <summary>
    /// Takes the credential store and chat client explicitly; the public overload above supplies
    /// the defaults.
    /// </summary>
    public AiChatWindow(AiCapture capture, Action openSetup, Func<AiSettings> readSettings,
        IAiCredentialStore credentials, AiChatClient client)
    {
        this.capture = capture;
        Title = "Feedback";
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        Width = 920;
        Height = 761;
        MinWidth = 800;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = Application.Current!.MainWindow!.Icon;

        var provider = new TextBlock { Foreground = Brushes.DimGray, FontSize = 12 };
        // A private copy, so setting changes elsewhere reach this conversation only when Setup is
        // used here.
        var settings = readSettings().Copy();

        // Updates the provider caption and ConversationDescription; called once at start and again
        // after each Setup.
        void RefreshProvider()
        {
            provider.Text = $"{settings.ProviderName} · {settings.Model}";
            ConversationDescription = $"{capture.CapturedAt:HH:mm:ss} · frame {capture.NativeFrame?.Sequence.ToString() ?? "unavailable"} · {settings.ProviderName}";
        }
        RefreshProvider();

        var header = new Grid { Margin = new Thickness(14, 14, 14, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = "Feedback", FontWeight = FontWeights.SemiBold, FontSize = 17 });
        text.Children.Add(provider);
        var setup = new Button { Content = "_Setup", Width = 90, Height = 28 };
        // Re-reads the settings after openSetup returns. Setup is disabled once the conversation
        // has history, which keeps the provider fixed for follow-ups.
        setup.Click += (_, _) =>
        {
            openSetup();
            settings = readSettings().Copy();
            RefreshProvider();
        };
        Grid.SetColumn(text, 0);
        Grid.SetColumn(setup, 1);
        header.Children.Add(text);
        header.Children.Add(setup);

        var previews = new WrapPanel { Margin = new Thickness(14, 0, 14, 8) };

        // Adds a fixed-width 190 px card with a 105 px uniformly scaled thumbnail and a wrapped
        // label to the preview strip.
        void AddPreview(string label, BitmapSource image)
        {
            var card = new StackPanel { Margin = new Thickness(0, 0, 12, 0), Width = 190 };
            card.Children.Add(new Image { Source = image, Height = 105, Stretch = Stretch.Uniform });
            card.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            previews.Children.Add(card);
        }

        var attachmentStatus = new TextBlock { Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 4) };
        var addScope = new Button { Content = "Add Scope", Width = 118, Height = 28, HorizontalAlignment = HorizontalAlignment.Left };
        // Builds a new menu on each click, so the listed modules match the current edition.
        // Failures from AddScopeFromPane appear in the attachment status line.
        addScope.Click += (_, _) =>
        {
            if (pending is not null || closed || capture.NativeFrame is null ||
                additionalScopes.Count >= 6)
                return;
            var menu = new ContextMenu();
            foreach (IScopeModule module in AiAdditionalScopeWindow.Modules(AppLicensingEdition()))
            {
                var item = new MenuItem { Header = module.DisplayName };
                item.Click += (_, _) =>
                {
                    try { AddScopeFromPane(module, null); }
                    catch (Exception exception)
                    { if (!closed) attachmentStatus.Text = exception.Message; }
                };
                menu.Items.Add(item);
            }
            addScope.ContextMenu = menu;
            menu.PlacementTarget = addScope;
            menu.IsOpen = true;
        }; var metadataPanel = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Text = capture.Metadata,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
            FontSize = 12
        };
        // Groups the status line and the Add Scope and Add Reference Frame buttons between the
        // previews and the metadata text.
        var attachmentsHeader = new StackPanel();
        attachmentsHeader.Children.Add(attachmentStatus);
        attachmentsHeader.Children.Add(addScope);
        var attachments = new Expander
        {
            Header = $"Capture: {capture.Summary}",
            Content = new StackPanel
            {
                Children = { previews, attachmentsHeader, metadataPanel }
            },
            Margin = new Thickness(14, 0, 14, 8)
        };; void AddAttachment(AiScopeAttachment attachment)
        {
            // Numbers from the running count; for example, a third attachment labeled "Waveform"
            // becomes "Additional scope 3: Waveform". The with expression leaves the caller's
            // record unchanged.
            var labeled = attachment with { Label = $"Additional scope {additionalScopes.Count + 1}: {attachment.Label}" };
            additionalScopes.Add(labeled);
            // Goes into both lists: all attachments count toward the cap, and only the unsent ones
            // travel with the next message.
            unsentScopes.Add(labeled);
            AddPreview(labeled.Label, labeled.Image);
            if (labeled.Sources is not null)
                foreach (var source in labeled.Sources)
                    AddPreview(source.Label, source.Image);
            attachmentStatus.Text = $"{unsentScopes.Count} new attachment(s) will accompany your next message.";
            // The attachment's metadata is appended below the capture metadata, so the panel shows
            // everything that will be described to the provider.
            metadataPanel.AppendText("\n\n" + labeled.Label + "\n" + labeled.Metadata);
            attachments.IsExpanded = true;
            // Disables Add Scope on reaching six; at the limit it also gets an explanatory
            // tooltip.
            addScope.IsEnabled = additionalScopes.Count < 6;
            if (additionalScopes.Count == 6) addScope.ToolTip = "This conversation has reached its limit of six additional attachments.";
        }
        // Re-checks every condition, including the edition, before attaching, because callers
        // reach this delegate from outside.
        AppendScopeAttachment = attachment =>
        {
            if (closed || pending is not null || capture.NativeFrame is null ||
                !EditionPolicy.AllowsAiFeedback(AppLicensingEdition()) || additionalScopes.Count >= 6)
                throw new InvalidOperationException("An additional scope cannot be attached now.");
            AddAttachment(attachment);
        };
        // Checks availability both before and after the await, because a send can start or the
        // window can close while the image is produced.
        async Task AddReferenceAsync(ReferenceFrame reference)
        {
            if (!CanAppendCapture) throw new InvalidOperationException(UnavailableCaptureReason);
            var name = $"Reference Frame: {reference.Name} · source {reference.Timestamp} · frame {reference.Sequence}";
            var metadataText = $"Saved Reference Frame: {reference.Name}\nSource timestamp: {reference.Timestamp}; frame: {reference.Sequence}\n" +
                $"{reference.Width} × {reference.Height}, {reference.PixelFormat}, {reference.ColorSpace}, {reference.TransferFunction}. " +
                "This is a saved reference and may originate from a different source or time. Image is an 8-bit display reference without HDR tone mapping, not a native signal measurement.";
            // Decodes the saved reference on the thread pool; the using statement disposes the
            // frame once its image has been extracted.
            var image = await Task.Run(() =>
            {
                using var frame = reference.CreateFrame();
                return AiCapture.SourceImage(frame);
            });
            if (!CanAppendCapture) throw new InvalidOperationException(UnavailableCaptureReason);
            AddAttachment(new AiScopeAttachment(name, image, metadataText, null));
        }
        AppendReferenceFrame = AddReferenceAsync;
        var addReference = new Button { Content = "Add Reference Frame", Width = 151, Height = 28, HorizontalAlignment = HorizontalAlignment.Left };
        // Rebuilds the reference menu on each click. Errors while reading the library are shown in
        // the attachment status line instead of escaping the handler.
        addReference.Click += (_, _) =>
        {
            if (!CanAppendCapture) return;
            try
            {
                var menu = new ContextMenu();
                foreach (ReferenceFrame reference in ReadReferenceFrames())
                {
                    var item = new MenuItem { Header = $"{reference.Name} · {reference.Timestamp} · frame {reference.Sequence}" };
                    // Async handler: any failure in the await is caught here and shown only if the
                    // window is still open.
                    item.Click += async (_, _) =>
                    {
                        try { await AppendReferenceFrame!(reference); }
                        catch (Exception exception) { if (!closed) attachmentStatus.Text = exception.Message; }
                    };
                    menu.Items.Add(item);
                }
                // An empty library still opens a menu, showing a single disabled hint item.
                if (menu.Items.Count == 0)
                    menu.Items.Add(new MenuItem
                    {
                        Header = "No saved Reference Frames. Add frames in the Reference Frames library.",
                        IsEnabled = false
                    });
                addReference.ContextMenu = menu;
                menu.PlacementTarget = addReference;
                menu.IsOpen = true;
            }
            catch (Exception exception) { attachmentStatus.Text = exception.Message; }
        };
        attachmentsHeader.Children.Add(addReference);

        // Enabled only when the capture has source images. It is disabled after the first
        // completed exchange, but its value still decides sources for later visible captures.
        var includeSources = new CheckBox
        {
            Content = "Include source images on first send",
            Margin = new Thickness(14, 0, 14, 8),
            IsEnabled = capture.Sources.Count > 0
        };

        // Only captures from the same source are accepted. Each source image label gets the
        // incoming frame marker so the provider can pair images by timestamp.
        AppendVisibleCapture = (incoming, scopeName) =>
        {
            if (!CanAppendCapture || incoming.SourceId != capture.SourceId)
                throw new InvalidOperationException("This capture cannot be added to this conversation.");
            var marker = incoming.FrameIndicator;
            AddAttachment(new AiScopeAttachment($"{scopeName} · {marker}", incoming.Scope,
                $"Visible scope capture from the same source at a potentially different time. Match source references by timestamp.\n{incoming.Metadata}",
                includeSources.IsChecked == true
                    ? [.. incoming.Sources.Select(source => (source.Label + " · " + marker, source.Image))]
                    : []));
        };
        // Caps the attachment area at a quarter of the window height, clamped to 80–220 px; for
        // example, 761 px gives 190.25 and 1000 px gives 220.
        SizeChanged += (_, _) => attachments.MaxHeight = Math.Max(80, Math.Min(220, ActualHeight * .25));
        attachments.IsExpanded = true;

        // Only choices after index 0 copy into the question box; the initial selection leaves the
        // box as typed.
        var questions = new ComboBox
        {
            IsEditable = false,
            Margin = new Thickness(14, 0, 14, 8),
            ItemsSource = new[]
            {
                "Prepare a professional broadcast critique before I post this preview.",
                "Identify the most serious measured or visual problem in this render.",
                "Compare the source image with the render and prioritize corrective actions.",
                "Explain this result in clear language for a colorist reviewing a generated LUT.",
                "Which exported LUT would you expect to match this result, and why?",
                ScopeAi.PrepareForCaptureQuestion,
                ScopeAi.SuggestedQuestion
            },
            SelectedIndex = 0
        };

        var question = new TextBox
        {
            Height = 72,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 0, 14, 8)
        };

        var emptyConversation = new TextBlock
        {
            Text = "Feedback has not started.",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 4)
        };
        var emptyHint = new TextBlock
        {
            Text = "Enter a question or select a prepared prompt, then press Send or Ctrl+Enter.",
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        };
        var transcript = new StackPanel();
        transcript.Children.Add(emptyConversation);
        transcript.Children.Add(emptyHint);

        var conversation = new ScrollViewer
        {
            Margin = new Thickness(14, 0, 14, 10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = transcript
        };

        var status = new TextBlock
        {
            Text = "Ready. Feedback is advisory; verify against native measurements.",
            Foreground = Brushes.DimGray,
            Margin = new Thickness(14, 0, 14, 6)
        };
        // Not the default button, so Enter inserts a newline in the multi-line question and only
        // Ctrl+Enter or the button sends.
        var send = new Button
        {
            Content = "_Send",
            IsDefault = false,
            Width = 90,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var cancel = new Button { Content = "C_ancel", Width = 90, Height = 28, IsEnabled = false };
        var controls = new Grid { Margin = new Thickness(14, 6, 14, 14) };
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var commands = new StackPanel { Orientation = Orientation.Horizontal };
        commands.Children.Add(send);
        commands.Children.Add(cancel);
        Grid.SetColumn(commands, 1);
        controls.Children.Add(commands);

        // Sends one question with the capture, any unsent attachments and the prior history, then
        // streams the reply into the transcript.
        async Task SendAsync()
        {
            // Guards against re-entry from a second click or Ctrl+Enter while a request is
            // running, and ignores blank questions.
            if (pending is not null || string.IsNullOrWhiteSpace(question.Text)) return;
            if (!EditionPolicy.AllowsAiFeedback(AppLicensingEdition()))
            {
                status.Text = "Ask AI requires Professional edition.";
                return;
            }

            var userQuestion = question.Text.Trim();
            // The timeout source doubles as `pending`, so the two-minute limit, the Cancel button
            // and window close all cancel the same token.
            var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            pending = timeout;
            // Remembered so Setup is re-enabled only if it was enabled before this send.
            var setupEnabled = setup.IsEnabled;
            send.IsEnabled = question.IsEnabled = questions.IsEnabled = setup.IsEnabled = includeSources.IsEnabled = addReference.IsEnabled = addScope.IsEnabled = false;
            cancel.IsEnabled = true;
            status.Text = $"Waiting for {settings.ProviderName}…";

            // The streaming callback appends here, possibly from another thread, so reads and
            // writes go through responseLock.
            StringBuilder received = new();
            object responseLock = new();
            RichTextBox? liveReply = null;
            TextBlock? responseState = null;
            // Starts at -1 so the first flush renders even an empty reply, and it records how much
            // text is already on screen.
            int renderedLength = -1;
            var responseRenderCompleted = false;
            // Copies the text under the lock but renders outside it, keeping the reader's scroll
            // position instead of jumping to the end.
            void FlushResponse()
            {
                if (closed || liveReply is null) return;
                string snapshot;
                lock (responseLock)
                {
                    if (renderedLength == received.Length) return;
                    snapshot = received.ToString();
                    renderedLength = snapshot.Length;
                }
                var verticalOffset = conversation.VerticalOffset;
                AiMarkdown.Update(liveReply, snapshot);
                if (snapshot.Length > 0)
                {
                    status.Text = "Receiving response...";
                    responseState!.Text = "Receiving...";
                }
                conversation.UpdateLayout();
                conversation.ScrollToVerticalOffset(verticalOffset);
            }
            // A DispatcherTimer ticks on the UI thread, so FlushResponse can update controls
            // without marshalling.
            var renderTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(100) };
            renderTimer.Tick += (_, _) => FlushResponse();
            try
            {
                // Loads a key only for providers that require one; a missing key becomes an
                // InvalidOperationException whose message goes to the status line.
                string? providerKey = settings.RequiresKey ? credentials.Load(settings.Provider) : null;
                if (settings.RequiresKey && string.IsNullOrWhiteSpace(providerKey))
                    throw new InvalidOperationException("Add your API key using AI setup, then send again.");
                var withSources = includeSources.IsChecked == true;
                // The token cancels this work only if it has not started yet, so cancellation is
                // checked again before the transcript changes.
                IReadOnlyList<AiChatImage> images = await Task.Run(() => capture.Encode(
                    withSources), timeout.Token);
                // A snapshot, so attachments added during the request are not marked as sent when
                // it completes.
                var added = unsentScopes.ToArray();
                AiChatImage[] attachedImages = await Task.Run<AiChatImage[]>(() => [.. added.SelectMany(scope =>
                    new[] { new AiChatImage(scope.Label, AiCapture.Png(scope.Image)) }
                        .Concat((scope.Sources ?? []).Select(source =>
                            new AiChatImage(source.Label, AiCapture.Png(source.Image)))))], timeout.Token);
                // One user message carries every new attachment's images (scope first, then its
                // sources) and all their labels and metadata joined by blank lines.
                AiChatMessage userMessage = new("user", userQuestion, attachedImages,
                    string.Join("\n\n", added.Select(scope => scope.Label + "\n" + scope.Metadata)));
                IReadOnlyList<AiChatMessage> messages = [.. history, userMessage];
                timeout.Token.ThrowIfCancellationRequested();
                // Returning here still runs the finally block, which stops the timer and resets
                // `pending`.
                if (closed) return;

                AppendMessage("You", userQuestion);
                AppendMessage(settings.ProviderName, "", markdown: true);
                // AppendMessage with markdown adds the AiMarkdown control last, and that control
                // is the live reply target.
                liveReply = (RichTextBox)transcript.Children[^1];
                responseState = new TextBlock { Text = "Waiting for response...", Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
                transcript.Children.Add(responseState);
                renderTimer.Start();
                // Each streamed fragment is only appended under the lock; the timer renders the
                // accumulated text every 100 ms.
                var reply = await client.SendAsync(settings, providerKey, capture.Metadata,
                    images, messages, timeout.Token, null,
                    delta => { lock (responseLock) received.Append(delta); });
                if (closed) return;
                // The final flush renders any text that arrived after the last tick before the
                // reply counts as complete.
                FlushResponse();
                responseRenderCompleted = true;
                responseState.Text = "";
                // History grows only here, after a complete reply, so interrupted replies never
                // enter follow-up context.
                history.Add(userMessage);
                history.Add(new("assistant", reply));
                unsentScopes.Clear();
                attachmentStatus.Text = additionalScopes.Count == 0 ? "" :
                    $"{additionalScopes.Count} additional attachment(s) included in this conversation.";
                question.Clear();
                attachments.IsExpanded = false;
                status.Text = "Ready for a follow-up. Feedback is advisory; verify against native measurements.";
            }
            catch (OperationCanceledException)
            {
                if (!closed) status.Text = "Request canceled or timed out. Any received text is preserved; your question is retained for retry.";
            }
            catch (HttpRequestException)
            {
                if (!closed) status.Text = "Could not reach the AI provider. Check your connection and retry.";
            }
            catch (InvalidOperationException exception)
            {
                if (!closed) status.Text = exception.Message;
            }
            catch (Exception)
            {
                if (!closed) status.Text = "Unable to complete the request. Check AI setup and try again.";
            }
            finally
            {
                // FlushResponse may set the status to "Receiving response...", so the outcome
                // message is saved and restored around the final flush.
                renderTimer.Stop();
                string outcome = status.Text;
                FlushResponse();
                status.Text = outcome;
                // Marks a reply that did not finish and says whether any text arrived.
                if (!closed && !responseRenderCompleted && responseState is not null)
                    responseState.Text = received.Length == 0 ?
                        "No response received. Your question and attachments are retained for retry." :
                        "Incomplete response - not included in follow-up context. Your question and attachments are retained for retry.";
                // Cleared before the controls are re-enabled, because CanAppendCapture depends on
                // it.
                pending = null;
                timeout.Dispose();
                if (!closed)
                {
                    send.IsEnabled = question.IsEnabled = questions.IsEnabled = true;
                    cancel.IsEnabled = false;
                    // Setup and source inclusion stay available only before the first completed
                    // exchange.
                    setup.IsEnabled = setupEnabled && history.Count == 0;
                    includeSources.IsEnabled = history.Count == 0 && capture.Sources.Count > 0;
                    addScope.IsEnabled = capture.NativeFrame is not null && additionalScopes.Count < 6;
                    addReference.IsEnabled = CanAppendCapture;
                }
            }
        }

        // Removing the placeholders is harmless when they are already gone, so every message can
        // call this.
        void AppendMessage(string role, string text, bool markdown = false)
        {
            transcript.Children.Remove(emptyConversation);
            transcript.Children.Remove(emptyHint);
            transcript.Children.Add(new TextBlock
            {
                Text = role,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4)
            });
            if (markdown)
            {
                transcript.Children.Add(AiMarkdown.Create(text));
            }
            else
            {
                transcript.Children.Add(new TextBox
                {
                    Text = text,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent
                });
            }
            conversation.ScrollToEnd();
        }

        send.Click += async (_, _) => await SendAsync();
        question.PreviewKeyDown += async (_, e) =>
        {
            // Requires Control alone; Ctrl+Shift+Enter or a plain Enter falls through to the text
            // box.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                await SendAsync();
            }
        };
        questions.SelectionChanged += (_, _) =>
        {
            if (questions.SelectedIndex > 0)
            {
                question.Text = (string)questions.SelectedItem;
                question.Focus();
            }
        };
        // Cancels the running request's token; with no request running it does nothing.
        cancel.Click += (_, _) => pending?.Cancel();
        // Loaded can fire again when the window is reloaded, hence the Contains check before
        // registering.
        Loaded += (_, _) =>
        {
            lock (openConversations)
                if (!openConversations.Contains(this))
                    openConversations.Add(this);
        };
        // Sets `closed` first so in-flight continuations stop touching controls, then unregisters,
        // cancels, releases the native frame and clears the delegates so outside callers cannot
        // attach.
        Closed += (_, _) =>
        {
            closed = true;
            lock (openConversations) openConversations.Remove(this);
            pending?.Cancel();
            capture.NativeFrame = null;
            AppendScopeAttachment = null;
            AppendVisibleCapture = null;
            AppendReferenceFrame = null;
        };

        // The last child, the conversation, fills the remaining space. Because controls is added
        // before status, the buttons sit at the very bottom with status above them.
        var panel = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(attachments, Dock.Top);
        DockPanel.SetDock(includeSources, Dock.Top);
        DockPanel.SetDock(questions, Dock.Top);
        DockPanel.SetDock(question, Dock.Top);
        DockPanel.SetDock(controls, Dock.Bottom);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(header);
        panel.Children.Add(attachments);
        panel.Children.Add(includeSources);
        panel.Children.Add(questions);
        panel.Children.Add(question);
        panel.Children.Add(controls);
        panel.Children.Add(status);
        panel.Children.Add(conversation);
        Content = panel;
    }
}
