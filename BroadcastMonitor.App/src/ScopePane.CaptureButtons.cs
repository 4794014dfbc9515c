/*
 * Drives the scope pane's capture buttons: one sends the current scope picture and instrument
 * state to an AI chat, one opens reference-frame capture, and one copies a text-and-image report
 * to the clipboard. The AI and clipboard paths both start a snapshot of the scope view under a
 * ten-second timeout. While that runs, they build a text description on the UI thread. The
 * disposed flag is checked again after each await, so a pane closed mid-capture shows no dialogs
 * and touches no controls. The capturingAi and copyingScope flags stop a second click from
 * starting an overlapping capture.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl, IAsyncDisposable
{
    private async void AskAiButton_Click(object sender, RoutedEventArgs e)
    {
        // Both the pane's own edition and the application's licensed edition must allow AI
        // feedback, so either one alone can block the button.
        if (disposed || capturingAi || !EditionPolicy.AllowsAiFeedback(edition) || !EditionPolicy.AllowsAiFeedback(AppLicensing.Edition))
            return;
        // ReadAiSettings is dereferenced with the null-forgiving operator, so it must be assigned
        // before this button can be clicked.
        var settings = ReadAiSettings!();
        // Because && binds tighter than ||, the confirmation dialog appears only when AI is
        // enabled and confirmation is required; any result other than OK stops here.
        if (!settings.Enabled || settings.RequireConfirmationForScreenshots && MessageBox.Show(
                "This scope can send its current picture and instrument state to your configured AI provider. Continue?",
                AppIdentity.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        capturingAi = true;
        AskAiButton.IsEnabled = false;
        // The source id and label are read before the await, so an input change during capture
        // cannot relabel this capture.
        var sourceId = InputId;
        var sourceLabel = (InputSelector.SelectedItem as VideoInputDescriptor)?.DisplayName ?? "This source";
        try
        {
            var capture = await CaptureForAiAsync(sourceId, sourceLabel);
            if (disposed || capture is null) return;
            // When chats already exist for this source, the user chooses between adding to one of
            // them and starting a new chat.
            var matches = AiChatWindow.FindForSource(sourceId);
            if (matches.Count > 0)
            {
                var choice = new AiConversationChoiceWindow(sourceLabel, ScopeTypeLabel.Text, ModuleId, matches) { Owner = Window.GetWindow(this) };
                if (choice.ShowDialog() != true || disposed)
                {
                    // On every path that does not hand the capture to a chat window, the native
                    // reference frame is detached from the capture.
                    capture.NativeFrame = null;
                    return;
                }
                // The licensed edition is checked again after the modal dialog returns, before
                // anything is sent.
                if (!EditionPolicy.AllowsAiFeedback(AppLicensing.Edition))
                {
                    capture.NativeFrame = null;
                    return;
                }
                // A null SelectedConversation means the user chose a new chat, so control falls
                // through to create the window below.
                if (choice.SelectedConversation is { } conversation)
                {
                    try
                    {
                        conversation.AddVisibleCapture(capture, ScopeTypeLabel.Text);
                    }
                    finally
                    {
                        capture.NativeFrame = null;
                    }
                    return;
                }
            }
            // Only a new chat window receives the capture with its NativeFrame still attached.
            var chat = new AiChatWindow(capture, ReadAiSettings, OpenAiSetup) { Owner = Window.GetWindow(this), AppLicensingEdition = () => AppLicensing.Edition, ReadReferenceFrames = ReferenceFramesWindow.LoadFramesForSources };
            chat.Show();
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException comes from the ten-second timeout inside
            // CaptureForAiAsync.
            if (!disposed) MessageBox.Show(Window.GetWindow(this), "Scope capture timed out. Try again when the scope has an image.", "Ask AI");
        }
        catch (Exception ex)
        {
            if (!disposed) MessageBox.Show(Window.GetWindow(this), ex.Message, "Unable to capture for AI", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The flag is always reset, but the button is re-enabled only while the pane is still
            // alive.
            capturingAi = false;
            if (!disposed) AskAiButton.IsEnabled = true;
        }
    }
    private async Task<AiCapture?> CaptureForAiAsync(string sourceId, string sourceLabel, bool includeSourceReference = true)
    {
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // This frame is disposed in the finally block, so the reference work that reads it must be
        // awaited before the method returns.
        VideoFrame? first = ScopeSnapshot.AcquirePresentedFrame(view);
        try
        {
            var sample = ScopeSnapshot.GetPresentedMetadata(view);
            var text = new StringBuilder();
            text.AppendLine($"Scope: {ScopeTypeLabel.Text}");
            var capturedAt = DateTimeOffset.Now;
            text.AppendLine($"Captured at: {capturedAt:O}");
            text.AppendLine($"Frozen: {pauseControl.IsPaused}");
            if (sample is not null) text.AppendLine($"Presented frame: {sample.Sequence}; timestamp: {sample.Timestamp}; signal: {sample.HasSignal}");
            if (first is not null)
            {
                text.AppendLine($"Source 1: {first.Width} × {first.Height}, {first.FramesPerSecond:0.###} FPS, {first.BitDepth}-bit {first.PixelFormat}, {first.ColorSpace}, {first.TransferFunction}; pixel aspect ratio: {first.PixelAspectRatio:0.####}");
                text.AppendLine($"Source 1 frame: {first.Sequence}; timestamp: {first.Timestamp}; signal: {first.HasSignal}; LUT applied: {first.SourceLut is not null}");
                if (includeSourceReference) text.AppendLine("Source reference is converted to 8-bit BGRA without HDR tone mapping; native out-of-range levels may be clipped. Judge native signal using the scope, not the reference PNG.");
            }
            else text.AppendLine("No matching source image is available for this scope.");
            // With includeSourceReference false, the text describes a capture that holds only the
            // displayed Picture view.
            if (!includeSourceReference)
                text.AppendLine("Exactly one image is attached: the displayed Picture view. No separate source reference or measurement scope is attached. Assess only the visible framing; cropped-out content is unavailable. Its rendered PNG is not a native signal measurement.");
            if (secondRoute is not null)
                text.AppendLine("Comparison scope: source reference shows primary input only; no synchronized secondary source image is attached.");
            AiScopeContext.Append(text, ModuleId, ViewSettings);
            var images = new List<(string Title, BitmapSource Image)>();
            // Copy so later UI selection changes cannot modify this capture.
            var capturedSettings = new Dictionary<string, string>(ViewSettings);
            // The analysis region is read before any await, so it matches the moment of capture.
            var region = route?.Frames.AnalysisRegion;
            var modelAsync = ScopeSnapshot.CaptureAsync(view, timeoutCts.Token);
            // The source is converted only when a reference is wanted and the frame has signal;
            // otherwise a completed task of nulls lets Task.WhenAll handle both cases the same
            // way.
            var referenceAsync = includeSourceReference && first?.HasSignal == true
                ? Task.Run<(BitmapSource? Image, ReferenceFrame? Native)>(() => (AiCapture.SourceImage(first), ReferenceFrame.Capture(first, sourceLabel, ModuleId, capturedSettings)), timeoutCts.Token)
                : Task.FromResult<(BitmapSource? Image, ReferenceFrame? Native)>((null, null));
            // If the snapshot is cancelled by the timeout, WhenAll rethrows the cancellation to
            // the caller.
            await Task.WhenAll(modelAsync, referenceAsync);
            var model = modelAsync.Result; if (referenceAsync.Result.Image is { } reference) images.Add(("Source 1 reference", reference));
            // A confirmed reference from SourceReferenceStore is attached whenever one is active,
            // even if no live source image was produced.
            if (includeSourceReference && SourceReferenceStore.Active is { Image: { } confirmed } active) images.Add(("Confirmed reference: " + active.Label, confirmed));
            // Returning null after disposal lets the caller stop without showing any message.
            if (disposed) return null;
            if (model is null) throw new InvalidOperationException("The scope has no image to capture yet. Select an input and wait for a scope image.");
            // Sequence and timestamp prefer the presented metadata and fall back to the source
            // frame. For example, a null sample and a frame with sequence 42 give FrameSequence
            // 42.
            return new(text.ToString(), model, images) { SourceId = sourceId, SourceLabel = sourceLabel, CapturedAt = capturedAt, FrameSequence = sample?.Sequence ?? first?.Sequence, SourceTimestamp = sample?.Timestamp ?? first?.Timestamp, NativeFrame = referenceAsync.Result.Native, AnalysisRegion = region, LutApplied = first?.SourceLut is not null };
        }
        finally { first?.Dispose(); }
    }
    
    private async void ReferenceFramesButton_Click(object sender, RoutedEventArgs e)
    {
        // Because this handler is async void, exceptions are caught here and shown as a dialog
        // instead of escaping.
        try { await ReferenceFramesWindow.CaptureAsync(this); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Reference Frames", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void CopyScopeButton_Click(object sender, RoutedEventArgs e)
    {
        if (disposed || copyingScope) return;
        copyingScope = true;
        // Passing true to SetDataObject asks the clipboard to keep the data after the application
        // exits.
        try { var data = await CreateClipboardDataAsync(); if (!disposed) Clipboard.SetDataObject(data, true); }
        catch (Exception ex) { if (!disposed) MessageBox.Show(Window.GetWindow(this), ex.Message, "Unable to copy scope", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { copyingScope = false; }
    }

    private async Task<DataObject> CreateClipboardDataAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The snapshot starts first, so it runs while the text sections are assembled.
        var modelCapture = ScopeSnapshot.CaptureAsync(view, timeout.Token);
        var title = ScopeTypeLabel.Text;
        var text = new StringBuilder();
        var sections = new List<string>();
        void Add(string name, object? value) => sections.Add($"{name}: {value}");
        // An empty entry becomes a blank line after the Join below, separating groups in the
        // copied text.
        void Section() => sections.Add(string.Empty);
        Add("Scope", ScopeTypeLabel.Text);
        Add("Version", ProductVersion.Current);
        Add("Copied at", DateTimeOffset.Now.ToString("O"));
        Add("Computer", Environment.MachineName);
        Section();
        Add("Source", OutputLabel);
        Add("Source ID", InputId);
        Add("Status", PaneStatus.Text);
        Add("Status detail", route?.Status.Message);
        Add("Format", FormatText.Text);
        Section();
        Add("Performance", view.PerformanceText);
        Add("Frozen", pauseControl.IsPaused);
        Section();
        AppendFrameSummary(route, "Source 1", Add, ScopeSnapshot.GetPresentedMetadata(view));
        Section();
        // Source 2 and the separate audio source share one group, with no blank line between them.
        if (secondRoute is not null) AppendFrameSummary(secondRoute, "Source 2", Add);
        if (HasSeparateAudio && audioRoute is not null) AppendFrameSummary(audioRoute, "Audio source", Add);
        Section();
        foreach (var setting in ViewSettings) Add($"Setting {setting.Key}", setting.Value);
        Section();
        // All visible text in the scope element goes into one section, with trailing whitespace
        // trimmed.
        AppendVisibleText(view.Element, text);
        sections.Add(text.ToString().TrimEnd());
        Section();
        var image = await modelCapture;
        if (image is not null) sections.Add($"Image resolution: {image.PixelWidth} × {image.PixelHeight}");
        // Only PNG bytes cross threads; WPF opens the MemoryStream back on the UI thread.
        var payload = await Task.Run(() =>
        {
            // When there is no image, an empty byte array is used, and the image step below is
            // skipped.
            var model = image is null ? Array.Empty<byte>() : ScopeImageExport.EncodePng(image);
            return (title, string.Join(Environment.NewLine, sections), model);
        });
        // The DataObject and its decoded image are created on the dispatcher thread.
        return await Dispatcher.InvokeAsync(() =>
        {
            var data = new DataObject(); data.SetText(payload.Item2);
            if (payload.Item3.Length > 0) data.SetImage(ScopeImageExport.OpenPng(payload.Item3));
            return data;
        });
    }
}
