using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Spoken shot advice settings: on or off, the words spoken before each announcement (such as the
/// camera name), and the voice entries (voice id, speed, audio output); saved as JSON in the
/// evaluator's settings.
/// </summary>
internal sealed class ShotSpeechSettings
{
    public bool Enabled { get; set; }
    public string Prefix { get; set; } = "";
    public Dictionary<string, string> Voice { get; set; } = [];

    internal string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Missing or unreadable text gives the defaults: off, no voice chosen.</summary>
    internal static ShotSpeechSettings Restore(string? text)
    {
        if (string.IsNullOrEmpty(text)) return new();
        try { return JsonSerializer.Deserialize<ShotSpeechSettings>(text) ?? new(); }
        catch (JsonException) { return new(); }
    }
}

/// <summary>The spoken conditions of a set of shot results: their announcements in presentation order, then audio concerns.</summary>
internal static class ShotSpeechText
{
    internal static string[] Conditions(ShotResult[] values, IReadOnlyList<string> audioConcerns) =>
        [.. ShotChecks.PresentationOrder
            .Select(name => ShotChecks.All.ToList().FindIndex(check => check.Name == name))
            .Where(index => index >= 0 && index < values.Length && values[index] is { Good: false, Unknown: false, Announcement: { Length: > 0 } })
            .Select(index => values[index].Announcement)
            .Concat(audioConcerns).Distinct()];
}

/// <summary>
/// One announcement at a time across all evaluators, and none while a speech editor holds a
/// suspension.
/// </summary>
internal static class ShotSpeechCoordinator
{
    private static int suspensions;
    private static ShotSpeechController? speaking;

    internal static bool Suspended => Volatile.Read(ref suspensions) > 0;

    internal static IDisposable Suspend()
    {
        Interlocked.Increment(ref suspensions);
        return new Suspension();
    }

    internal static bool TryBegin(ShotSpeechController controller) =>
        Interlocked.CompareExchange(ref speaking, controller, null) is null;

    internal static void End(ShotSpeechController controller) => Interlocked.CompareExchange(ref speaking, null, controller);

    private sealed class Suspension : IDisposable
    {
        private int released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0) Interlocked.Decrement(ref suspensions);
        }
    }
}

/// <summary>
/// Speaks shot conditions that have held for two seconds, each at most once every 30 seconds,
/// through the chosen text-to-speech voice and announcement output.
/// </summary>
internal sealed class ShotSpeechController : IDisposable
{
    internal const double StableSeconds = 2, RepeatSeconds = 30;
    private readonly Dictionary<string, double> observed = [];
    private readonly Dictionary<string, double> spoken = [];
    private readonly IAnnouncementAudioOutput output;
    private CancellationTokenSource? speech;
    private bool registered;
    private double now;

    internal ShotSpeechController(IAnnouncementAudioOutput? output = null) => this.output = output ?? new AnnouncementAudioOutput();

    internal ShotSpeechSettings Settings { get; private set; } = new();
    internal string Status { get; private set; } = "Speech announcements off";
    internal Func<bool> CanSpeak { get; set; } = () => true;
    internal event Action? StatusChanged;

    internal void Configure(ShotSpeechSettings settings)
    {
        Settings = settings;
        if (!settings.Enabled) Invalidate(true);
        SetStatus(!settings.Enabled ? "Speech announcements off"
            : string.IsNullOrWhiteSpace(settings.Voice.GetValueOrDefault("voice")) ? "Choose a voice" : "Ready");
    }

    internal void Register() => registered = true;

    internal void Unregister()
    {
        registered = false;
        Invalidate(false);
    }

    internal void Reset() => Invalidate(true);

    /// <summary>Drops the pending observations and any announcement in progress; forgetting also allows spoken conditions to be repeated at once.</summary>
    internal void Invalidate(bool forget)
    {
        observed.Clear();
        if (forget) spoken.Clear();
        speech?.Cancel();
    }

    /// <summary>The current conditions; a condition that disappears starts its two seconds again when it returns.</summary>
    internal void Observe(IReadOnlyList<string> conditions)
    {
        foreach (var gone in observed.Keys.Except(conditions).ToArray()) observed.Remove(gone);
        foreach (var condition in conditions) observed.TryAdd(condition, now);
    }

    internal void Tick(double seconds, bool paused, bool available)
    {
        now = seconds;
        if (!registered || !Settings.Enabled || paused || !available || speech is not null || ShotSpeechCoordinator.Suspended || !CanSpeak())
            return;
        string[] due = [.. observed.Where(item => seconds - item.Value >= StableSeconds
            && (!spoken.TryGetValue(item.Key, out var last) || seconds - last >= RepeatSeconds)).Select(item => item.Key)];
        if (due.Length == 0 || !ShotSpeechCoordinator.TryBegin(this)) return;
        foreach (var condition in due) spoken[condition] = seconds;
        _ = SpeakAsync(string.Join(". ", string.IsNullOrWhiteSpace(Settings.Prefix) ? due : [Settings.Prefix, .. due]));
    }

