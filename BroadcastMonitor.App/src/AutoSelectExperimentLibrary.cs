/*
 * Keeps imported ONNX models in per-model folders named by their uppercase SHA-256 identity, each
 * holding model.onnx and profile.json, and records the chosen model in active.txt under the same
 * root. ImportAsync copies a model into a staging folder, starts and disposes a worker on it, and
 * only then moves the folder into place. Installed lists folders whose name and profile agree,
 * Selected maps the saved choice back to one of them, and PrepareAsync and RestoreAsync start a
 * worker for a profile and activate the saved choice at startup.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal sealed class AutoSelectExperimentLibrary(string root)
{
    internal static AutoSelectExperimentLibrary User { get; } = new(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "Models", "AutoSelect", "Experiments"));
    private string Preference => Path.Combine(root, "active.txt");

    internal AutoSelectModelProfile[] Installed()
    {
        if (!Directory.Exists(root)) return [];
        List<AutoSelectModelProfile> models = [];
        foreach (string folder in Directory.EnumerateDirectories(root))
        {
            string id = Path.GetFileName(folder);
            // Folders whose name is not a valid hash, or that lack model.onnx, are skipped; a
            // profile whose hash differs from its folder name is also left out.
            if (!AutoSelectModelProfile.ValidHash(id) || !File.Exists(Path.Combine(folder, "model.onnx")))
                continue;
            try
            {
                AutoSelectModelProfile profile = AutoSelectModelProfile.Read(Path.Combine(folder, "profile.json"));
                if (string.Equals(profile.Sha256, id, StringComparison.OrdinalIgnoreCase)) models.Add(profile);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
                or InvalidDataException) { }
        }
        // Sorted by name, with the hash breaking ties so equal names keep a stable order.
        return models.OrderBy(model => model.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(model => model.Sha256).ToArray();
    }

    internal async Task<AutoSelectModelProfile> ImportAsync(string manifest, CancellationToken cancellation)
    {
        AutoSelectModelProfile profile = AutoSelectModelProfile.Read(manifest);
        string target = Folder(profile), source = Path.Combine(Path.GetDirectoryName(manifest)!, "model.onnx");
        // A model whose folder already exists is not copied again; the stored profile is returned
        // instead.
        if (Directory.Exists(target)) return AutoSelectModelProfile.Read(Path.Combine(target, "profile.json"));
        // Staging lives under root, on the same volume as the target, so the later Directory.Move
        // can rename the folder in place.
        string staging = Path.Combine(root, ".import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            string local = Path.Combine(staging, "model.onnx");
            await using (FileStream src = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            {
                long bytes = src.Length;
                // Accepts between 1 byte and 512 MiB inclusive.
                if (bytes is < 1 or > 512L * 1024 * 1024) throw new InvalidDataException(
                    "The ONNX file must be a single file under 512 MiB.");
                await using FileStream dst = new(local, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                await src.CopyToAsync(dst, cancellation).ConfigureAwait(false);
            }
            // The worker is started on the staged copy only to prove it starts; if StartAsync
            // throws, nothing reaches the target folder.
            using (AutoSelectWorker verified = await AutoSelectWorker.StartAsync(profile, local, cancellation)
                .ConfigureAwait(false)) { }
            File.WriteAllText(Path.Combine(staging, "profile.json"),
                JsonSerializer.Serialize(profile, AutoSelectModelProfile.Json));
            // Last cancellation point; once the move succeeds the import is committed.
            cancellation.ThrowIfCancellationRequested();
            Directory.Move(staging, target);
            return profile;
        }
        finally
        {
            // After a successful move the staging folder is gone, so this cleans up only failed or
            // cancelled imports.
            if (Directory.Exists(staging))
            {
                foreach (string file in Directory.EnumerateFiles(staging)) File.Delete(file);
                Directory.Delete(staging);
            }
        }
    }

    internal async Task<AutoSelectExperiment> PrepareAsync(AutoSelectModelProfile profile, CancellationToken cancellation = default)
    {
        AutoSelectWorker worker = await AutoSelectWorker.StartAsync(profile,
            Path.Combine(Folder(profile), "model.onnx"), cancellation).ConfigureAwait(false);
        // If the experiment cannot be built the worker is disposed here; otherwise the experiment
        // owns it.
        try { return new(profile, worker); }
        catch { worker.Dispose(); throw; }
    }

    internal void SaveChoice(AutoSelectModelProfile? profile)
    {
        Directory.CreateDirectory(root);
        if (profile is not null)
            WriteAtomic(Path.Combine(Folder(profile), "profile.json"), JsonSerializer.Serialize(profile, AutoSelectModelProfile.Json));
        // Stores the uppercase hash, or "mediapipe" when no profile is given; Selected returns
        // null unless the saved text is a valid hash of an installed model.
        WriteAtomic(Preference, profile?.Sha256.ToUpperInvariant() ?? "mediapipe");
    }

    internal AutoSelectModelProfile? Selected()
    {
        if (!File.Exists(Preference)) return null;
        string id = File.ReadAllText(Preference).Trim();
        return AutoSelectModelProfile.ValidHash(id)
            ? Installed().FirstOrDefault(profile => string.Equals(id, profile.Sha256, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    internal static async Task RestoreAsync()
    {
        AutoSelectExperiment? model = null;
        try
        {
            // Reading the choice and starting the worker run on the thread pool.
            model = await Task.Run(static async () => User.Selected() is { } selected
                ? await User.PrepareAsync(selected).ConfigureAwait(false) : null);
            // Activates only when nothing is active yet and the saved choice still names the same
            // model after the worker started; clearing model hands ownership to the activation so
            // the finally block does not dispose it.
            if (model is not null && AutoSelectExperiment.Active is null &&
                string.Equals(User.Selected()?.Sha256, model.Profile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                AutoSelectExperiment.Activate(model);
                model = null;
            }
        }
        catch (Exception) { }
        finally { model?.Dispose(); }
    }

    private string Folder(AutoSelectModelProfile profile)
    {
        if (!AutoSelectModelProfile.ValidHash(profile.Sha256))
            throw new InvalidDataException("Invalid model identity.");
        // Uppercasing keeps folder names consistent with the uppercase hash written to the
        // preference file.
        return Path.Combine(root, profile.Sha256.ToUpperInvariant());
    }

    private static void WriteAtomic(string path, string contents)
    {
        // The text goes to a unique temporary file that then replaces the target by an overwriting
        // move; the finally block deletes the temporary file if writing or moving failed.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            File.WriteAllText(temp, contents);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
