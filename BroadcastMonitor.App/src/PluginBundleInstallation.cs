/*
 * Installs, removes or verifies a plug-in folder unpacked from a zip package. MatchesPackage
 * compares the installed folder with the package file by file. Apply extracts into a fresh staging
 * folder, checks it, and swaps it in, moving any existing folder to a backup that is restored if
 * the swap fails. Both first run the folder checks, which throw IOException on a reparse point or
 * an unexpected file.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BroadcastMonitor.App;

// Compares, installs or removes a bundled plug-in and its helper through a staging folder, refusing
// redirected folders, unrecognized files and locked copies.
internal sealed class PluginBundleInstallation(string host, string pluginFile, string helperDirectory, string[] requiredExtras, string stagingPrefix)
{
    private string[] RequiredFiles => [pluginFile,
        $"{helperDirectory}/BroadcastMonitor.PluginBridge.exe", .. requiredExtras];

    internal bool MatchesPackage(string destination, Stream? package)
    {
        if (package is null || !Directory.Exists(destination)) return false;
        CheckAncestors(destination);
        CheckOwnedDirectory(destination);
        using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
        // Entries with an empty Name are folder entries and are not counted.
        var entries = archive.Entries.Where(entry => entry.Name.Length > 0).ToArray();
        // Equal counts, plus every entry being present, mean no extra installed file remains, so
        // the loop only has to check in one direction.
        if (Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories).Count() != entries.Length) return false;
        foreach (var entry in entries)
        {
            var installed = EntryPath(destination, entry.FullName);
            // Sizes are compared first so that a mismatch skips hashing; equal sizes still need
            // the hashes to match.
            if (!File.Exists(installed) || new FileInfo(installed).Length != entry.Length) return false;
            using var expected = entry.Open();
            using var actual = File.OpenRead(installed);
            if (!SHA256.HashData(expected).AsSpan().SequenceEqual(SHA256.HashData(actual))) return false;
        }
        return RequiredFiles.All(file => archive.GetEntry(file) is not null);
    }

    internal void Apply(string destination, Stream? package, bool remove, string? stagingParent = null)
    {
        destination = Path.GetFullPath(destination);
        CheckAncestors(destination);
        // A file held open elsewhere aborts the call here, before the folder is deleted or moved.
        if (Directory.Exists(destination)) { CheckOwnedDirectory(destination); CheckUnlocked(destination); }
        if (remove) { if (Directory.Exists(destination)) Directory.Delete(destination, true); return; }
        if (package is null) throw new InvalidDataException($"This build does not include the {host} plug-in. Install the latest complete Broadcast Monitor package.");

        var parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // Stage and backup default to the destination's parent, which keeps them on its volume, as
        // Directory.Move requires.
        stagingParent = Path.GetFullPath(stagingParent ?? parent);
        CheckAncestors(stagingParent);
        Directory.CreateDirectory(stagingParent);
        var stage = Path.Combine(stagingParent, $"{stagingPrefix}stage-{Guid.NewGuid():N}");
        var backup = Path.Combine(stagingParent, $"{stagingPrefix}backup-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(stage);
            using (var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true))
            {
                foreach (var entry in archive.Entries)
                {
                    var destinationPath = EntryPath(stage, entry.FullName);
                    // Folder entries become folders. ExtractToFile does not overwrite, so a
                    // package that lists the same file twice throws.
                    if (entry.Name.Length == 0) Directory.CreateDirectory(destinationPath);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!); entry.ExtractToFile(destinationPath); }
                }
            }
            if (!RequiredFiles.All(file => File.Exists(Path.Combine(stage, file)))) throw new InvalidDataException($"The bundled {host} plug-in is incomplete.");
            // Checking the stage rejects a package carrying unrecognized files before the
            // installed folder is touched.
            CheckOwnedDirectory(stage);
            if (Directory.Exists(destination)) Directory.Move(destination, backup);
            // If this move fails, the old folder is moved back from the backup and the exception
            // is rethrown.
            try { Directory.Move(stage, destination); }
            catch { if (Directory.Exists(backup)) Directory.Move(backup, destination); throw; }
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
        // This is reached only after a successful swap; on failure the backup has already been
        // moved back.
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
    }

    private static string EntryPath(string root, string entry)
    {
        // The trailing separator stops a sibling such as C:\p\plugin2 from passing the prefix test
        // for root C:\p\plugin. An entry like ../x resolves outside the root and is rejected, as
        // is any entry containing a colon.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, entry));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) || entry.Contains(':')) throw new InvalidDataException("Invalid path in plug-in package.");
        return full;
    }

    private static void CheckAncestors(string path)
    {
        // Every existing folder from the path up to its root is checked, not only the path itself.
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Plug-in setup cannot use redirected folders.");
    }

    // Only the plug-in file, the required extras, their folders and the helper folder may live in
    // the plug-in folder, and none of it may be a link or junction.
    private void CheckOwnedDirectory(string root)
    {
        HashSet<string> files = new([pluginFile, .. requiredExtras], StringComparer.OrdinalIgnoreCase);
        HashSet<string> directories = new(StringComparer.OrdinalIgnoreCase) { helperDirectory };
        void CheckTree(string path)
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Plug-in setup cannot change symbolic links or junctions.");
            foreach (var child in Directory.EnumerateFileSystemEntries(path))
            {
                var attributes = File.GetAttributes(child);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Plug-in setup cannot change symbolic links or junctions.");
                var relative = Path.GetRelativePath(root, child).Replace('\\', '/');
                var isDirectory = attributes.HasFlag(FileAttributes.Directory);
                // Anything below the helper folder is accepted by name, though it is still walked
                // for links.
                if (!relative.StartsWith($"{helperDirectory}/", StringComparison.OrdinalIgnoreCase) && !(isDirectory ? directories.Contains(relative) : files.Contains(relative)))
                    throw new IOException("The Broadcast Monitor plug-in folder contains unrecognized files. Move those files out before continuing.");
                if (isDirectory) CheckTree(child);
            }
        }
        // Every parent folder of each allowed file, and of the helper folder through a placeholder
        // child, is allowed; for example an extra res/a/b.dll allows res/a and res.
        foreach (var relativePath in files.Append($"{helperDirectory}/placeholder"))
        {
            for (var directory = Path.GetDirectoryName(relativePath)?.Replace('\\', '/'); !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory)?.Replace('\\', '/'))
                directories.Add(directory);
        }
        CheckTree(root);
    }

    private static void CheckUnlocked(string path)
    {
        // Opening with FileShare.None throws IOException for a file that another handle has open,
        // which aborts Apply.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
    }
}
