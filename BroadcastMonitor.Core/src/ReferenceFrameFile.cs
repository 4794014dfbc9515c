/*
 * Saves and loads collections of reference frames as a ZIP archive and serves loaded frames as a
 * video input. Save checks every frame first, then writes numbered frame entries and a JSON
 * manifest last into a temporary file, which replaces the target only once the archive is
 * complete. Load makes two passes: the first checks the manifest, entry sizes, checksum formats
 * and identities without reading pixels, and the second reads or decodes the pixels and assigns
 * identities where none are stored. The input provider shares one frame dictionary that can be
 * swapped at any time, and each source re-sends its still frame on a timer.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BroadcastMonitor.Core;

/// <summary>Captured reference frames in an owned, deterministic ZIP container.</summary>
public static class ReferenceFrameFile
{
    /// <summary>
    /// 512 MiB per frame and 2 GiB across all frames of one file, measured as raw pixel bytes.
    /// </summary>
    private const long MaximumFrameBytes = 512L * 1024 * 1024;
    private const long MaximumCollectionBytes = 2L * 1024 * 1024 * 1024;

    public static ReferenceFrameStorage DefaultStorage => ReferenceFrameStorage.LosslessJpegXl;

    /// <summary>
    /// Runs the same per-frame checks as Save and encodes once, discarding the output, so a frame
    /// that cannot be encoded fails here rather than partway through writing a file.
    /// </summary>
    public static void Prepare(ReferenceFrame frame)
    {
        frame.Validate();
        if (frame.Pixels.Length > MaximumFrameBytes) { throw new InvalidDataException("Reference frame exceeds the supported size."); }
        _ = ReferenceFrameJpegXl.Encode(frame);
    }

    public static void Save(string path, IEnumerable<ReferenceFrameCollection> collections) => Save(path, collections, DefaultStorage);

    /// <summary>
    /// In a version 3 manifest there is one entry per frame, in the same order as the frame
    /// entries; NativeLength is the raw pixel length before encoding.
    /// </summary>
    private sealed class Payload
    {
        public string Encoding { get; set; }
        public long NativeLength { get; set; }
        public string Sha256 { get; set; }
    }

    public static void Save(string path, IEnumerable<ReferenceFrameCollection> collections, ReferenceFrameStorage storage)
    {
        if (!Enum.IsDefined(storage)) { throw new ArgumentOutOfRangeException(nameof(storage)); }
        bool lossless = storage == ReferenceFrameStorage.LosslessJpegXl;
        // Spreading the collections into a list enumerates the caller's sequence once, so the
        // check pass and the write pass see the same frames. Version 3 means JPEG XL payloads;
        // version 2 means raw pixels.
        Manifest manifest = new() { Version = lossless ? 3 : 2, Collections = [.. collections], Payloads = lossless ? [] : null };
        foreach (ReferenceFrameCollection collection in manifest.Collections) { collection.ValidateFolders(); }
        HashSet<Guid> ids = [];
        long total = 0;
        foreach (ReferenceFrame frame in manifest.Collections.SelectMany(collection => collection.Frames))
        {
            if (frame is null) { throw new InvalidDataException("Invalid reference frame."); }
            frame.Validate();
            // The running total is added only when the frame itself is within limit. For example,
            // five frames of 500 MiB reach 2500 MiB on the fifth and throw.
            if (frame.Pixels.Length > MaximumFrameBytes || (total += frame.Pixels.Length) > MaximumCollectionBytes) { throw new InvalidDataException("Reference file exceeds the supported size."); }
            // Frames with an empty ID are exempt here; Load derives IDs for them.
            if (frame.Id != Guid.Empty && !ids.Add(frame.Id)) { throw new InvalidDataException("Reference file contains duplicate frame identities."); }
        }
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream output = File.Create(temporary))
            using (ZipArchive archive = new(output, ZipArchiveMode.Create))
            {
                int index = 0;
                foreach (ReferenceFrame frame in manifest.Collections.SelectMany(collection => collection.Frames))
                {
                    frame.Validate();
                    if (lossless)
                    {
                        (byte[] encoded, string checksum) = ReferenceFrameJpegXl.Encode(frame);
                        // The payload list is filled in the same order as the entry index, which
                        // is how Load pairs them.
                        manifest.Payloads.Add(new() { Encoding = "jxl-native-planes-v1", NativeLength = frame.Pixels.Length, Sha256 = checksum });
                        using Stream stream = archive.CreateEntry($"frames/{index++}.jxl", CompressionLevel.NoCompression).Open();
                        stream.Write(encoded);
                    }
                    else
                    {
                        using Stream stream = archive.CreateEntry($"frames/{index++}.raw", CompressionLevel.Fastest).Open();
                        stream.Write(frame.Pixels);
                    }
                }
                // The manifest is serialized after the loop because Payloads is only complete once
                // every frame is written.
                byte[] metadata = JsonSerializer.SerializeToUtf8Bytes(manifest);
                if (metadata.Length > 16 * 1024 * 1024) { throw new InvalidDataException("Reference manifest is too large."); }
                using Stream manifestStream = archive.CreateEntry("manifest.json").Open();
                manifestStream.Write(metadata);
            }
            // The archive is disposed and flushed before this move, so an existing file at path is
            // only ever replaced by a finished archive.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; on any exception this
            // removes the partial archive.
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
    }

    public static List<ReferenceFrameCollection> Load(string path)
    {
        using ZipArchive archive = ZipFile.OpenRead(path);
        // GetEntry returns only one entry per name, so duplicate names would make it unclear which
        // bytes are read.
        if (archive.Entries.Select(entry => entry.FullName).Distinct(StringComparer.Ordinal).Count() != archive.Entries.Count)
        {
            throw new InvalidDataException("Reference file contains duplicate archive entries.");
        }
        ZipArchiveEntry manifestEntry = archive.GetEntry("manifest.json") ?? throw new InvalidDataException("Missing reference manifest.");
        // The declared uncompressed size is checked before any JSON is parsed.
        if (manifestEntry.Length > 16L * 1024 * 1024) { throw new InvalidDataException("Reference manifest is too large."); }
        using Stream input = manifestEntry.Open();
        Manifest manifest = JsonSerializer.Deserialize<Manifest>(input) ?? throw new InvalidDataException("Invalid reference manifest.");
        // Versions 1 and 2 are both read as raw pixel entries.
        if (manifest.Version is not (1 or 2 or 3) || manifest.Collections is null || manifest.Collections.Any(collection => collection is null || collection.Frames is null)) { throw new InvalidDataException("Unsupported reference file."); }
        foreach (ReferenceFrameCollection collection in manifest.Collections) { collection.ValidateFolders(); }
        bool lossless = manifest.Version == 3;
        // Counts must match exactly. For example, collections of 3 and 2 frames need 5 payloads.
        if (lossless && (manifest.Payloads is null || manifest.Payloads.Count != manifest.Collections.Sum(collection => collection.Frames.Count))) { throw new InvalidDataException("Invalid reference payload manifest."); }
        int index = 0;
        long total = 0;
        HashSet<Guid> ids = [];
        // This pass reads no pixel data, so size, layout and identity problems are found before
        // any large buffer is allocated.
        foreach (ReferenceFrame frame in manifest.Collections.SelectMany(collection => collection.Frames))
        {
            ZipArchiveEntry entry = archive.GetEntry($"frames/{index}.{(lossless ? "jxl" : "raw")}") ?? throw new InvalidDataException("Missing reference pixels.");
            Payload payload = lossless ? manifest.Payloads[index] : null;
            if (lossless && (payload is null || payload.Encoding != "jxl-native-planes-v1" || payload.Sha256?.Length != 64 || !payload.Sha256.All(char.IsAsciiHexDigit))) { throw new InvalidDataException("Unsupported or invalid reference payload encoding/checksum."); }
            // Encoded entry size differs from pixel size, so lossless frames are measured by the
            // recorded NativeLength.
            long expectedLength = lossless ? payload.NativeLength : entry.Length;
            if (frame is null || entry.Length <= 0 || entry.Length > MaximumFrameBytes || expectedLength <= 0 || expectedLength > MaximumFrameBytes || (total += expectedLength) > MaximumCollectionBytes)
            {
                throw new InvalidDataException("Reference file exceeds the supported size.");
            }
            frame.Validate(expectedLength);
            if (lossless) { ReferenceFrameJpegXl.ValidateLayout(frame); }
            index++;
            // Only stored IDs are collected here; derived IDs are added in the second pass so they
            // are checked against these.
            if (frame.Id != Guid.Empty && !ids.Add(frame.Id)) { throw new InvalidDataException("Reference file contains duplicate frame identities."); }
        }
        index = 0;
        foreach (ReferenceFrame frame in manifest.Collections.SelectMany(collection => collection.Frames))
        {
            ZipArchiveEntry entry = archive.GetEntry($"frames/{index}.{(lossless ? "jxl" : "raw")}") ?? throw new InvalidDataException("Missing reference pixels.");
            using Stream stream = entry.Open();
            // The first pass already limited entry.Length to 512 MiB, so this cast fits in an int.
            byte[] bytes = new byte[checked((int)entry.Length)];
            stream.ReadExactly(bytes);
            // The payload's recorded SHA-256 is passed to Decode alongside the encoded bytes.
            frame.Pixels = lossless ? ReferenceFrameJpegXl.Decode(frame, bytes, manifest.Payloads![index].Sha256) : bytes;
            // Incremented before the ID is derived, so the first frame writes 1 into the hash, the
            // second 2, and so on.
            index++;
            frame.Validate();
            if (frame.Id == Guid.Empty)
            {
                // The derived ID is the first 16 bytes of the pixel hash with its first four bytes
                // replaced by the position, so identical pixels at different positions get
                // different IDs.
                byte[] hash = System.Security.Cryptography.SHA256.HashData(frame.Pixels);
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(hash, index);
                frame.Id = new Guid(hash.AsSpan(0, 16));
                if (!ids.Add(frame.Id)) { throw new InvalidDataException("Reference file contains duplicate frame identities."); }
            }
        }
        return manifest.Collections;
    }

    /// <summary>
    /// Version defaults to 2 when the JSON omits it; Payloads stays null for raw files.
    /// </summary>
    sealed class Manifest
    {
        public List<Payload> Payloads { get; set; }
        public int Version { get; set; } = 2;
        public List<ReferenceFrameCollection> Collections { get; set; } = [];
    }
}

/// <summary>
/// The allowed callback is consulted on every discovery, every creation and before every delivered
/// frame.
/// </summary>
public sealed class ReferenceFrameInputProvider(Func<bool> allowed) : IVideoInputProvider
{
    private Func<bool> allowed = allowed;
    /// <summary>
    /// Keys are frame IDs in 32-digit hex form, and the same keys serve as device IDs.
    /// </summary>
    private IReadOnlyDictionary<string, ReferenceFrame> frames = new Dictionary<string, ReferenceFrame>();
    public string Id => "reference";
    public string DisplayName => "Reference Frames";
    /// <summary>
    /// The whole dictionary is replaced in one write, so readers see either the old or the new set.
    /// ToDictionary throws if two frames share an ID.
    /// </summary>
    public void SetFrames(IEnumerable<ReferenceFrame> references) => Volatile.Write(ref frames, references.ToDictionary(frame => frame.Id.ToString("N")));
    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // When not allowed, discovery returns an empty list rather than failing.
        return Task.FromResult<IReadOnlyList<VideoInputDescriptor>>(allowed() ? [.. Volatile.Read(ref frames).Select(pair => new VideoInputDescriptor(Id, pair.Key, "Reference · " + pair.Value.Name, [])) ] : []);
    }
    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!allowed()) { throw new InvalidOperationException("Reference Frames requires Professional edition."); }
        // A descriptor discovered before SetFrames replaced the set may no longer match.
        if (!Volatile.Read(ref frames).TryGetValue(descriptor.DeviceId, out ReferenceFrame frame)) { throw new InvalidOperationException("The reference frame is no longer in the loaded collection."); }
        return Task.FromResult<IVideoInputSource>(new Source(descriptor, frame, allowed));
    }
    private sealed class Source(VideoInputDescriptor descriptor, ReferenceFrame reference, Func<bool> allowed) : IVideoInputSource, IAsyncDisposable
    {
        /// <summary>
        /// A null value means stopped; StartAsync and StopAsync both branch on it.
        /// </summary>
        private CancellationTokenSource stop;
        private Task delivery = Task.CompletedTask;
        public VideoInputDescriptor Descriptor { get; } = descriptor;
        public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Reference frame stopped");
        public event Action<VideoFrame> FrameArrived;
        public event Action<VideoInputStatus> StatusChanged;
        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A second start while running changes nothing.
            if (stop is not null) { return Task.CompletedTask; }
            stop = new();
            Status = new(VideoInputState.Running, "Stored reference frame");
            StatusChanged?.Invoke(Status);
            delivery = DeliverAsync(stop.Token);
            return Task.CompletedTask;
        }
        private async Task DeliverAsync(CancellationToken token)
        {
            try
            {
                using PeriodicTimer timer = new(TimeSpan.FromMilliseconds(500));
                // The first frame goes out immediately, then one every 500 ms; the loop ends once
                // allowed returns false.
                while (allowed())
                {
                    VideoFrame frame = reference.CreateFrame();
                    // A subscriber takes the frame; without one it is disposed here so nothing
                    // leaks.
                    if (FrameArrived is { } output) { output(frame); } else { frame.Dispose(); }
                    if (!await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) { break; }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            if (stop is null) { return; }
            stop.Cancel();
            // Waiting for the loop before disposing the token source keeps the loop from using a
            // disposed token.
            await delivery.ConfigureAwait(false);
            stop.Dispose();
            stop = null;
            Status = new(VideoInputState.Stopped, "Reference frame stopped");
            StatusChanged?.Invoke(Status);
        }
        /// <summary>
        /// Disposing simply stops delivery and has no effect if the source is already stopped.
        /// </summary>
        public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
    }
}
