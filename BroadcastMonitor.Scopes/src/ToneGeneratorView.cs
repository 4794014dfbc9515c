using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BroadcastMonitor.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BroadcastMonitor.Scopes;

// Plays ToneSignalProvider on a Windows audio output and publishes the same samples through
// AudioFeed, so other panes can meter the generated tone as an input.
internal sealed class ToneGeneratorView : IScopeView, IScopeFrameSource, IOptionalVideoSourceScope, IDisposable
{
    readonly StackPanel root = new() { Margin = new Thickness(10) };
    readonly ComboBox signal = new() { ItemsSource = Enum.GetValues<ToneSignal>(), SelectedIndex = 0, MinWidth = 130 };
    readonly ComboBox presets = new() { MinWidth = 170 };
    readonly ComboBox outputs = new() { MinWidth = 160, MaxWidth = 280, DisplayMemberPath = nameof(Output.Name) };
    readonly TextBox baseHz = new() { Text = "1000", Width = 80 }, targetHz = new() { Text = "20000", Width = 80 };
    readonly TextBox sweepSeconds = new() { Text = "5", Width = 60 }, burstSeconds = new() { Text = "2", Width = 60 };
    readonly Slider level = new() { Minimum = -60, Maximum = 0, Value = -12, Width = 140, TickFrequency = 1, IsSnapToTickEnabled = true };
    readonly Slider pan = new() { Minimum = 0, Maximum = 100, Value = 50, Width = 140, TickFrequency = 5, IsSnapToTickEnabled = true };
    readonly Slider duty = new() { Minimum = 5, Maximum = 95, Value = 50, Width = 140, TickFrequency = 5, IsSnapToTickEnabled = true };
    readonly ComboBox curve = new() { ItemsSource = Enum.GetValues<ToneSweepCurve>(), SelectedIndex = 0 };
    readonly ComboBox repeat = new() { ItemsSource = Enum.GetValues<ToneSweepRepeat>(), SelectedIndex = 0 };
    readonly CheckBox sweep = new() { Content = "Sweep" }, burst = new() { Content = "Burst" };
    readonly CheckBox invertRight = new() { Content = "Invert right channel" }, identify = new() { Content = "Channel identification" };
    readonly Button play = new() { Content = "Play", MinWidth = 70 };
    readonly TextBlock status = new() { Text = "Ready", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    ToneSignalProvider? provider;
    IWavePlayer? player;
    string outputId = "";
    bool restoring;

    /// <summary>The generated audio as an input for other panes (tone-generator provider).</summary>
    internal ToneAudioFeed AudioFeed { get; } = new();

    public ToneGeneratorView()
    {
        presets.ItemsSource = TonePresetLibrary.BuiltIn.Select(preset => preset.Summary)
            .Concat(TonePresetLibrary.LocalPresets.Keys).ToArray();
        presets.SelectionChanged += (_, _) => ApplyPreset();
        var save = new Button { Content = "Save preset…", Margin = new Thickness(6, 0, 0, 0) };
        save.Click += (_, _) => SavePreset();
        root.Children.Add(ScopeOptionsLayout.Row("Preset", presets));
        root.Children.Add(save);
        // The signal list is the pane's primary selector, shown in its toolbar.
        root.Children.Add(ScopeOptionsLayout.Row("Frequency (Hz)", baseHz));
        root.Children.Add(ScopeOptionsLayout.Row("Level (dBFS)", level));
        root.Children.Add(ScopeOptionsLayout.Section("Sweep", sweep, ScopeOptionsLayout.Row("To (Hz)", targetHz),
            ScopeOptionsLayout.Row("Seconds", sweepSeconds), ScopeOptionsLayout.Row("Curve", curve), ScopeOptionsLayout.Row("Repeat", repeat)));
        root.Children.Add(ScopeOptionsLayout.Section("Burst", burst, ScopeOptionsLayout.Row("Cycle (s)", burstSeconds), ScopeOptionsLayout.Row("Duty (%)", duty)));
        root.Children.Add(ScopeOptionsLayout.Section("Channels", ScopeOptionsLayout.Row("Pan", pan), invertRight, identify));
        root.Children.Add(ScopeOptionsLayout.Row("Output", outputs));
        root.Children.Add(play);
        root.Children.Add(status);
        play.Click += (_, _) => { if (player is null) Play(); else Stop("Stopped"); };
        outputs.SelectionChanged += (_, _) =>
        {
            if (restoring || outputs.SelectedItem is not Output selected || selected.Id == outputId) return;
            outputId = selected.Id;
            // A playing tone moves to the new output at once.
            if (player is not null) { Stop("Output changed"); Play(); }
        };
        foreach (var control in new Control[] { signal, curve, repeat })
            ((Selector)control).SelectionChanged += (_, _) => SettingsChanged();
        foreach (var box in new[] { baseHz, targetHz, sweepSeconds, burstSeconds }) box.TextChanged += (_, _) => SettingsChanged();
        foreach (var slider in new[] { level, pan, duty }) slider.ValueChanged += (_, _) => SettingsChanged();
        foreach (var check in new[] { sweep, burst, invertRight, identify }) { check.Checked += (_, _) => SettingsChanged(); check.Unchecked += (_, _) => SettingsChanged(); }
        RefreshOutputs();
    }

    public FrameworkElement Element => root;
    public FrameworkElement PrimarySelector => signal;
    public FrameworkElement? OptionsElement => null;
    public double DisplayAspectRatio => 0;
    public string PerformanceText => "";
    public bool RequiresVideoSource => false;

    event Action IOptionalVideoSourceScope.SourceRequirementChanged { add { } remove { } }
    event Action<ScopeFrame> IScopeFrameSource.FrameReady { add { } remove { } }

    public void SetSource(SharedFrameSource source) { }
    public void SetDisplaySuspended(bool suspended) { }

    /// <summary>
    /// Unparsable or non-finite numbers keep the previous setting, so a half-typed value never
    /// reaches the audio thread.
    /// </summary>
    internal ToneSettings ReadSettings(ToneSettings previous) => new(
        (ToneSignal)signal.SelectedItem,
        Number(baseHz.Text, 1, 24000, previous.BaseHz), Number(targetHz.Text, 1, 24000, previous.TargetHz),
        level.Value, sweep.IsChecked == true, Number(sweepSeconds.Text, .1, 600, previous.SweepSeconds),
        (ToneSweepCurve)curve.SelectedItem, (ToneSweepRepeat)repeat.SelectedItem, pan.Value,
        invertRight.IsChecked == true, burst.IsChecked == true, Number(burstSeconds.Text, .05, 60, previous.BurstSeconds),
        duty.Value, identify.IsChecked == true);

    static double Number(string text, double minimum, double maximum, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? Math.Clamp(value, minimum, maximum) : fallback;

    void SettingsChanged()
    {
        if (restoring || provider is null) return;
        var next = ReadSettings(provider.RequestedSettings);
        provider.UpdateSettings(next, next.ChannelIdentification ? Announcements() : null);
    }

    ToneChannelAnnouncements? Announcements()
    {
        try { return ToneChannelAnnouncements.Load(); }
        catch (System.IO.InvalidDataException ex) { status.Text = ex.Message; return null; }
    }

    void Play()
    {
        try
        {
            var settings = ReadSettings(new ToneSettings());
            provider = new ToneSignalProvider(settings, AudioFeed, AudioFeed.Begin(),
                settings.ChannelIdentification ? Announcements() : null);
            // The Windows default output uses WaveOut; a chosen endpoint shared-mode WASAPI.
            if (outputId.Length == 0) player = new WaveOut { BufferMilliseconds = 50, NumberOfBuffers = 3 };
            else
            {
                using var enumerator = new MMDeviceEnumerator();
                var endpoint = enumerator.GetDevice(outputId);
                if (endpoint.State != DeviceState.Active) throw new InvalidOperationException("The selected audio output is unavailable.");
                player = new WasapiPlayerBuilder().WithDevice(endpoint).WithSharedMode().WithEventSync().WithLatency(60).Build();
            }
            var playing = player;
            player.PlaybackStopped += (_, args) => root.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (player == playing) Stop(args.Exception is null ? "Finished" : "Audio output failed. Check the device.");
            }));
            player.Init(provider);
            player.Play();
            play.Content = "Stop";
            status.Text = "Playing";
        }
        catch (Exception ex) { Stop("Cannot play: " + ex.Message); }
    }

    void Stop(string message)
    {
        var stopping = player;
        player = null;
        provider = null;
        stopping?.Dispose();
        AudioFeed.Stop();
        play.Content = "Play";
        status.Text = message;
    }

    void ApplyPreset()
    {
        if (restoring || presets.SelectedIndex < 0) return;
        int index = presets.SelectedIndex;
        // Built-in presets list only what differs from the defaults; local ones hold every setting.
        var settings = index < TonePresetLibrary.BuiltIn.Count
            ? TonePresetLibrary.BuiltIn[index].Settings
            : TonePresetLibrary.LocalPresets[(string)presets.SelectedItem];
        var defaults = Capture(new ToneSettings());
        RestoreSettings(defaults.Concat(settings).GroupBy(pair => pair.Key).ToDictionary(group => group.Key, group => group.Last().Value));
    }

    void SavePreset()
    {
        string name = $"Tone {DateTime.Now:yyyy-MM-dd HH.mm.ss}";
        try
        {
            TonePresetLibrary.SaveLocal(name, CaptureSettings(), false);
            restoring = true;
            presets.ItemsSource = TonePresetLibrary.BuiltIn.Select(preset => preset.Summary).Concat(TonePresetLibrary.LocalPresets.Keys).ToArray();
            presets.SelectedItem = name;
            status.Text = "Saved preset " + name;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { status.Text = "Cannot save preset: " + ex.Message; }
        finally { restoring = false; }
    }

    void RefreshOutputs()
    {
        restoring = true;
        try
        {
            // The empty Id is the Windows default output; a saved Id no active device matches is
            // kept as unavailable, so the choice survives until that device returns.
            List<Output> devices = [new("", "Default Windows output")];
            using var enumerator = new MMDeviceEnumerator();
            using var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in endpoints)
                using (device) devices.Add(new(device.ID, device.FriendlyName));
            if (!devices.Any(device => device.Id == outputId)) devices.Add(new(outputId, "Saved output (unavailable)"));
            outputs.ItemsSource = devices;
            outputs.SelectedItem = devices.First(device => device.Id == outputId);
        }
        catch (Exception ex) when (AudioMonitorOutput.IsDeviceError(ex)) { status.Text = "Audio outputs unavailable. Check Windows audio devices."; }
        finally { restoring = false; }
    }

    static Dictionary<string, string> Capture(ToneSettings settings) => new()
    {
        ["signal"] = settings.Signal.ToString(),
        ["baseHz"] = settings.BaseHz.ToString(CultureInfo.InvariantCulture),
        ["targetHz"] = settings.TargetHz.ToString(CultureInfo.InvariantCulture),
        ["levelDb"] = settings.LevelDb.ToString(CultureInfo.InvariantCulture),
        ["sweep"] = settings.Sweep.ToString(),
        ["sweepSeconds"] = settings.SweepSeconds.ToString(CultureInfo.InvariantCulture),
        ["curve"] = settings.Curve.ToString(),
        ["repeat"] = settings.Repeat.ToString(),
        ["pan"] = settings.PanPercent.ToString(CultureInfo.InvariantCulture),
        ["invertRight"] = settings.InvertRight.ToString(),
        ["burst"] = settings.Burst.ToString(),
        ["burstSeconds"] = settings.BurstSeconds.ToString(CultureInfo.InvariantCulture),
        ["duty"] = settings.DutyPercent.ToString(CultureInfo.InvariantCulture),
        ["channelIdentification"] = settings.ChannelIdentification.ToString(),
    };

    public IReadOnlyDictionary<string, string> CaptureSettings()
    {
        var values = Capture(ReadSettings(new ToneSettings()));
        values["audioOutputDevice"] = outputId;
        return values;
    }

    public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        restoring = true;
        try
        {
            string Text(string key, string fallback) => settings.GetValueOrDefault(key) ?? fallback;
            bool Flag(string key) => bool.TryParse(settings.GetValueOrDefault(key), out var value) && value;
            double Value(string key, Slider slider) => Number(Text(key, ""), slider.Minimum, slider.Maximum, slider.Value);
            signal.SelectedItem = Enum.TryParse<ToneSignal>(Text("signal", ""), out var kind) && Enum.IsDefined(kind) ? kind : ToneSignal.Sine;
            curve.SelectedItem = Enum.TryParse<ToneSweepCurve>(Text("curve", ""), out var shape) && Enum.IsDefined(shape) ? shape : ToneSweepCurve.Logarithmic;
            repeat.SelectedItem = Enum.TryParse<ToneSweepRepeat>(Text("repeat", ""), out var again) && Enum.IsDefined(again) ? again : ToneSweepRepeat.Once;
            baseHz.Text = Text("baseHz", baseHz.Text);
            targetHz.Text = Text("targetHz", targetHz.Text);
            sweepSeconds.Text = Text("sweepSeconds", sweepSeconds.Text);
            burstSeconds.Text = Text("burstSeconds", burstSeconds.Text);
            level.Value = Value("levelDb", level);
            pan.Value = Value("pan", pan);
            duty.Value = Value("duty", duty);
            sweep.IsChecked = Flag("sweep");
            burst.IsChecked = Flag("burst");
            invertRight.IsChecked = Flag("invertRight");
            identify.IsChecked = Flag("channelIdentification");
            if (settings.TryGetValue("audioOutputDevice", out var device)) outputId = device;
        }
        finally { restoring = false; }
        RefreshOutputs();
        SettingsChanged();
    }

    public void Dispose()
    {
        Stop("Stopped");
        AudioFeed.Close();
    }

    sealed record Output(string Id, string Name);
}
