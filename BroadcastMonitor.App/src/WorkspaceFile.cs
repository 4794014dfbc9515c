/*
 * Reads, checks and writes workspace documents as JSON. LoadAsync reads a size-capped file and
 * runs its text through SharedWorkspaceJson migration and Windows-source resolution before
 * deserializing. It keeps the migrated text as RetainedJson and then validates the document.
 * SaveAsync validates, serializes by merging with that retained text, and swaps the result in
 * through a temporary file. Validate and its helpers only read the document and throw
 * InvalidDataException on the first bad field, which lets ApplyAsync call them before its
 * destructive callback. LUT text is parsed on the thread pool, and identical cube text is parsed
 * once and shared.
 */
using System.IO;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Sony;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace BroadcastMonitor.App;

internal static class WorkspaceFile
{
    /// <summary>
    /// Case-insensitive matching lets property names differ in case when reading; indented output
    /// is used when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    /// <summary>
    /// 256 MiB is checked against the stream length on load and the UTF-8 byte count on save; the
    /// LUT limit applies to the summed UTF-8 size of every cube text in both LUT maps.
    /// </summary>
    internal const long MaxFileBytes = 256L * 1024 * 1024;
    internal const long MaxLutTextBytes = 128L * 1024 * 1024;
    internal const int MaxSourceLuts = 64;
    /// <summary>
    /// The entries are compared after trimming, so " maximized " passes while "3" and an empty
    /// string fail.
    /// </summary>
    private static readonly string[] WindowStates =
        [nameof(WindowState.Normal), nameof(WindowState.Minimized), nameof(WindowState.Maximized), "0", "1", "2"];

