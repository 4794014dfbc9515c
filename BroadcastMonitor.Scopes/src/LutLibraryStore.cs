using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

// Shared consistent LUT sources for the session, detail, and inline title
// menus. Loaded cubes are text only; Import/Save are explicit user actions.
internal sealed class LutLibraryStore(string path, params string[] folders)
{
    // Total cube metadata and decompressed bytes are both capped at 256 MB.
    // A 128 MB per-cube ceiling is intentionally far above the largest standard
    // 65-point integer LUT while still bounding direct and ZIP-member metadata.
    private const long MaxCubeBytes = 128L * 1024 * 1024;
    /// <summary>
    /// The saved library file and the folder scan both draw on this one limit; the scan starts with
    /// the full 256 MB regardless of the saved file's size.
    /// </summary>
    private const long MaxLibraryBytes = 256L * 1024 * 1024;
    private readonly Lock sync = new();
    private readonly List<CubeLut> saved = [], loaded = [];
    private IReadOnlyList<CubeLut>? snapshot;
    private bool savedUnread;

    // Startup/folder loading is lazy. All consumers receive the same
    // immutable snapshot for each revision.
    internal IReadOnlyList<CubeLut> Loaded
    {
        // Callers read the snapshot under the lock, so the first one pays for loading while the
        // rest wait.
        get { lock (sync) { EnsureLoaded(); return snapshot!; } }
    }

    private void EnsureLoaded()
    {
        // A published snapshot means saved and folder LUTs were already read once; later changes
        // come only through Add and Save.
        if (snapshot is not null) return;
        try
        {
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length > MaxLibraryBytes) throw new InvalidDataException("Saved LUT library exceeds 256 MB.");
                saved.AddRange(ParseSaved(File.ReadAllText(path)));
                loaded.AddRange(saved);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { savedUnread = true; }
        catch (JsonException) { }
        LoadFolders();
        Publish();
    }

