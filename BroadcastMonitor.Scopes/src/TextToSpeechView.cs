/*
 * A WPF panel for announcements: the operator types text or picks a saved phrase, chooses a local
 * or cloud voice and an audio output, then plays the speech or exports it as WAV. The constructor
 * builds a five-row grid and wires the events. Most handlers end in RefreshVoices, RefreshOutputs
 * or UpdateControls, which rebuild the lists and recompute which buttons are enabled. Playback,
 * voice samples and export share one pending-operation slot, the generation token, and playback
 * also holds the player, reader, stream and endpoint until Stop releases them. The flags
 * refreshing, updatingDelivery and updatingSamples keep selection handlers quiet while the code
 * itself rebuilds a list.
 */
using Microsoft.Win32;
using BroadcastMonitor.Core;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BroadcastMonitor.Scopes;

// The WPF dispatcher owns the UI; file and speech work is awaited or backgrounded.
// Dispose releases the player, stream and output handles.
internal sealed class TextToSpeechView : IScopeView, IScopeFrameSource, IOptionalVideoSourceScope, IDisposable
{
    /// <summary>
    /// Forces a catalog reload even inside the retry window; it stays disabled while a reload runs
    /// and for good after disposal.
    /// </summary>
    readonly Button refreshVoices = Icon("Refresh linked voice catalog", "M 13,5 A 6,6 0 1 0 14,10 M 9,5 H 14 V 0");
    /// <summary>
    /// Earliest UTC time a non-forced catalog refresh may run again. A failure or timeout sets it
    /// 30 seconds ahead, and a success resets it to MinValue.
    /// </summary>
    DateTime catalogRetryAt;
    /// <summary>
    /// Cloud service whose VoicesChanged event currently has CatalogChanged attached.
    /// BindCatalogEvents compares it with TextToSpeechServices.Cloud to notice when the service
    /// instance changes.
    /// </summary>
    ICloudSpeechService? catalogEvents;
    readonly SpeechPhraseLibrary library;
    readonly SpeechAudioCache cache;
    readonly Grid root = new() { Margin = new Thickness(10) };
    /// <summary>
    /// The 4000-character cap matches the truncation applied in RestoreSettings.
    /// </summary>
    readonly TextBox text = new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 65, MaxHeight = 150, MaxLength = 4000,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    readonly ListBox phrases = new() { MinHeight = 60 };
    /// <summary>
    /// Index 0 filters by language and index 1 shows every voice; the choice is saved as "windows"
    /// or "all".
    /// </summary>
    readonly ComboBox languageFilter = new() { ItemsSource = new[] { "English + Windows languages", "All languages" }, SelectedIndex = 0 };
    readonly ComboBox voices = new() { MinWidth = 170, MaxWidth = 310 };
    readonly ComboBox outputs = new() { MinWidth = 160, MaxWidth = 280 };
    /// <summary>
    /// These limits are only defaults, because UpdateControls replaces Minimum and Maximum with the
    /// selected voice's speed range.
    /// </summary>
    readonly Slider speed = new() { Minimum = .25, Maximum = 4, Value = 1, Width = 110, TickFrequency = .25, IsSnapToTickEnabled = true };
    readonly Slider pitch = new() { Minimum = -50, Maximum = 50, Value = 0, Width = 110, TickFrequency = 5, IsSnapToTickEnabled = true };
    readonly Slider volume = new() { Minimum = 0, Maximum = 100, Value = 100, Width = 110, TickFrequency = 5, IsSnapToTickEnabled = true };
    readonly TextBox style = new()
    {
        MinWidth = 160, MaxWidth = 300, MaxLength = 500,
        ToolTip = "Voice direction, such as calm, warm, formal, or a lower tone",
    };
    readonly TextBlock status = new() { Text = "Ready", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    readonly Button play = Icon("Play announcement", "M 2,1 L 14,8 L 2,15 Z");
    readonly Button stop = Icon("Stop announcement", "M 2,2 H 14 V 14 H 2 Z");
    readonly Button save = Icon("Save as new phrase", "M 1,1 H 15 V 15 H 1 Z M 4,1 V 6 H 12 V 1 M 4,15 V 10 H 12 V 15");
    readonly Button edit = Icon("Update selected phrase with current text", "M 2,11 L 11,2 L 14,5 L 5,14 L 1,15 Z");
    readonly Button delete = Icon("Delete selected phrase", "M 1,4 H 15 M 5,1 H 11 M 3,4 L 4,15 H 12 L 13,4");
    /// <summary>
    /// Token of the single in-flight render (announcement, voice sample or export). While it is
    /// non-null, no other render can start and Stop is enabled.
    /// </summary>
    CancellationTokenSource? generation;
    /// <summary>
    /// Non-null only while a catalog refresh is running, which keeps refreshes from overlapping.
    /// </summary>
    CancellationTokenSource? catalog;
    /// <summary>
    /// Playback handles exist only between a successful start and Stop, which disposes each one and
    /// sets it back to null.
    /// </summary>
    WasapiPlayer? player;
    MMDevice? endpoint;
    WaveFileReader? reader;
    MemoryStream? audio;
    /// <summary>
    /// An empty id means the default Windows render endpoint.
    /// </summary>
    string outputId = "";
    /// <summary>
    /// The remembered voice id. It survives list rebuilds and is kept even when no listed voice
    /// matches it.
    /// </summary>
    string voiceId = "";
    /// <summary>
    /// Set while list contents or selections are assigned in code, so the selection handlers
    /// neither stop playback nor overwrite outputId or voiceId.
    /// </summary>
    bool refreshing;
    bool disposed;
    /// <summary>
    /// Set through SetDisplaySuspended. While it holds, play, sample and export are all blocked.
    /// </summary>
    bool suspended;
    readonly Button export = Icon("Export phrase as WAV", "M 2,9 V 15 H 14 V 9 M 8,1 V 11 M 4,7 L 8,11 L 12,7");
    readonly Slider stability = TuningSlider(.5);
    readonly Slider similarity = TuningSlider(.75);
    readonly Slider exaggeration = TuningSlider(0);
    readonly CheckBox speakerBoost = new() { Content = "On", IsChecked = true };
    readonly ComboBox azureStyle = new() { MinWidth = 140 };
    readonly ComboBox azureRole = new() { MinWidth = 140 };
    readonly Slider styleDegree = new() { Minimum = .01, Maximum = 2, Value = 1, Width = 110, TickFrequency = .1 };
    /// <summary>
    /// Labeled wrappers created by InitializeProviderControls. They stay null until then, and
    /// UpdateProviderControls returns early in that case.
    /// </summary>
    FrameworkElement[]? elevenFields;
    FrameworkElement[]? azureFields;
    bool updatingDelivery;
    /// <summary>
    /// The user's Azure style and role choices. They persist across voice switches even when the
    /// current voice does not offer them.
    /// </summary>
    string selectedAzureStyle = "";
    string selectedAzureRole = "";
    readonly ComboBox sampleChoice = new() { MinWidth = 135, MaxWidth = 180, DisplayMemberPath = "Label" };
    readonly Button samplePlay = Icon("Play voice sample", "M 1,5 H 4 L 9,1 V 15 L 4,11 H 1 Z M 12,4 Q 17,8 12,12");
    string selectedSampleId = "";
    bool updatingSamples;

    /// <summary>
    /// Keeps exactly one VoicesChanged subscription, on the current cloud service.
    /// </summary>
    void BindCatalogEvents()
    {
        ICloudSpeechService? cloud = TextToSpeechServices.Cloud;
        // Returning when the instance is unchanged stops repeated Loaded or refresh calls from
        // attaching the same handler twice.
        if (cloud == catalogEvents) return;
        UnbindCatalogEvents();
        catalogEvents = cloud;
        if (catalogEvents is not null) catalogEvents.VoicesChanged += CatalogChanged;
    }

    void UnbindCatalogEvents()
    {
        if (catalogEvents is not null) catalogEvents.VoicesChanged -= CatalogChanged;
        catalogEvents = null;
    }

    /// <summary>
    /// VoicesChanged may be raised on any thread, so the rebuild is posted to the dispatcher.
    /// </summary>
    void CatalogChanged()
    {
        if (root.Dispatcher.HasShutdownStarted) return;
        // disposed and IsLoaded are checked when the posted action runs, because the view can be
        // disposed or unloaded after posting.
        root.Dispatcher.BeginInvoke(new Action(() => { if (!disposed && root.IsLoaded) RefreshVoices(); }));
    }

    /// <summary>
    /// Asks the cloud service to reload its voices, with at most one reload at a time and a
    /// 30-second timeout. A non-forced call is skipped inside the retry window or when the service
    /// reports no refresh is needed. force bypasses both checks but never an in-flight refresh.
    /// </summary>
    internal async Task RefreshVoiceCatalogAsync(bool force = false)
    {
        if (root.IsLoaded) BindCatalogEvents();
        ICloudSpeechService? cloud = TextToSpeechServices.Cloud;
        // Because && binds tighter than ||, the retry-window test applies only when force is
        // false.
        if (disposed || catalog is not null || cloud is null || !force && DateTime.UtcNow < catalogRetryAt) return;
        try
        {
            // Reading NeedsVoiceRefresh can itself throw. That counts as a failure and also starts
            // the 30-second backoff.
            if (!force && !cloud.NeedsVoiceRefresh) return;
        }
        catch (Exception ex)
        {
            catalogRetryAt = DateTime.UtcNow.AddSeconds(30);
            status.Text = "Could not load linked voices: " + ex.Message;
            return;
        }
        // The source cancels itself after 30 seconds, and Unloaded and Dispose can cancel it
        // sooner through catalog.
        CancellationTokenSource current = new(TimeSpan.FromSeconds(30));
        catalog = current;
        refreshVoices.IsEnabled = false;
        // Status is only overwritten when nothing is rendering or playing, so playback messages
        // are not replaced.
        if (generation is null && player is null) status.Text = "Loading linked voice catalog…";
        try
        {
            await cloud.RefreshVoicesAsync(current.Token);
            // Results are ignored if the token fired or if TextToSpeechServices.Cloud was swapped
            // to another instance during the await.
            if (!disposed && !current.IsCancellationRequested && cloud == TextToSpeechServices.Cloud)
            {
                RefreshVoices();
                catalogRetryAt = DateTime.MinValue;
                if (generation is null && player is null) status.Text = "Voice catalog ready";
            }
        }
        catch (OperationCanceledException)
        {
            catalogRetryAt = DateTime.UtcNow.AddSeconds(30);
            if (!disposed && root.IsLoaded)
            {
                RefreshVoices();
                if (generation is null && player is null) status.Text = "Voice catalog timed out. Use Refresh to retry.";
            }
        }
        catch (Exception ex)
        {
            catalogRetryAt = DateTime.UtcNow.AddSeconds(30);
            if (!disposed)
            {
                RefreshVoices();
                if (generation is null && player is null) status.Text = "Could not refresh voices: " + ex.Message;
            }
        }
        finally
        {
            // catalog is cleared before the source is disposed, so the next call can start a new
            // refresh.
            catalog = null;
            current.Dispose();
            refreshVoices.IsEnabled = !disposed;
        }
    }

    /// <summary>
    /// In settingsOnly mode rows 0 to 2 are hidden and an audio output field is added to the
    /// settings row.
    /// </summary>
    public TextToSpeechView(SpeechPhraseLibrary? phraseLibrary = null, SpeechAudioCache? speechCache = null, bool settingsOnly = false)
    {
        cache = speechCache ?? SpeechAudioCache.Default;
        TextElement.SetForeground(root, Brushes.WhiteSmoke);
        phrases.SetResourceReference(Control.BackgroundProperty, "ControlBrush");
        phrases.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        phrases.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        // The library comes from the explicit argument first, then the optional factory, then
        // SpeechPhraseLibrary.Default.
        library = phraseLibrary ?? TextToSpeechServices.CreatePhraseLibrary?.Invoke() ?? SpeechPhraseLibrary.Default;
        phrases.ItemsSource = library.Items;
        if (library.LoadError is not null) status.Text = library.LoadError;

        // Rows: 0 editor, 1 phrase header, 2 phrase list (star-sized, taking the remaining
        // height), 3 settings, 4 status.
        for (int row = 0; row < 5; row++)
            root.RowDefinitions.Add(new RowDefinition { Height = row == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        Grid editor = new();
        editor.ColumnDefinitions.Add(new ColumnDefinition());
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editor.Children.Add(text);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        foreach (Button button in new[] { play, stop, save, export }) actions.Children.Add(button);
        Grid.SetColumn(actions, 1);
        editor.Children.Add(actions);
        root.Children.Add(editor);

        WrapPanel phraseHeader = new() { Margin = new Thickness(0, 7, 0, 4) };
        phraseHeader.Children.Add(new TextBlock { Text = "Saved phrases", VerticalAlignment = VerticalAlignment.Center });
        phraseHeader.Children.Add(edit);
        phraseHeader.Children.Add(delete);
        AddRow(phraseHeader, 1);
        AddRow(phrases, 2);

        WrapPanel settings = new() { Margin = new Thickness(0, 7, 0, 0) };
        Field(settings, "Languages", languageFilter);
        Field(settings, "Voice", voices);
        Field(settings, "Voice sample", CreateSampleControls());
        Field(settings, "Speed", speed);
        Field(settings, "Pitch (%)", pitch);
        Field(settings, "Volume (%)", volume);
        Field(settings, "Tone / delivery", style);
        InitializeProviderControls(settings);
        AddRow(settings, 3);
        AddRow(status, 4);

        if (settingsOnly)
        {
            foreach (UIElement child in root.Children)
                if (Grid.GetRow(child) < 3) child.Visibility = Visibility.Collapsed;
            // Once its content is collapsed, row 2 is switched to Auto so it no longer reserves
            // star space.
            root.RowDefinitions[2].Height = GridLength.Auto;
            Field(settings, "Audio output", outputs);
        }
        // Added after the optional output field so the refresh button always sits last in the
        // settings panel.
        settings.Children.Add(refreshVoices);
        refreshVoices.Click += async (_, _) => await RefreshVoiceCatalogAsync(true);

        AutomationProperties.SetName(text, "Announcement text");
        AutomationProperties.SetName(phrases, "Saved phrases");
        AutomationProperties.SetName(voices, "Voice");
        AutomationProperties.SetName(outputs, "Audio output");
        AutomationProperties.SetName(pitch, "Voice pitch");
        AutomationProperties.SetName(volume, "Voice volume");
        AutomationProperties.SetName(speed, "Speech speed");
        AutomationProperties.SetName(style, "Tone and delivery instructions");

        // Devices are enumerated on each drop-down open, so endpoints attached later appear.
        outputs.DropDownOpened += (_, _) => RefreshOutputs();
        outputs.SelectionChanged += (_, _) =>
        {
            // A new output stops current playback, because the player stays bound to the endpoint
            // chosen when playback started.
            if (!refreshing && outputs.SelectedItem is Output output) { Stop("Stopped"); outputId = output.Id; }
        };
        AutomationProperties.SetName(languageFilter, "Voice language filter");
        languageFilter.ToolTip = "English and Windows user/installed speech languages. Matches primary voice language; untagged voices and your selected voice remain available.";
        languageFilter.SelectionChanged += (_, _) => { if (!refreshing) RefreshVoices(); };
        // The list is rebuilt from already loaded voices first, then a throttled, non-forced
        // catalog refresh is attempted.
        voices.DropDownOpened += async (_, _) => { RefreshVoices(); await RefreshVoiceCatalogAsync(false); };
        voices.SelectionChanged += (_, _) =>
        {
            // UpdateControls runs even while refreshing is set, so button states follow whatever
            // the code selected.
            if (!refreshing && voices.SelectedItem is SpeechVoice voice) { Stop("Stopped"); voiceId = voice.Id; }
            UpdateControls();
        };
        pitch.ValueChanged += (_, _) => pitch.ToolTip = pitch.Value.ToString("0") + "%";
        volume.ValueChanged += (_, _) => volume.ToolTip = volume.Value.ToString("0") + "%";
        speed.ValueChanged += (_, _) => speed.ToolTip = speed.Value.ToString("0.00", CultureInfo.InvariantCulture) + "×";
        play.Click += async (_, _) => await PlayAsync();
        stop.Click += (_, _) => Stop("Stopped");
        save.Click += (_, _) => ChangePhrases(0);
        export.ToolTip = "Export the current phrase as WAV using this voice and delivery settings. Reuses cached audio; cloud generation may use API credits on a cache miss.";
        export.Click += async (_, _) => await ChooseExportAsync();
        edit.Click += (_, _) => ChangePhrases(1);
        delete.Click += (_, _) => ChangePhrases(2);
        phrases.SelectionChanged += (_, _) =>
        {
            // Selecting a phrase copies it into the editor, which triggers UpdateControls through
            // TextChanged.
            if (phrases.SelectedItem is string phrase) text.Text = phrase;
            UpdateControls();
        };
        text.TextChanged += (_, _) => UpdateControls();
        root.Loaded += async (_, _) => { BindCatalogEvents(); await RefreshVoiceCatalogAsync(false); };
        // Unloading detaches the catalog handler, stops playback and cancels a running catalog
        // refresh.
        root.Unloaded += (_, _) => { UnbindCatalogEvents(); Stop("Stopped"); catalog?.Cancel(); };
        root.IsVisibleChanged += (_, _) => { if (!root.IsVisible) Stop("Stopped"); };

        // Outputs and voices are filled at construction, while the network catalog refresh waits
        // for Loaded.
        RefreshOutputs();
        RefreshVoices();
        UpdateControls();
    }

    // operation: 0 adds the current text, 1 replaces the selected phrase, 2 deletes it.
    void ChangePhrases(int operation)
    {
        // Edits a copy and passes the whole list to library.Save. Only IO and access errors are
        // reported; other exceptions propagate.
        List<string> items = library.Items.ToList();
        int index = phrases.SelectedIndex;
        if (operation == 0)
        {
            // Adding is refused at 200 phrases, the same cap that disables the save button.
            if (string.IsNullOrWhiteSpace(text.Text) || items.Count >= 200) return;
            items.Add(text.Text);
            index = items.Count - 1;
        }
        else
        {
            if (index < 0) return;
            if (operation == 1)
            {
                if (string.IsNullOrWhiteSpace(text.Text)) return;
                items[index] = text.Text;
            }
            else items.RemoveAt(index);
        }
        try
        {
            library.Save(items);
            // Clamps the selection after a change. Deleting index 4 of 5 leaves 4 items and
            // selects index 3; deleting the only phrase gives -1, which clears the selection.
            phrases.SelectedIndex = Math.Min(index, items.Count - 1);
            status.Text = "Phrase library saved";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save phrases: " + ex.Message;
        }
        UpdateControls();
    }

    void AddRow(UIElement child, int row)
    {
        Grid.SetRow(child, row);
        root.Children.Add(child);
    }

    static void Field(Panel panel, string label, FrameworkElement control)
    {
        StackPanel field = new() { Margin = new Thickness(0, 0, 10, 5) };
        field.Children.Add(new TextBlock { Text = label });
        field.Children.Add(control);
        panel.Children.Add(field);
    }

    /// <summary>
    /// Builds a 31×30 icon button from path-markup geometry stretched into a 16×16 box. Only labels
    /// starting with "Play" get a filled shape; the others are outlines.
    /// </summary>
    static Button Icon(string label, string geometry)
    {
        Button button = new() { Width = 31, Height = 30, Padding = new Thickness(4), Margin = new Thickness(3, 0, 0, 0), ToolTip = label };
        button.Content = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(geometry),
            Stroke = Brushes.White,
            Fill = label.StartsWith("Play") ? Brushes.White : null,
            StrokeThickness = 1.5,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
        };
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Rebuilds the output list with the default entry first and then each active render endpoint.
    /// Only audio-device errors are caught.
    /// </summary>
    void RefreshOutputs()
    {
        refreshing = true;
        try
        {
            List<Output> devices = [new Output("", "Default Windows output")];
            using MMDeviceEnumerator enumerator = new();
            using MMDeviceCollection endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (MMDevice device in endpoints)
                using (device) devices.Add(new Output(device.ID, device.FriendlyName));
            // A missing saved id gets a placeholder entry, so the saved choice is kept and the
            // First call below always finds a match.
            if (!devices.Any(device => device.Id == outputId))
                devices.Add(new Output(outputId, "Saved output (unavailable)"));
            outputs.ItemsSource = devices;
            outputs.SelectedItem = devices.First(device => device.Id == outputId);
        }
        catch (Exception ex) when (AudioMonitorOutput.IsDeviceError(ex))
        {
            status.Text = "Audio outputs unavailable. Check Windows audio devices.";
        }
        finally { refreshing = false; }
    }

    /// <summary>
    /// Merges local and cloud voices, keeps a placeholder for a saved voice that is not listed,
    /// applies the language filter and restores the selection.
    /// </summary>
    void RefreshVoices()
    {
        // Normalizing first makes the id comparisons below use the same form that the catalogs
        // use.
        voiceId = OpenAiSpeechVoices.NormalizeId(voiceId);
        refreshing = true;
        try
        {
            List<SpeechVoice> all = [];
            // Only these two exception types are handled for local voices, so a local failure
            // still lets cloud voices load.
            try { all.AddRange(TextToSpeechServices.LocalVoices()); }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            { status.Text = "Windows voices unavailable."; }
            all.AddRange(TextToSpeechServices.Cloud?.GetVoices() ?? Array.Empty<SpeechVoice>());
            // The placeholder is created unavailable, so play stays disabled. Example:
            // "AzureSpeech:en-US-Foo" becomes "Saved voice · en-US-Foo (unavailable)", or
            // "(catalog not loaded)" while the cloud still needs a refresh.
            if (voiceId.Length > 0 && !all.Any(voice => voice.Id == voiceId))
            {
                string name = OpenAiSpeechVoices.UnavailableName(voiceId)
                    ?? "Saved voice · " + voiceId.Split(':')[^1]
                       + (TextToSpeechServices.Cloud?.NeedsVoiceRefresh ?? false ? " (catalog not loaded)" : " (unavailable)");
                all.Add(new SpeechVoice(voiceId, name, false, false, false, .25, 4, false, false, false, false, null, null, null, null, null));
            }
            // voiceId is passed to the filter along with the all-languages flag.
            IReadOnlyList<SpeechVoice> shown = SpeechVoiceLanguages.Filter(all, SpeechVoiceLanguages.WindowsLanguages(), languageFilter.SelectedIndex == 1, voiceId);
            voices.ItemsSource = shown;
            voices.SelectedItem = shown.FirstOrDefault(voice => voice.Id == voiceId);
            // Falls back to the first shown voice only when no voice id is remembered; a
            // remembered id that is not shown leaves the selection empty.
            if (voices.SelectedItem is null && voiceId.Length == 0) voices.SelectedIndex = shown.Count > 0 ? 0 : -1;
            // Syncs voiceId to the voice that is actually selected.
            if (voices.SelectedItem is SpeechVoice selected) voiceId = selected.Id;
        }
        catch (Exception ex)
        {
            status.Text = "Could not load linked voices: " + ex.Message;
        }
        finally
        {
            // refreshing is cleared before UpdateControls, so that controls reflect the final
            // selection.
            refreshing = false;
            UpdateControls();
        }
    }

    internal Task PlayAsync() => PlaySpeechAsync(null);

    /// <summary>
    /// Shared by announcements and voice samples. A sample request does not need editor text.
    /// </summary>
    async Task PlaySpeechAsync(SpeechVoiceSample? sample)
    {
        if (disposed || suspended || generation is not null || player is not null) return;
        if (voices.SelectedItem is not SpeechVoice { Available: true } voice || sample is null && string.IsNullOrWhiteSpace(text.Text)) return;
        SpeechRequest request = ReadSpeechRequest(voice);
        // The sample request is derived from the current voice and delivery settings.
        if (sample is not null) request = SpeechVoiceSamples.CreateRequest(request, sample);
        CancellationTokenSource current = new();
        // The slot is claimed before the first await, so UpdateControls disables play, sample and
        // export at once.
        generation = current;
        UpdateControls();
        status.Text = request.PreviewUrl is not null ? "Loading provider recording…" : sample is not null ? "Preparing voice sample…" : "Generating speech…";
        try
        {
            byte[] wave = await RenderSpeechAsync(request, current.Token);
            // After the render, the work is abandoned if it was stopped or superseded (Stop sets
            // generation to null), or if the view was disposed or suspended meanwhile.
            if (current.IsCancellationRequested || generation != current || disposed || suspended) return;
            using MMDeviceEnumerator enumerator = new();
            // An empty outputId selects the default console render endpoint; otherwise the saved
            // device id is opened.
            endpoint = outputId.Length == 0 ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console) : enumerator.GetDevice(outputId);
            // An inactive device throws here. The catch below turns that into a Stop with the
            // message shown.
            if (endpoint.State != DeviceState.Active) throw new InvalidOperationException("The selected audio output is unavailable.");
            // The rendered bytes form a complete WAV file, read through a read-only memory stream.
            audio = new MemoryStream(wave, false);
            reader = new WaveFileReader(audio);
            player = new WasapiPlayerBuilder().WithDevice(endpoint).WithSharedMode().WithEventSync().WithLatency(60).Build();
            // The local copy lets a late PlaybackStopped from an earlier player be ignored instead
            // of stopping newer playback.
            WasapiPlayer playing = player;
            // PlaybackStopped can arrive off the UI thread, so it is marshaled to the dispatcher.
            // An exception-free stop reports "Finished".
            player.PlaybackStopped += (_, args) => root.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (player == playing) Stop(args.Exception is null ? "Finished" : "Audio output failed. Check the device.");
            }));
            player.Init(reader);
            player.Play();
            status.Text = request.PreviewUrl is not null ? "Playing provider recording · original delivery"
                : sample is not null ? "Playing voice sample · " + voice.Name
                : voice.Local ? "Playing" : "Playing · AI-generated voice";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (generation == current) Stop("Cannot speak: " + ex.Message); }
        finally { if (generation == current) generation = null; current.Dispose(); UpdateControls(); }
    }

    /// <summary>
    /// Features the voice lacks are sent as neutral values: speed 1, empty style, pitch 0 and
    /// volume 100. Local voices always receive pitch and volume.
    /// </summary>
    SpeechRequest ReadSpeechRequest(SpeechVoice voice) => new(
        voice, text.Text,
        voice.SupportsSpeed ? speed.Value : 1,
        voice.SupportsStyle ? style.Text : "",
        voice.Local || voice.SupportsPitch ? pitch.Value : 0,
        voice.Local || voice.SupportsVolume ? (int)volume.Value : 100,
        ReadDelivery(voice), null);

    /// <summary>
    /// Passes the request and a generation factory to the audio cache. The factory loads a provider
    /// preview, renders locally or calls the cloud service, starting that call on the thread pool.
    /// </summary>
    Task<byte[]> RenderSpeechAsync(SpeechRequest request, CancellationToken cancellation) =>
        cache.GetOrGenerateAsync(request, token => Task.Run(() =>
        {
            if (request.PreviewUrl is not null)
                return (TextToSpeechServices.Cloud ?? throw new InvalidOperationException("Speech preview service is unavailable.")).LoadPreviewAsync(request.Voice, token);
            if (request.Voice.Local) return TextToSpeechServices.GenerateLocalAsync(request, token);
            // A null cloud service becomes an InvalidOperationException asking the user to link
            // the provider.
            return (TextToSpeechServices.Cloud ?? throw new InvalidOperationException("Link this provider in AI setup.")).GenerateAsync(request, token);
        }), cancellation);

    /// <summary>
    /// Cancels any pending render and releases the playback handles. Each handle is taken and set
    /// to null before it is disposed, so a repeated call or a late stop callback finds nothing left
    /// to stop.
    /// </summary>
    internal void Stop(string message = "Stopped")
    {
        CancellationTokenSource? pending = generation;
        generation = null;
        pending?.Cancel();
        WasapiPlayer? stopping = player;
        player = null;
        try { stopping?.Stop(); }
        catch (Exception ex) when (AudioMonitorOutput.IsDeviceError(ex)) { }
        try { stopping?.Dispose(); }
        catch (Exception ex) when (AudioMonitorOutput.IsDeviceError(ex)) { }
        reader?.Dispose();
        reader = null;
        audio?.Dispose();
        audio = null;
        try { endpoint?.Dispose(); }
        catch (Exception ex) when (AudioMonitorOutput.IsDeviceError(ex)) { }
        endpoint = null;
        status.Text = message;
        UpdateControls();
    }

    /// <summary>
    /// The single place that recomputes control states; it is called after every change to
    /// selection, text or operation state.
    /// </summary>
    void UpdateControls()
    {
        SpeechVoice? voice = voices.SelectedItem as SpeechVoice;
        play.IsEnabled = !disposed && !suspended && generation is null && player is null && voice?.Available == true && !string.IsNullOrWhiteSpace(text.Text);
        export.IsEnabled = CanRenderPhrase();
        stop.IsEnabled = generation is not null || player is not null;
        save.IsEnabled = !string.IsNullOrWhiteSpace(text.Text) && phrases.Items.Count < 200;
        edit.IsEnabled = phrases.SelectedIndex >= 0 && !string.IsNullOrWhiteSpace(text.Text);
        delete.IsEnabled = phrases.SelectedIndex >= 0;
        speed.Minimum = voice?.MinimumSpeed ?? .25;
        speed.Maximum = voice?.MaximumSpeed ?? 4;
        // Clamps the speed into the selected voice's range; a value of 2 with a voice range of .7
        // to 1.2 becomes 1.2.
        speed.Value = Math.Clamp(speed.Value, speed.Minimum, speed.Maximum);
        // Voices whose minimum speed is .7 get .05 steps; all others get .25 steps.
        speed.TickFrequency = voice is not null && voice.MinimumSpeed == .7 ? .05 : .25;
        speed.IsEnabled = voice?.SupportsSpeed ?? false;
        style.IsEnabled = voice?.SupportsStyle ?? false;
        pitch.IsEnabled = voice is not null && (voice.Local || voice.SupportsPitch);
        volume.IsEnabled = voice is not null && (voice.Local || voice.SupportsVolume);
        UpdateProviderControls(voice);
        UpdateVoiceSamples(voice);
    }

    internal bool HasAvailableSpeechVoice => voices.SelectedItem is SpeechVoice { Available: true };

    /// <summary>
    /// The view produces no frames and needs no video source, so these members are inert and the
    /// event accessors drop every subscriber.
    /// </summary>
    public FrameworkElement Element => root;
    public FrameworkElement PrimarySelector => outputs;
    public FrameworkElement? OptionsElement => null;
    public double DisplayAspectRatio => 0;
    public string PerformanceText => "";
    public bool RequiresVideoSource => false;

    event Action IOptionalVideoSourceScope.SourceRequirementChanged { add { } remove { } }
    event Action<ScopeFrame> IScopeFrameSource.FrameReady { add { } remove { } }

    public void SetSource(SharedFrameSource source) { }

    /// <summary>
    /// Suspending stops playback, which already refreshes the controls; resuming only recomputes
    /// them.
    /// </summary>
    public void SetDisplaySuspended(bool value)
    {
        suspended = value;
        if (value) { Stop("Stopped"); return; }
        UpdateControls();
    }

    /// <summary>
    /// Numbers are written in invariant culture and speakerBoost as bool.ToString, matching the
    /// parsing in RestoreSettings and RestoreDelivery.
    /// </summary>
    public IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string>
    {
        ["stability"] = stability.Value.ToString(CultureInfo.InvariantCulture),
        ["similarity"] = similarity.Value.ToString(CultureInfo.InvariantCulture),
        ["styleExaggeration"] = exaggeration.Value.ToString(CultureInfo.InvariantCulture),
        ["speakerBoost"] = (speakerBoost.IsChecked == true).ToString(),
        ["azureStyle"] = selectedAzureStyle,
        ["azureRole"] = selectedAzureRole,
        ["styleDegree"] = styleDegree.Value.ToString(CultureInfo.InvariantCulture),
        ["voiceLanguages"] = languageFilter.SelectedIndex == 1 ? "all" : "windows",
        ["samplePhrase"] = selectedSampleId,
        ["text"] = text.Text,
        ["voice"] = voiceId,
        ["audioOutputDevice"] = outputId,
        ["speed"] = speed.Value.ToString(CultureInfo.InvariantCulture),
        ["style"] = style.Text,
        ["pitch"] = pitch.Value.ToString(CultureInfo.InvariantCulture),
        ["volume"] = volume.Value.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Order matters here. The filter is set under refreshing so its handler does not rebuild the
    /// list early. Ids, numbers and Azure choices are restored before RefreshVoices, so that the
    /// selection and delivery lists use them.
    /// </summary>
    public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        Stop("Ready");
        refreshing = true;
        languageFilter.SelectedIndex = settings.GetValueOrDefault("voiceLanguages") == "all" ? 1 : 0;
        refreshing = false;
        string storedText = settings.GetValueOrDefault("text") ?? "";
        // Stored text longer than 4000 characters keeps only its first 4000.
        text.Text = storedText[..Math.Min(4000, storedText.Length)];
        voiceId = OpenAiSpeechVoices.NormalizeId(settings.GetValueOrDefault("voice"));
        outputId = settings.GetValueOrDefault("audioOutputDevice") ?? "";
        style.Text = settings.GetValueOrDefault("style") ?? "";
        pitch.Value = StoredNumber(settings, "pitch", -50, 50, 0);
        volume.Value = StoredNumber(settings, "volume", 0, 100, 100);
        // The speed is first clamped to .25–4; the RefreshVoices call below narrows it to the
        // restored voice's range.
        speed.Value = double.TryParse(settings.GetValueOrDefault("speed"), CultureInfo.InvariantCulture, out double storedSpeed) && double.IsFinite(storedSpeed)
            ? Math.Clamp(storedSpeed, .25, 4) : 1;
        selectedSampleId = settings.GetValueOrDefault("samplePhrase") ?? "";
        RestoreDelivery(settings);
        RefreshOutputs();
        RefreshVoices();
        // A fire-and-forget catalog refresh, run only when the view is already loaded; otherwise
        // Loaded starts one.
        if (root.IsLoaded) _ = RefreshVoiceCatalogAsync(false);
    }

    /// <summary>
    /// Missing, unparsable, NaN or infinite values give the fallback, and all others are clamped.
    /// For volume, "150" becomes 100 and "abc" falls back to 100.
    /// </summary>
    static double StoredNumber(IReadOnlyDictionary<string, string> settings, string key, double minimum, double maximum, double fallback) =>
        double.TryParse(settings.GetValueOrDefault(key), CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? Math.Clamp(value, minimum, maximum) : fallback;

    public void Dispose()
    {
        if (disposed) return;
        // The flag is set first, so posted callbacks and in-flight renders see it and back out.
        disposed = true;
        UnbindCatalogEvents();
        catalog?.Cancel();
        Stop("Stopped");
    }

    /// <summary>
    /// Uses the containing window as the dialog owner when there is one. A cancelled dialog returns
    /// null, which GetValueOrDefault treats as false.
    /// </summary>
    async Task ChooseExportAsync()
    {
        if (!CanRenderPhrase()) return;
        SaveFileDialog dialog = new()
        {
            Title = "Export spoken phrase",
            Filter = "WAV audio (*.wav)|*.wav",
            DefaultExt = ".wav",
            AddExtension = true,
            FileName = "Announcement.wav",
            OverwritePrompt = true,
        };
        Window? owner = Window.GetWindow(root);
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)).GetValueOrDefault())
            await ExportAsync(dialog.FileName);
    }
    /// <summary>
    /// The same conditions that enable play; export.IsEnabled uses them too.
    /// </summary>
    bool CanRenderPhrase() => !disposed && !suspended && generation is null && player is null &&
        voices.SelectedItem is SpeechVoice { Available: true } && !string.IsNullOrWhiteSpace(text.Text);

    /// <summary>
    /// Validates the path before claiming the render slot, so an invalid path only sets a status
    /// message.
    /// </summary>
    internal async Task ExportAsync(string path)
    {
        if (!CanRenderPhrase()) return;
        string target;
        try { target = SpeechWavExport.ValidatePath(path); }
        catch (Exception ex)
        { status.Text = "Cannot export: " + ex.Message; return; }
        CancellationTokenSource current = new();
        // The request is captured before awaiting, so later UI edits do not change what gets
        // exported.
        SpeechRequest request = ReadSpeechRequest((SpeechVoice)voices.SelectedItem);
        // Export shares the generation slot with playback, so Stop cancels it and play stays
        // disabled until it ends.
        generation = current;
        UpdateControls();
        status.Text = "Rendering WAV export…";
        try
        {
            byte[] wave = await RenderSpeechAsync(request, current.Token);
            if (current.IsCancellationRequested || generation != current || disposed || suspended) return;
            // The file is written on the thread pool with the same token, so Stop can still cancel
            // during the write.
            await Task.Run(() => SpeechWavExport.SaveAsync(target, wave, current.Token), current.Token);
            if (generation == current) status.Text = "WAV exported";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (generation == current) status.Text = "Cannot export: " + ex.Message; }
        finally { if (generation == current) generation = null; current.Dispose(); UpdateControls(); }
    }

    static Slider TuningSlider(double value) => new()
    { Minimum = 0, Maximum = 1, Value = value, Width = 110, TickFrequency = .05, IsSnapToTickEnabled = true };

    /// <summary>
    /// Adds the provider-specific fields to the settings panel and records their wrappers for later
    /// show and hide.
    /// </summary>
    void InitializeProviderControls(Panel settings)
    {
        FrameworkElement ProviderField(string name, FrameworkElement control)
        {
            Field(settings, name, control);
            AutomationProperties.SetName(control, name);
            // Returns the labeled StackPanel that Field just appended, so a whole field, label
            // included, can be collapsed at once.
            return (FrameworkElement)settings.Children[settings.Children.Count - 1];
        }
        elevenFields =
        [
            ProviderField("Stability", stability),
            ProviderField("Similarity", similarity),
            ProviderField("Style exaggeration", exaggeration),
            ProviderField("Speaker boost", speakerBoost),
        ];
        azureFields =
        [
            ProviderField("Speaking style", azureStyle),
            ProviderField("Style strength", styleDegree),
            ProviderField("Speaking role", azureRole),
        ];
        foreach (Slider control in new[] { stability, similarity, exaggeration, styleDegree })
        {
            control.ToolTip = control.Value.ToString("0.00", CultureInfo.InvariantCulture);
            control.ValueChanged += (_, _) => control.ToolTip = control.Value.ToString("0.00", CultureInfo.InvariantCulture);
        }
        // A style change reruns UpdateProviderControls, which enables or disables strength and
        // role for the new choice.
        azureStyle.SelectionChanged += (_, _) => { if (!updatingDelivery) { selectedAzureStyle = azureStyle.SelectedItem as string ?? ""; UpdateProviderControls(voices.SelectedItem as SpeechVoice); } };
        azureRole.SelectionChanged += (_, _) => { if (!updatingDelivery) selectedAzureRole = azureRole.SelectedItem as string ?? ""; };
    }

    /// <summary>
    /// Shows the tuning fields only for voices that support tuning, and the Azure fields only when
    /// the voice lists styles or roles.
    /// </summary>
    void UpdateProviderControls(SpeechVoice? voice)
    {
        if (elevenFields is null) return;
        foreach (FrameworkElement field in elevenFields) field.Visibility = voice?.SupportsVoiceTuning == true ? Visibility.Visible : Visibility.Collapsed;
        updatingDelivery = true;
        try
        {
            // Each list starts with "", which means the voice's default.
            string[] styles = new[] { "" }.Concat(voice?.Styles ?? Array.Empty<string>()).ToArray();
            string[] roles = new[] { "" }.Concat(voice?.Roles ?? Array.Empty<string>()).ToArray();
            // A remembered choice is reselected only if the new voice offers it; otherwise "" is
            // shown. updatingDelivery keeps the remembered value unchanged, so switching back to a
            // voice that offers it restores it.
            azureStyle.ItemsSource = styles; azureStyle.SelectedItem = styles.Contains(selectedAzureStyle) ? selectedAzureStyle : "";
            azureRole.ItemsSource = roles; azureRole.SelectedItem = roles.Contains(selectedAzureRole) ? selectedAzureRole : "";
            azureStyle.ToolTip = "Leave blank for the voice's default style";
            azureRole.ToolTip = "Leave blank for the voice's default role";
            azureFields![0].Visibility = styles.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
            azureFields[1].Visibility = styles.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
            // Strength and role are enabled only once a non-empty style is selected.
            styleDegree.IsEnabled = azureStyle.SelectedItem is string selectedStyle && selectedStyle.Length > 0;
            azureFields[2].Visibility = roles.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
            azureRole.IsEnabled = styleDegree.IsEnabled;
        }
        finally { updatingDelivery = false; }
    }

    /// <summary>
    /// Tuning voices get the four slider and checkbox values. Voices with the "AzureSpeech:" id
    /// prefix get fixed tuning values plus the style, the strength (1 when disabled) and the role
    /// ("" when disabled). All other voices get null.
    /// </summary>
    SpeechDeliverySettings? ReadDelivery(SpeechVoice voice)
    {
        if (voice.SupportsVoiceTuning)
            return new(stability.Value, similarity.Value, exaggeration.Value, speakerBoost.IsChecked == true);
        if (voice.Id.StartsWith("AzureSpeech:", StringComparison.Ordinal)) return new(
            .5, .75, 0, true, azureStyle.SelectedItem as string ?? "", styleDegree.IsEnabled ? styleDegree.Value : 1,
            azureRole.IsEnabled ? azureRole.SelectedItem as string ?? "" : "");
        return null;
    }

    void RestoreDelivery(IReadOnlyDictionary<string, string> settings)
    {
        stability.Value = StoredNumber(settings, "stability", 0, 1, .5);
        similarity.Value = StoredNumber(settings, "similarity", 0, 1, .75);
        exaggeration.Value = StoredNumber(settings, "styleExaggeration", 0, 1, 0);
        styleDegree.Value = StoredNumber(settings, "styleDegree", .01, 2, 1);
        // Boost stays on unless the stored value parses as false: missing or "x" gives true,
        // "False" gives false.
        speakerBoost.IsChecked = !bool.TryParse(settings.GetValueOrDefault("speakerBoost"), out bool boost) || boost;
        selectedAzureStyle = settings.GetValueOrDefault("azureStyle") ?? "";
        selectedAzureRole = settings.GetValueOrDefault("azureRole") ?? "";
    }

    FrameworkElement CreateSampleControls()
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        panel.Children.Add(sampleChoice);
        panel.Children.Add(samplePlay);
        AutomationProperties.SetName(sampleChoice, "Voice sample phrase");
        sampleChoice.SelectionChanged += (_, _) => { if (!updatingSamples && sampleChoice.SelectedItem is SpeechVoiceSample sample) { selectedSampleId = sample.Id; UpdateSampleHint(sample); } };
        samplePlay.Click += async (_, _) => await PlaySampleAsync();
        return panel;
    }

    /// <summary>
    /// Lists the sample phrases for the voice and prefers the remembered sample id, falling back to
    /// the first choice.
    /// </summary>
    void UpdateVoiceSamples(SpeechVoice? voice)
    {
        updatingSamples = true;
        try
        {
            IReadOnlyList<SpeechVoiceSample> choices = SpeechVoiceSamples.Choices(voice);
            sampleChoice.ItemsSource = choices;
            sampleChoice.SelectedItem = choices.FirstOrDefault(sample => sample.Id == selectedSampleId) ?? choices.FirstOrDefault();
            UpdateSampleHint(sampleChoice.SelectedItem as SpeechVoiceSample);
        }
        finally { updatingSamples = false; }
        // Uses the same guards as play, except that a selected sample replaces the need for editor
        // text.
        samplePlay.IsEnabled = !disposed && !suspended && generation is null && player is null && voice?.Available == true && sampleChoice.SelectedItem is not null;
    }

    void UpdateSampleHint(SpeechVoiceSample? sample)
    {
        sampleChoice.ToolTip = sample?.Text;
        samplePlay.ToolTip = sample?.ProviderPreview == true
            ? "Play the provider recording on the selected audio output. No speech-generation request."
            : "Play a short test using this voice and delivery settings. Cloud generation may use API credits on a cache miss.";
    }

    internal Task PlaySampleAsync() => sampleChoice.SelectedItem is SpeechVoiceSample sample ? PlaySpeechAsync(sample) : Task.CompletedTask;

    /// <summary>
    /// ToString returns Name, so the combo box shows the friendly name while Id is what gets
    /// stored.
    /// </summary>
    sealed record Output(string Id, string Name)
    {
        public override string ToString() => Name;
    }
}