    /// <summary>
    /// Checks run in this order: version 1 to 5, the top-level lists, window state, decoder modes,
    /// color inspector targets, Sony cameras, LUTs, signal overrides, tally assignments and cropped
    /// sources.
    /// </summary>
    internal static void Validate(WorkspaceDocument workspace)
    {
        // This method runs before the old workspace's destructive apply step. Keep
        // it pure: validate the selected version before accessing any payload.
        if (workspace.Version is < 1 or > 5)
            throw new InvalidDataException($"Workspace version {workspace.Version} is not supported.");

        // A null or empty Workspaces list fails, while an empty Scopes list passes; only a null
        // Scopes list is rejected.
        if (workspace.Scopes is null || workspace.Workspaces is null || workspace.Workspaces.Count == 0)
            throw new InvalidDataException("The workspace file is missing its workspaces or scopes.");

        // MediaSources itself may be null; only null entries inside it are rejected.
        if (workspace.Scopes.Any(scope => scope is null) ||
            (workspace.MediaSources?.Any(source => source is null) ?? false))
                throw new InvalidDataException("The workspace contains an invalid scope or media source.");
        // A WindowState name in any case, or its number; "7" is outside WindowState. Checked by
        // name so saving and loading need no WPF runtime.
        if (workspace.WindowState?.Trim() is not { } windowState ||
            !WindowStates.Contains(windowState, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("The workspace contains an invalid window state.");
        // Enum.IsDefined rejects numeric decoder modes that have no named member.
        if (workspace.MediaSources?.Any(source => !Enum.IsDefined(source.DecoderMode)) == true)
            throw new InvalidDataException("Invalid file decoder mode in workspace.");
        if (workspace.ColorInspectorTargets is not null)
            ColorInspectorTargets.Validate(workspace.ColorInspectorTargets);
        ValidateSonyCameras(workspace);
        ValidateLuts(workspace);
        // A null value fails as well, because null?.IsValid() yields null and null != true.
        if (workspace.SourceSignalOverrides is not null && workspace.SourceSignalOverrides.Any(pair =>
                string.IsNullOrWhiteSpace(pair.Key) || pair.Value?.IsValid() != true))
            throw new InvalidDataException("Invalid source signal interpretation in workspace.");
        if (workspace.SourceTallyAssignments is not null && workspace.SourceTallyAssignments.Any(pair =>
                string.IsNullOrWhiteSpace(pair.Key) || pair.Value?.IsValid() != true))
            throw new InvalidDataException("Invalid switcher source assignment in workspace.");
        // The loop above has already ruled out null values, so UseAncillaryTally is safe to read.
        // The "decklink:" prefix is matched case-sensitively. For example, two entries with
        // ancillary tally give a count of 2, which exceeds 1 and throws.
        if ((workspace.SourceTallyAssignments?.Count(pair => pair.Value.UseAncillaryTally) ?? 0) > 1 ||
            workspace.SourceTallyAssignments?.Any(pair => pair.Value.UseAncillaryTally &&
                                                          !pair.Key.StartsWith("decklink:", StringComparison.Ordinal)) == true)
            throw new InvalidDataException("Choose at most one DeckLink ancillary tally source in a workspace.");
        if (workspace.CroppedSources?.Count > 256 || workspace.CroppedSources?.Any(source => source is null) == true)
            throw new InvalidDataException("The workspace contains invalid cropped sources (maximum 256).");
        foreach (var registration in workspace.CroppedSources ?? [])
            registration.Validate();
        // When CroppedSources is null, both sides are null and compare equal, so nothing is
        // thrown. For example, ids "a", "a" give a count of 2 against 1 distinct, which throws.
        if (workspace.CroppedSources?.Count != workspace.CroppedSources?.Select(source => source.Id)
                .Distinct(StringComparer.Ordinal).Count())
        {
            throw new InvalidDataException("The workspace contains duplicate cropped source identities.");
        }
    }

    /// <summary>
    /// A null list passes. Because || short-circuits, the null-entry test runs before Select reads
    /// camera.Id, so duplicate detection never sees a null camera. Each camera validates itself
    /// only after the list-level checks pass.
    /// </summary>
    internal static void ValidateSonyCameras(WorkspaceDocument workspace)
    {
        if (workspace.SonyCameras?.Count > 128 ||
            workspace.SonyCameras?.Any(camera => camera is null) == true ||
            workspace.SonyCameras?.Count !=
                workspace.SonyCameras?.Select(camera => camera.Id).Distinct(StringComparer.Ordinal).Count())
        {
            throw new InvalidDataException("Invalid or duplicate Sony camera registrations (maximum 128).");
        }
        foreach (var camera in workspace.SonyCameras ?? [])
            camera.Validate();
    }

    internal static void ValidateLuts(WorkspaceDocument workspace)
    {
        // The two maps are limited separately, so a workspace can hold up to 128 LUTs in total.
        if (workspace.SourceLuts?.Count > MaxSourceLuts || workspace.CameraBaseLuts?.Count > MaxSourceLuts)
            throw new InvalidDataException("A workspace can contain at most 64 creative LUTs and 64 camera base LUTs.");
        // The running total covers both maps and throws as soon as it passes the limit. A null LUT
        // or null CubeText throws instead of being skipped.
        long total = 0;
        foreach (var text in (workspace.SourceLuts ?? new()).Values.Select(lut => lut?.CubeText)
            .Concat((workspace.CameraBaseLuts ?? new()).Values.Select(lut => lut?.CubeText)))
        {
            if (text is null)
                throw new InvalidDataException("The workspace contains an invalid source LUT.");
            total += Encoding.UTF8.GetByteCount(text);
            if (total > MaxLutTextBytes)
                throw new InvalidDataException("Workspace LUT text exceeds 128 MB.");
        }
    }

    /// <summary>
    /// Entries with identical cube text share one parsed CubeLut. Inversion is applied per entry
    /// afterwards, so the shared parse stays uninverted.
    /// </summary>
    internal static Task<Dictionary<string, CubeLut>> ParseLutsAsync(WorkspaceDocument workspace)
    {
        // .cube parsing handles user input and can be large, so it runs on the
        // thread pool.
        return Task.Run(() =>
        {
            // Repeating the check inside the task ensures no null LUT reaches CubeText below and
            // bounds the parsing work.
            ValidateLuts(workspace);
            var parsed = new Dictionary<string, CubeLut>();
            var parsedByText = new Dictionary<string, CubeLut>();
            foreach (var entry in workspace.SourceLuts ?? new())
            {
                if (!parsedByText.TryGetValue(entry.Value.CubeText, out var lut))
                {
                    lut = CubeLut.Parse(entry.Value.CubeText, entry.Value.Name);
                    parsedByText.Add(entry.Value.CubeText, lut);
                }
                // For example, if "A" and "B" share the same text and only B has Invert set, the
                // text is parsed once: A receives lut and B receives lut.GetInverse().
                parsed.Add(entry.Key, entry.Value.Invert ? lut.GetInverse() : lut);
            }
            return parsed;
        });
    }

    /// <summary>
    /// Uses the same text-keyed sharing as ParseLutsAsync, but without inversion; each parsed LUT
    /// is paired with its Rec709Output flag.
    /// </summary>
    internal static Task<Dictionary<string, CameraBaseLutSettings>> ParseCameraBaseLutsAsync(WorkspaceDocument workspace)
    {
        return Task.Run(() =>
        {
            ValidateLuts(workspace);
            var parsedByText = new Dictionary<string, CubeLut>();
            var parsed = new Dictionary<string, CameraBaseLutSettings>();
            foreach (var (key, value) in workspace.CameraBaseLuts ?? new())
            {
                if (!parsedByText.TryGetValue(value.CubeText, out var lut))
                    parsedByText.Add(value.CubeText, lut = CubeLut.Parse(value.CubeText, value.Name));
                parsed.Add(key, new(lut, value.Rec709Output));
            }
            return parsed;
        });
    }

    /// <summary>
    /// With retained JSON, the saved output merges the loaded file with the current state, so
    /// fields this model does not know about survive a round trip; of the loaded panes, only those
    /// the restore added and the user removed since are left out.
    /// </summary>
    internal static string SerializePreserving(WorkspaceDocument document)
    {
        if (document.RetainedJson is not null)
            return SharedWorkspaceJson.Merge(SharedWorkspaceJson.Migrate(document.RetainedJson),
                    SharedWorkspaceJson.Migrate(JsonSerializer.Serialize(document, Options)),
                    document.RestoredPaneIds)
                .ToJsonString();
        // Without retained text, only the current state is serialized and migrated, so there is
        // nothing to merge.
        return SharedWorkspaceJson.Migrate(JsonSerializer.Serialize(document, Options)).ToJsonString();
    }

    /// <summary>
    /// Returns current unchanged when retained is null. Otherwise it merges retained's kept JSON,
    /// or a fresh serialization when none was kept, with current. The merged result is deserialized
    /// through the same migrate-and-resolve path that LoadAsync uses.
    /// </summary>
    internal static WorkspaceDocument MergeCaptured(WorkspaceDocument current, WorkspaceDocument retained, HashSet<string> restoredIds)
    {
        if (retained is null) return current;
        var merged = SharedWorkspaceJson.Merge(
            SharedWorkspaceJson.Migrate(retained.RetainedJson ?? JsonSerializer.Serialize(retained, Options)),
            SharedWorkspaceJson.Migrate(JsonSerializer.Serialize(current, Options)),
            restoredIds).ToJsonString();
        var result = JsonSerializer.Deserialize<WorkspaceDocument>(
            SharedWorkspaceJson.ResolveWindowsSources(SharedWorkspaceJson.Migrate(merged)).ToJsonString(), Options)!;
        // The merged text is kept before Windows-source resolution, matching what LoadAsync keeps,
        // so a later SerializePreserving merges against it.
        result.RetainedJson = merged;
        return result;
    }

    public static Task SaveAsync(string path, WorkspaceDocument workspace) => Task.Run(async () =>
    {
        Validate(workspace);
        // Serialize and byte-limit the complete payload before touching the target.
        var json = SerializePreserving(workspace);
        // This check runs before any directory or file is created, so an oversized workspace
        // leaves the disk untouched.
        if (Encoding.UTF8.GetByteCount(json) > MaxFileBytes)
            throw new InvalidDataException("Workspace exceeds 256 MB.");
        var fullPath = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(fullPath);
        // The parent is empty when the path has no directory part, in which case nothing is
        // created.
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        // Write to a sibling temporary file, then replace/move so an I/O failure
        // cannot truncate or corrupt the previous workspace document.
        var temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, json).ConfigureAwait(false);
            // Replacing an existing file keeps the previous version as fullPath + ".bak".
            if (File.Exists(fullPath)) File.Replace(temporary, fullPath, fullPath + ".bak");
            else File.Move(temporary, fullPath);
        }
        finally
        {
            // After a successful replace or move the temporary file no longer exists, so this only
            // removes leftovers from a failed write or swap.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    });

    /// <summary>Validates a workspace and runs its destructive callback only after confirmation.</summary>
    internal static async Task<bool> ApplyAsync(WorkspaceDocument workspace,
        Func<bool> accept, Func<Task> apply)
    {
        // Validate throws before accept is asked, so an invalid document never prompts the user
        // and never runs apply. A declined prompt returns false without calling apply.
        Validate(workspace);
        if (!accept()) return false;
        // ConfigureAwait(true) resumes on the caller's context after apply finishes.
        await apply().ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// Never throws. It returns (null, null) when disabled or when the file is missing, (document,
    /// null) on success, and (null, exception) on any failure.
    /// </summary>
    internal static async Task<(WorkspaceDocument? Document, Exception? Failure)> LoadStartupAsync(
        string path, bool enabled)
    {
        try
        {
            return (enabled && File.Exists(path) ? await LoadAsync(path).ConfigureAwait(false) : null, null);
        }
        catch (Exception ex) { return (null, ex); }
    }

    public static Task<WorkspaceDocument> LoadAsync(string path) => Task.Run(async () =>
    {
        await using var stream = File.OpenRead(path);
        // The length is checked before any text is read.
        if (stream.Length > MaxFileBytes)
            throw new InvalidDataException("Workspace exceeds 256 MB.");
        // The migrated text is kept for RetainedJson and is migrated again before Windows sources
        // are resolved for deserialization.
        var migratedText = SharedWorkspaceJson
            .Migrate(await new StreamReader(stream).ReadToEndAsync().ConfigureAwait(false)).ToJsonString();
        var document = JsonSerializer.Deserialize<WorkspaceDocument>(
            SharedWorkspaceJson.ResolveWindowsSources(SharedWorkspaceJson.Migrate(migratedText)).ToJsonString(), Options)!;
        document.RetainedJson = migratedText;
        // Validation runs on the deserialized document, so a bad file fails the returned task
        // before any caller applies it.
        Validate(document);
        return document;
    });
}