    private void LoadFolders()
    {
        // Seeded with saved cube text, so a folder copy of a saved LUT is skipped instead of shown
        // twice.
        HashSet<string> seen = new(loaded.Select(lut => lut.CubeText), StringComparer.Ordinal);
        EnumerationOptions options = new()
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 4,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        // Shared by every folder and archive: once 256 MB of declared bytes is used, later cubes
        // are skipped, not loaded partially.
        long remaining = MaxLibraryBytes;
        void LoadArchive(string path)
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            // Ordering by full path keeps the load order, and so the " (2)" naming, the same on
            // every run.
            foreach (ZipArchiveEntry entry in zip.Entries.Where(entry => IsCube(entry.Name))
                .OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase))
                try
                {
                    LoadCube(entry.Name, entry.Length, () => ReadArchiveEntry(entry));
                }
                catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException)
                {
                    // One unsupported ZIP member must not hide neighbouring LUTs.
                }
        }
        void LoadCube(string name, long bytes, Func<string> read)
        {
            // Budget is charged before reading and before dedup, so a duplicate still uses up its
            // share of the limit.
            if (bytes == 0 || bytes > MaxCubeBytes || bytes > remaining) return;
            remaining -= bytes;
            string text = read();
            if (seen.Contains(text)) return;
            // Parse comes before seen.Add, so text that fails to parse is not marked as seen.
            CubeLut lut = CubeLut.Parse(text, UniqueName(Path.GetFileNameWithoutExtension(name)));
            seen.Add(text);
            loaded.Add(lut);
        }
        foreach (string folder in folders.Where(Directory.Exists))
            try
            {
                foreach (string file in Directory.EnumerateFiles(folder, "*", options)
                    .Where(file => IsCube(file) || Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(file => file, StringComparer.OrdinalIgnoreCase))
                    try
                    {
                        if (IsCube(file)) LoadCube(file, new FileInfo(file).Length, () => File.ReadAllText(file));
                        else LoadArchive(file);
                    }
                    catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
                    {
                        // Never let one unreadable/corrupt cube or archive cancel
                        // the whole menu.
                    }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool IsCube(string name) => Path.GetExtension(name).Equals(".cube", StringComparison.OrdinalIgnoreCase);

    private static string ReadArchiveEntry(ZipArchiveEntry entry)
    {
        // The declared uncompressed size is metadata. Allocate and read no more
        // than the value validated beneath the 128 MB member cap above.
        byte[] bytes = new byte[checked((int)entry.Length)];
        using Stream input = entry.Open();
        input.ReadExactly(bytes);
        // A stream longer than its header claims is rejected instead of being cut short without
        // notice.
        if (input.ReadByte() != -1) throw new InvalidDataException("ZIP entry exceeded its declared size.");
        using StreamReader reader = new(new MemoryStream(bytes, false));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The copy makes earlier snapshots unaffected by later Add or Save calls.
    /// </summary>
    private void Publish() => snapshot = Array.AsReadOnly([.. loaded]);

    // Corrupt individual entries are skipped rather than making the built-ins
    // and remaining saved LUTs unavailable.
    internal static IReadOnlyList<CubeLut> ParseSaved(string json)
    {
        List<CubeLut> result = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (Entry? entry in JsonSerializer.Deserialize<Entry[]>(json) ?? [])
        {
            // Null entries and repeated text are dropped; the first occurrence keeps its name.
            if (entry?.Text is null || !seen.Add(entry.Text)) continue;
            try { result.Add(CubeLut.Parse(entry.Text, entry.Name)); }
            catch (InvalidDataException) { }
        }
        return result;
    }

    // In-memory addition for users who do not want a disk write. It is appended
    // to this process's consistent menu source only.
    internal CubeLut Add(CubeLut lut)
    {
        lock (sync)
        {
            EnsureLoaded();
            // Matching is by exact cube text; a LUT with the same text under another name returns
            // the existing one.
            CubeLut? existing = loaded.FirstOrDefault(item => item.CubeText == lut.CubeText);
            if (existing is not null) return existing;
            loaded.Add(lut);
            Publish();
            return lut;
        }
    }

    internal CubeLut Import(string file)
    {
        // Only the size is checked here; the file is read and parsed outside the lock.
        if (new FileInfo(file).Length > MaxCubeBytes) throw new InvalidDataException("Cube file exceeds 128 MB.");
        return Save(CubeLut.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file)));
    }

    internal CubeLut Save(CubeLut lut)
    {
        lock (sync)
        {
            EnsureLoaded();
            if (savedUnread)
            {
                // The saved library must be read before it is rewritten, so earlier LUTs are kept.
                List<CubeLut> earlier = [];
                if (File.Exists(path))
                {
                    if (new FileInfo(path).Length > MaxLibraryBytes) throw new InvalidDataException("Saved LUT library exceeds 256 MB.");
                    // A corrupt library is replaced, as when it is found corrupt at first load.
                    try { earlier.AddRange(ParseSaved(File.ReadAllText(path))); }
                    catch (JsonException) { }
                }
                saved.AddRange(earlier);
                loaded.AddRange(earlier.Where(item => !loaded.Any(other => other.CubeText == item.CubeText)));
                savedUnread = false;
                Publish();
            }
            // Explicit persistence cannot create massive growing duplicates.
            CubeLut? existing = saved.FirstOrDefault(item => item.CubeText == lut.CubeText);
            if (existing is not null) return existing;
            // A loaded, unsaved copy of the same text is replaced in place, and its slot is left
            // out of the name clash check.
            int replacing = loaded.FindIndex(item => item.CubeText == lut.CubeText);
            CubeLut stored = lut.WithName(UniqueName(lut.Name, replacing));
            // Commit the complete replacement once, only after serialization
            // succeeds. A serializer failure leaves the saved library unchanged.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name keeps a partly written file from ever replacing the library.
            string temporary = path + $".{Guid.NewGuid():N}.tmp";
            try
            {
                using (FileStream output = File.Create(temporary))
                    JsonSerializer.Serialize(output, saved.Append(stored).Select(item => new Entry(item.Name, item.CubeText)));
                // The size is checked after writing, so an oversized library is deleted in the
                // finally block and never moved into place.
                if (new FileInfo(temporary).Length > MaxLibraryBytes) throw new InvalidDataException("Saving this LUT would exceed the 256 MB library limit.");
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // Memory is updated only after the move succeeds, so a failed write leaves saved and
            // loaded unchanged.
            saved.Add(stored);
            // Preserve the first successful load/update position so saving never
            // reshuffles the active menus or disturbs selected-source identity.
            if (replacing >= 0) loaded[replacing] = stored;
            else loaded.Add(stored);
            Publish();
            return stored;
        }
    }

    private string UniqueName(string requested, int replacing = -1)
    {
        string name = requested;
        // Comparison ignores case, so "Rec709" and "rec709" clash; the first free suffix starts at
        // (2).
        for (int copy = 2; loaded.Where((_, position) => position != replacing).Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)); copy++)
            name = $"{requested} ({copy})";
        return name;
    }

    private sealed record Entry(string Name, string Text);
}