    private async Task SpeakAsync(string text)
    {
        var cancellation = speech = new CancellationTokenSource();
        try
        {
            string id = Settings.Voice.GetValueOrDefault("voice") ?? "";
            var voices = await Task.Run(() => (id.StartsWith("local:", StringComparison.Ordinal) ? TextToSpeechServices.LocalVoices() : TextToSpeechServices.Cloud?.GetVoices()) ?? []);
            var voice = voices.FirstOrDefault(candidate => candidate.Id == id);
            if (voice is not { Available: true }) { SetStatus("Voice unavailable"); return; }
            double speed = double.TryParse(Settings.Voice.GetValueOrDefault("speed"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 1;
            var request = new SpeechRequest(voice, text, speed, "");
            byte[] wave = voice.Local ? await TextToSpeechServices.GenerateLocalAsync(request, cancellation.Token)
                : await (TextToSpeechServices.Cloud ?? throw new InvalidOperationException("Link this provider in AI setup.")).GenerateAsync(request, cancellation.Token);
            await output.PlayAsync(wave, Settings.Voice.GetValueOrDefault("output") ?? "", () => SetStatus("Speaking: " + text), cancellation.Token);
            SetStatus("Ready");
        }
        catch (OperationCanceledException) { SetStatus("Ready"); }
        catch (Exception error) when (error is InvalidOperationException or PlatformNotSupportedException or IOException or System.Runtime.InteropServices.COMException)
        {
            SetStatus("Speech unavailable • " + error.Message);
        }
        finally
        {
            if (ReferenceEquals(speech, cancellation)) speech = null;
            cancellation.Dispose();
            ShotSpeechCoordinator.End(this);
        }
    }

    private void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        registered = false;
        speech?.Cancel();
    }
}

/// <summary>The voice, speed and output editor for spoken shot advice, with Save and Cancel.</summary>
internal sealed class ShotSpeechOptions : StackPanel, IDisposable
{
    private readonly ShotSpeechSettings settings;
    private readonly CheckBox enabled = new() { Content = "Speak shot advice", Margin = new Thickness(0, 3, 0, 3) };
    private readonly ComboBox voices = new() { MinWidth = 180, Margin = new Thickness(0, 3, 0, 3) };
    private readonly Slider speed = new() { Minimum = .5, Maximum = 2, Value = 1, TickFrequency = .05, IsSnapToTickEnabled = true, Margin = new Thickness(0, 3, 0, 3) };
    private readonly TextBox outputId = new() { Margin = new Thickness(0, 3, 0, 3), ToolTip = "Audio output device id; empty uses the default output" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };

    internal event Action<ShotSpeechSettings>? Saved;
    internal event Action? Cancelled;

    internal ShotSpeechOptions(ShotSpeechSettings settings, string status, bool includeEnable)
    {
        this.settings = settings;
        this.status.Text = status;
        enabled.IsChecked = settings.Enabled;
        enabled.Visibility = includeEnable ? Visibility.Visible : Visibility.Collapsed;
        List<SpeechVoice> available = [];
        try { available.AddRange(TextToSpeechServices.LocalVoices()); }
        catch (Exception error) when (error is PlatformNotSupportedException or InvalidOperationException or TypeInitializationException) { }
        available.AddRange(TextToSpeechServices.Cloud?.GetVoices() ?? []);
        voices.ItemsSource = available;
        voices.SelectedItem = available.FirstOrDefault(voice => voice.Id == settings.Voice.GetValueOrDefault("voice"));
        if (double.TryParse(settings.Voice.GetValueOrDefault("speed"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) speed.Value = Math.Clamp(value, speed.Minimum, speed.Maximum);
        outputId.Text = settings.Voice.GetValueOrDefault("output") ?? "";
        AutomationProperties.SetName(voices, "Announcement voice");
        AutomationProperties.SetName(speed, "Announcement speed");
        var save = new Button { Content = "Save", Margin = new Thickness(0, 3, 6, 3), Padding = new Thickness(8, 2, 8, 2) };
        var cancel = new Button { Content = "Cancel", Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(8, 2, 8, 2) };
        save.Click += (_, _) => Saved?.Invoke(Capture());
        cancel.Click += (_, _) => Cancelled?.Invoke();
        foreach (UIElement child in new UIElement[] { enabled, new TextBlock { Text = "Voice" }, voices, new TextBlock { Text = "Speed" }, speed,
            new TextBlock { Text = "Audio output" }, outputId, new StackPanel { Orientation = Orientation.Horizontal, Children = { save, cancel } }, this.status })
            Children.Add(child);
    }

    internal void SetEnabled(bool value) => enabled.IsChecked = value;

    private ShotSpeechSettings Capture() => new()
    {
        Enabled = enabled.IsChecked == true,
        Prefix = settings.Prefix,
        Voice = new Dictionary<string, string>(settings.Voice)
        {
            ["voice"] = (voices.SelectedItem as SpeechVoice)?.Id ?? "",
            ["speed"] = speed.Value.ToString(CultureInfo.InvariantCulture),
            ["output"] = outputId.Text.Trim()
        }
    };

    public void Dispose()
    {
        Saved = null;
        Cancelled = null;
    }
}
