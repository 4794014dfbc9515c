/*
 * Stores captured reference frames and a folder tree as plain settable objects. Capture copies a
 * live frame's pixels and metadata, and CreateFrame validates a stored frame and restores it into
 * a rented VideoFrame. Folders link to each other through Id and ParentId, and an empty parent
 * means the root. ValidateFolders checks that tree before an export, after a move, and on both
 * sides of an import. Export walks a frame's ancestors into a one-frame collection, and Import
 * gives incoming folders and frames new ids under a chosen parent.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BroadcastMonitor.Core;

/// <summary>Captured source frame. ScopeId identifies the measurement domain the frame came from.</summary>
public sealed class ReferenceFrame {
    public Guid Id { get; set; }
    public Guid FolderId { get; set; }
    public string Name { get; set; } = "Reference";
    public string ScopeId { get; set; } = "video";
    public int Width { get; set; }
    public int Height { get; set; }
    public int RowBytes { get; set; }
    public VideoPixelFormat PixelFormat { get; set; }
    public VideoColorSpace ColorSpace { get; set; }
    public VideoAlphaMode AlphaMode { get; set; }
    public VideoTransferFunction TransferFunction { get; set; }
    public VideoCodeRange CodeRange { get; set; }
    public bool CodeRangeIsOverride { get; set; }
    public double PixelAspectRatio { get; set; } = 1;
    public double FramesPerSecond { get; set; }
    public long Sequence { get; set; }
    public TimeSpan Timestamp { get; set; }
    public bool HasSignal { get; set; }
    public Dictionary<string, string> Settings { get; set; } = [];
    /// <summary>
    /// Pixels are left out of JSON serialization, so they must be carried separately for a stored
    /// frame to pass validation.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] Pixels { get; set; } = [];
    public byte[] ThumbnailPng { get; set; } = [];
    /// <summary>
    /// Copies the pixel bytes and the settings, so later changes to the source don't reach the
    /// reference; FolderId stays empty (root) and no thumbnail is made.
    /// </summary>
    public static ReferenceFrame Capture(VideoFrame frame, string name, string scopeId, IReadOnlyDictionary<string,string> settings) => new() {
        Id = Guid.NewGuid(), Name = name, ScopeId = scopeId, Settings = new(settings), Width = frame.Width, Height = frame.Height,
        RowBytes = frame.RowBytes, PixelFormat = frame.PixelFormat, ColorSpace = frame.ColorSpace,
        AlphaMode = frame.AlphaMode, TransferFunction = frame.TransferFunction, CodeRange = frame.CodeRange,
        CodeRangeIsOverride = frame.CodeRangeIsOverride, PixelAspectRatio = frame.PixelAspectRatio,
        FramesPerSecond = frame.FramesPerSecond, Sequence = frame.Sequence, Timestamp = frame.Timestamp, HasSignal = frame.HasSignal,
        Pixels = frame.Pixels.ToArray()
    };

    /// <summary>Restores an independent copy so retained media cannot be changed by later captures.</summary>
    public VideoFrame CreateFrame() {
        // Validation makes sure the buffer length matches the geometry before the bytes are copied
        // into the rented frame.
        Validate();
        VideoFrame frame = VideoFrame.Rent(Pixels.Length, Width, Height, RowBytes, PixelFormat, Sequence,
            Timestamp, HasSignal, ColorSpace, TransferFunction, PixelAspectRatio,
            null, FramesPerSecond, null, AlphaMode, CodeRange, CodeRangeIsOverride);
        Pixels.CopyTo(frame.WritablePixels);
        return frame;
    }

    /// <summary>
    /// A null Pixels array becomes length -1, which never matches, so validation fails.
    /// </summary>
    internal void Validate() => Validate(Pixels?.Length ?? -1);
    /// <summary>
    /// Taking the length as a parameter lets the size be checked against a value other than the
    /// Pixels array.
    /// </summary>
    internal void Validate(long pixelLength) {
        // Capping width at 16384 first keeps the checked row math below small, e.g. 16384*36 for
        // Rgb12.
        if (Width <= 0 || Height <= 0 || Width > 16384 || Height > 16384 || !Enum.IsDefined(PixelFormat)) throw new InvalidDataException("Invalid reference frame dimensions or pixel format.");
        int active = PixelFormat switch {
            VideoPixelFormat.Uyvy8 => checked((Width + 1) / 2 * 4), VideoPixelFormat.V210 => checked((Width + 5) / 6 * 16),
            VideoPixelFormat.Rgb12 => checked(Width * 36 + 7) / 8, VideoPixelFormat.Bgra16 => checked(Width * 8),
            VideoPixelFormat.Gbrp16 => checked(Width * 2), VideoPixelFormat.BgraFloat => checked(Width * 16), _ => checked(Width * 4) };
        // The length must equal RowBytes times the row count exactly, which is stricter than the
        // live-frame completeness check: 1920x1080 Uyvy8 with RowBytes 3840 needs 4147200 bytes,
        // and Gbrp16 counts three planes of rows.
        if (Width <= 0 || Height <= 0 || Width > 16384 || Height > 16384 || RowBytes < active ||
            (long)RowBytes * Height * (PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1) != pixelLength ||
            !Enum.IsDefined(PixelFormat) || !Enum.IsDefined(AlphaMode) || !Enum.IsDefined(ColorSpace) || !Enum.IsDefined(TransferFunction) ||
            !Enum.IsDefined(CodeRange) || !double.IsFinite(PixelAspectRatio) || PixelAspectRatio <= 0 || !double.IsFinite(FramesPerSecond) ||
            FramesPerSecond < 0 || Settings is null || string.IsNullOrWhiteSpace(Name))
            throw new InvalidDataException("Invalid reference frame dimensions, pixels or metadata.");
    }
}
public sealed class ReferenceFrameFolder {
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New folder";
    /// <summary>
    /// Guid.Empty places the folder at the root.
    /// </summary>
    public Guid ParentId { get; set; }
    public override string ToString() => Name;
}
public sealed class ReferenceFrameCollection {
    public string Name { get; set; } = "References";
    public List<ReferenceFrame> Frames { get; set; } = [];
    public List<ReferenceFrameFolder> Folders { get; set; } = [];

    public ReferenceFrameCollection ExportFrame(ReferenceFrame frame) {
        ValidateFolders();
        // ReferenceFrame does not override Equals, so Contains matches by reference, and a
        // look-alike copy is rejected.
        if (!Frames.Contains(frame)) throw new ArgumentException("The reference is not in this collection.", nameof(frame));
        List<ReferenceFrameFolder> ancestors = [];
        Guid id = frame.FolderId;
        // Validation beforehand ensures the walk ends and each Single finds exactly one folder;
        // the exported ancestors are the same folder instances, not copies.
        while (id != Guid.Empty) {
            ReferenceFrameFolder current = Folders.Single(folder => folder.Id == id);
            ancestors.Add(current);
            id = current.ParentId;
        }
        return new() { Name = frame.Name, Frames = [CopyFrame(frame)], Folders = ancestors };
    }

    /// <summary>
    /// Arrays and settings are duplicated, while null members stay null, so later validation
    /// reports them instead of this copy failing.
    /// </summary>
    private static ReferenceFrame CopyFrame(ReferenceFrame frame) => new() {
        Id = frame.Id, FolderId = frame.FolderId, Name = frame.Name, ScopeId = frame.ScopeId, Width = frame.Width, Height = frame.Height,
        RowBytes = frame.RowBytes, PixelFormat = frame.PixelFormat, ColorSpace = frame.ColorSpace,
        AlphaMode = frame.AlphaMode, TransferFunction = frame.TransferFunction, CodeRange = frame.CodeRange,
        CodeRangeIsOverride = frame.CodeRangeIsOverride, PixelAspectRatio = frame.PixelAspectRatio,
        FramesPerSecond = frame.FramesPerSecond, Sequence = frame.Sequence, Timestamp = frame.Timestamp, HasSignal = frame.HasSignal,
        Settings = frame.Settings is null ? null! : new(frame.Settings),
        Pixels = frame.Pixels?.ToArray()!, ThumbnailPng = frame.ThumbnailPng?.ToArray()!
    };

    /// <summary>Validates hierarchy independently of colliding folder names in different views.</summary>
    public void ValidateFolders() {
        // Names may repeat; only ids have to be non-empty and distinct.
        if (Folders is null || Frames is null || Folders.Any(folder => folder is null || folder.Id == Guid.Empty || string.IsNullOrWhiteSpace(folder.Name)) || Folders.Select(folder => folder.Id).Distinct().Count() != Folders.Count)
            throw new InvalidDataException("Invalid reference folders.");
        Dictionary<Guid, ReferenceFrameFolder> byId = Folders.ToDictionary(folder => folder.Id);
        foreach (ReferenceFrameFolder folder in Folders) {
            HashSet<Guid> path = [folder.Id];
            Guid parentId = folder.ParentId;
            while (parentId != Guid.Empty) {
                // A walk fails on a repeated id (a cycle), an unknown parent, or a depth of 128.
                // Example: with A under B and B under A, path {A} gains B, then adding A fails.
                if (path.Count >= 128 || !path.Add(parentId) || !byId.TryGetValue(parentId, out ReferenceFrameFolder? parent))
                    throw new InvalidDataException("Reference folder hierarchy contains a cycle or missing parent.");
                parentId = parent.ParentId;
            }
        }
        // Frames with an empty FolderId sit at the root.
        if (Frames.Any(frame => frame is null || (frame.FolderId != Guid.Empty && !byId.ContainsKey(frame.FolderId))))
            throw new InvalidDataException("Reference frame has a missing folder.");
    }

    /// <summary>Atomic structural move.</summary>
    public void MoveFolder(Guid id, Guid parentId) {
        ReferenceFrameFolder folder = Folders.Single(folder => folder.Id == id);
        Guid previousParent = folder.ParentId;
        folder.ParentId = parentId;
        // Moving a folder under its own descendant makes a cycle; the old parent is restored
        // before rethrowing, so the tree is left unchanged.
        try { ValidateFolders(); }
        catch { folder.ParentId = previousParent; throw; }
    }

    /// <summary>Promotes direct children and frames before deleting the folder.</summary>
    public void RemoveFolder(Guid id) {
        ReferenceFrameFolder folder = Folders.Single(folder => folder.Id == id);
        // Frames and direct children move up to the removed folder's parent, so deeper descendants
        // keep their chain; no validation runs here.
        foreach (ReferenceFrame frame in Frames.Where(frame => frame.FolderId == id)) frame.FolderId = folder.ParentId;
        foreach (ReferenceFrameFolder child in Folders.Where(child => child.ParentId == id)) child.ParentId = folder.ParentId;
        Folders.Remove(folder);
    }

    public void Import(ReferenceFrameCollection source, Guid parentId) {
        // Importing into itself would enumerate the lists while adding to them.
        if (ReferenceEquals(source, this)) throw new ArgumentException("Import requires an independent collection.", nameof(source));
        // Both trees must be valid so that every identity lookup below succeeds.
        ValidateFolders(); source.ValidateFolders();
        if (parentId != Guid.Empty && !Folders.Any(folder => folder.Id == parentId)) throw new InvalidDataException("Missing import folder.");
        // Every source folder gets a new id, so imported folders never clash with existing ones;
        // source root folders are attached under parentId.
        Dictionary<Guid, Guid> identities = source.Folders.ToDictionary(folder => folder.Id, _ => Guid.NewGuid());
        Folders.AddRange(source.Folders.Select(folder => new ReferenceFrameFolder { Id = identities[folder.Id], ParentId = folder.ParentId == Guid.Empty ? parentId : identities[folder.ParentId], Name = folder.Name }));
        foreach (ReferenceFrame frame in source.Frames) {
            // Frame objects get their new ids in place and are then shared with the source
            // collection rather than copied.
            frame.Id = Guid.NewGuid(); frame.FolderId = frame.FolderId == Guid.Empty ? parentId : identities[frame.FolderId];
            Frames.Add(frame);
        }
    }
}
