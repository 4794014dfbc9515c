/*
 * Holds per-user startup preferences as JSON under local application data and keeps the
 * recent-source lists bounded and consistent. RememberSource moves a source to the front of a
 * most-recent list capped at 100 ids. Media registrations are kept only while their "media:" id
 * remains in that list. RestoreRecentMediaSources re-registers those entries that are still
 * allowed and whose files still exist. Load rejects unknown versions and bad Sony camera lists,
 * then filters, deduplicates and caps the collections and fills in missing sections. Save writes
 * through a temporary file followed by a replacing move.
 */
using System.IO;
using System.Text.Json;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Sony;

namespace BroadcastMonitor.App;

/// <summary>Non-secret startup preferences shared by every monitor window.</summary>
internal sealed class AppSettings
{
    /// <summary>
    /// Load accepts only version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public AtemStartupSettings Atem { get; set; } = new("", false);
    public List<SonyCameraInfo> SonyCameras { get; set; } = [];
    public List<string> RecentSourceIds { get; set; } = [];
    public List<MediaInputRegistration> RecentMediaSources { get; set; } = [];
    public bool PreferSteadyAutoSelectPlayback { get; set; } = true;
    public bool LoopFilesByDefault { get; set; } = true;
    public bool ComplianceChecksEnabled { get; set; } = true;
    public bool SingleRowScopeTitleBars { get; set; }
    public Dictionary<string, string> CameraFormats { get; set; } = [];
    public bool PreferIntelNpuForFaces { get; set; }
    public InferenceBackend FaceBackend { get; set; }
    public List<string> AiModelSetupCapabilities { get; set; } = [];
    public bool ShareOutputScopeRasters { get; set; }
    public bool ShowDockedTransport { get; set; }
    public AiSettings Ai { get; set; } = new();
    public ObjectSelectionSettings ObjectSelection { get; set; } = new();
    public string? FfmpegExecutable { get; set; }

    internal static string FilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "AppSettings.json");

    internal bool RememberSource(VideoInputDescriptor input, MediaInputRegistration? media = null)
    {
        // Incompatible inputs, the "none" provider and any provider id ending in "-command" never
        // enter the recent list.
        if (input is null || !input.IsCompatible || input.ProviderId == "none" ||
            input.ProviderId.EndsWith("-command", StringComparison.Ordinal)) return false;
        bool promotedTransient = false;
        if (media is not null && input.ProviderId == "media" && input.DeviceId == media.Id)
        {
            // True when no stored entry with this id compares equal to media, so the caller learns
            // the registration changed even if the id order stays the same.
            promotedTransient = RecentMediaSources.FirstOrDefault(source => source.Id == media.Id) != media;
            RecentMediaSources.RemoveAll(source => source.Id == media.Id);
            // Re-adding at the end keeps this list ordered by when each registration was last
            // stored.
            RecentMediaSources.Add(media);
        }
        // When the source is already first, the order doesn't change, so the result only reports
        // whether the media entry was replaced.
        if (RecentSourceIds.FirstOrDefault() == input.Id) return promotedTransient;
        RecentSourceIds.RemoveAll(id => id == input.Id);
        RecentSourceIds.Insert(0, input.Id);
        // Example: a list of 100 ids grows to 101 after the insert, and the oldest id, now at
        // index 100, is dropped.
        if (RecentSourceIds.Count > 100) RecentSourceIds.RemoveRange(100, RecentSourceIds.Count - 100);
        // Media entries whose "media:" id fell off the list are pruned so both lists stay aligned.
        RecentMediaSources.RemoveAll(source => !RecentSourceIds.Contains("media:" + source.Id));
        return true;
    }

    internal void RestoreRecentMediaSources(MediaInputProvider provider,
        Func<MediaInputRegistration, bool> allowed)
    {
        foreach (var source in RecentMediaSources)
        {
            // Skips entries no longer in the recent list, entries the caller rejects, and decoder
            // modes that aren't defined values of the enum.
            if (!RecentSourceIds.Contains("media:" + source.Id) || !allowed(source) ||
                !Enum.IsDefined(source.DecoderMode)) continue;
            if (source.IsFile)
            {
                // A file location may be a file URI or a plain path; a URI is converted to its
                // local path before the existence check.
                string path = Uri.TryCreate(source.Location, UriKind.Absolute, out var uri) && uri.IsFile
                    ? uri.LocalPath : source.Location;
                if (!File.Exists(path)) continue;
            }
            try
            {
                provider.Register(source.Location, source.DisplayName, source.ReceiveRtmp,
                    source.RtspTransport, source.DecoderMode);
            }
            catch (ArgumentException) { }
        }
    }

    internal static AppSettings Load(string path)
    {
        // A missing file yields defaults, while a JSON document that deserializes to null is
        // treated as invalid.
        if (!File.Exists(path)) return new AppSettings();
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ??
            throw new InvalidDataException("Unsupported or invalid app settings.");
        if (settings.Version != 1) throw new InvalidDataException("Unsupported or invalid app settings.");
        // More than 128 cameras, null entries or duplicate ids reject the whole file instead of
        // being repaired.
        if (settings.SonyCameras is null || settings.SonyCameras.Count > 128 ||
            settings.SonyCameras.Any(camera => camera is null) ||
            settings.SonyCameras.Select(camera => camera.Id).Distinct().Count() != settings.SonyCameras.Count)
            throw new InvalidDataException("Invalid saved Sony cameras.");
        // Keeps the last 32 distinct non-blank values, so trimming drops the earliest ones.
        settings.AiModelSetupCapabilities = (settings.AiModelSetupCapabilities ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().TakeLast(32).ToList();
        // Keeps the first 100 distinct ids, which are the newest in the order RememberSource
        // maintains.
        settings.RecentSourceIds = (settings.RecentSourceIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Take(100).ToList();
        // This must follow the RecentSourceIds cleanup, because an entry survives only if its
        // "media:" id is still listed. The first entry for each id wins.
        settings.RecentMediaSources = (settings.RecentMediaSources ?? [])
            .Where(source => source is not null && !string.IsNullOrWhiteSpace(source.Id) &&
                !string.IsNullOrWhiteSpace(source.Location) && settings.RecentSourceIds.Contains("media:" + source.Id))
            .DistinctBy(source => source.Id)
            .Take(100).ToList();
        foreach (var camera in settings.SonyCameras) camera.Validate();
        settings.Atem = (settings.Atem ?? new AtemStartupSettings("", false)).Normalize();
        settings.Ai ??= new AiSettings();
        settings.ObjectSelection = settings.ObjectSelection?.Copy() ?? new ObjectSelectionSettings();
        settings.CameraFormats ??= [];
        // Runs after the null fill-in above so Validate always has an instance.
        settings.Ai.Validate();
        return settings;
    }

    internal void Save(string path)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The random suffix keeps concurrent saves from writing the same temporary file.
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, full, true); // atomic on the same NTFS volume
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
