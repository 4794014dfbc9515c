/*
 * Keeps named colour-grading looks as indented JSON files in one directory, each named with a
 * fixed prefix and the look extension. List turns the matching files into catalog entries sorted
 * by name. CatalogPath turns a typed name into a checked path in that directory. Load accepts
 * format versions 1 to 4, validates the file, then rebuilds a grade through successive With calls.
 * Save always writes version 4 through a temporary file that is then moved into place.
 */
namespace BroadcastMonitor.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using BroadcastMonitor.Core;

internal sealed class LutBuilderLookStore
{
    /// <summary>
    /// The directory is not created here; only Save creates folders, for the parent of its target
    /// path.
    /// </summary>
    private string root;
    public LutBuilderLookStore(string directory)
    {
        root = directory;
    }
    internal IReadOnlyList<LutBuilderCatalogEntry> List()
    {
        // A missing directory yields an empty list instead of an exception.
        if (Directory.Exists(root))
        {
            var entries = new List<LutBuilderCatalogEntry>();
            // The catalog name is the file name without extension or prefix, so "Look -
            // Warm.bmlook" lists as "Warm", ignoring case when sorting.
            entries.AddRange(
                Directory.EnumerateFiles(root, Prefix + "*" + Extension)
                    .Select(path => new LutBuilderCatalogEntry(
                        Path.GetFileNameWithoutExtension(path)
                            .Substring(Prefix.Length), path))
                    .OrderBy(entry => entry.Name,
                        StringComparer.CurrentCultureIgnoreCase));
            return entries.AsReadOnly();
        }
        return Array.Empty<LutBuilderCatalogEntry>();
    }
    internal string CatalogPath(string name)
    {
        // Trimming comes first, so the length and trailing-dot checks apply to the trimmed name; "
        // Night. " becomes "Night." and is rejected.
        name = name.Trim();
        int length = name.Length;
        if (length == 0 || length > 100 || name.EndsWith('.') ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException(
                "Enter a look name of 1–100 characters without " +
                "characters reserved for filenames.");
        }
        return Path.Combine(root, Prefix + name + Extension);
    }
    internal const string Extension = ".bmlook";
    private const string Prefix = "Look - ";
    /// <summary>
    /// Shared store rooted at BroadcastMonitor/Looks under the per-user local application data
    /// folder.
    /// </summary>
    internal static LutBuilderLookStore Local { get; } = new(
        Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "BroadcastMonitor", "Looks"));
    internal static LutBuilderLook Load(string path)
    {
        using var stream = File.OpenRead(path);
        // The limit of 256 MiB is checked on the stream length before any JSON is parsed.
        if (stream.Length > MaxBytes)
        {
            throw new InvalidDataException(
                "The look file is too large.");
        }
        var document = JsonSerializer.Deserialize<Document>(stream, Json);
        // A JSON null document gives a null Version and falls through to the unsupported-version
        // error.
        switch (document?.Version)
        {
            case >= 1 and <= 4:
                break;
            default:
                throw new InvalidDataException(
                    "This version of the look file is not supported.");
        }
        // Global values must be present and in range; files before version 3 must hold exactly 8
        // curves, later ones one per LutCurveKind value.
        if (string.IsNullOrWhiteSpace(document.Name) ||
            document.Name.Length > 100 || document.Global is not
                { } global || document.GlobalEnabled is not
                { } globalEnabled ||
            document.Curves?.Length != (document.Version < 3
                ? 8
                : Kinds.Length) || !Valid(global))
        {
            throw new InvalidDataException(
                "The look file has missing or invalid settings.");
        }
        var grade = new LutBuilderGrade().WithGlobal(global)
            .WithGlobalEnabled(globalEnabled);
        // Tracks kinds already seen; with the count check above, a version 3 or later file ends up
        // with each kind exactly once.
        var curves = new HashSet<LutCurveKind>();
        foreach (var curve in document.Curves)
        {
            // Files before version 3 may not contain kinds that UsesChannel reports.
            if (curve?.Kind is not { } kind || !Enum.IsDefined(kind) ||
                (document.Version < 3 &&
                    LutBuilderGrade.UsesChannel(kind)) ||
                !curves.Add(kind) || curve.Enabled is not { } enabled ||
                curve.Points is null)
            {
                throw new InvalidDataException(
                    "The look file has missing, unknown, or duplicate curves.");
            }
            // Curve-building errors are rethrown as InvalidDataException, with the curve kind
            // prefixed to the message.
            try
            {
                grade = grade.WithCurve(kind,
                        LutAdjustmentCurve.FromPoints(curve.Points,
                            LutBuilderGrade.UsesHue(kind)))
                    .WithCurveEnabled(kind, enabled);
            }
            catch (ArgumentException error)
            {
                throw new InvalidDataException(
                    $"Invalid {kind} curve: {error.Message}", error);
            }
        }
        // Version 2 requires the original LUT, later versions make it optional, and version 1
        // ignores it.
        if (document.Version == 2 || document.Version >= 3 &&
            document.OriginalLut is not null)
        {
			switch (document.OriginalLut)
			{
				// Both the LUT name and its cube text must be non-empty before parsing.
				case { Name.Length: > 0, Cube.Length: > 0 }:
					break;
				default:
        	        throw new InvalidDataException(
        	            "The original LUT is missing from the look file.");
			}
            grade = grade.WithOriginalLut(
                CubeLut.Parse(document.OriginalLut.Cube,
                    document.OriginalLut.Name));
        }
        return new LutBuilderLook(document.Name, grade);
    }
    internal static void Save(string path, LutBuilderLook look,
        bool overwrite)
    {
        // Only the name is checked here; the path is taken as given rather than built by
        // CatalogPath.
        if (string.IsNullOrWhiteSpace(look.Name) || look.Name.Length > 100)
        {
            throw new ArgumentException(
                "Enter a look name of 1–100 characters.");
        }
        var grade = look.Grade;
        var original = grade.OriginalLut is { } source
            ? new OriginalCube(source.Name, source.CubeText)
            : null;
        // Always version 4, with one curve per enum value in enum order.
        var document = new Document(4, look.Name, grade.Global,
            grade.GlobalEnabled, Kinds.Select(kind =>
            {
                return new Curve(kind, grade.IsCurveEnabled(kind),
                    grade.Curve(kind).Points.ToArray());
            }).ToArray(), original);
        var destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The temporary file sits beside the destination, with a random hex suffix so concurrent
        // saves do not clash.
        var temporary = destination + "." +
            Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temporary))
            {
                JsonSerializer.Serialize(stream, document, Json);
                // Size is checked after writing; throwing here leaves the temporary file for the
                // finally block to delete.
                if (stream.Length > MaxBytes)
                {
                    throw new InvalidDataException(
                        "The look file is too large.");
                }
            }
            // With overwrite false, an existing destination makes Move throw and the temporary
            // file is then removed.
            File.Move(temporary, destination, overwrite);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after
            // failures.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
	private static readonly LutCurveKind[] Kinds =
        Enum.GetValues<LutCurveKind>();
    /// <summary>
    /// IncludeFields lets field-based values such as Vector2 components round-trip; curve kinds are
    /// written as names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, IncludeFields = true,
        Converters =
        {
            new JsonStringEnumConverter<LutCurveKind>()
        }
    };
    /// <summary>
    /// Nullable members let Load tell a missing property from a default value; OriginalLut is
    /// omitted when null.
    /// </summary>
    private sealed record Document(int Version, string Name,
        LutGlobalGrade? Global, bool? GlobalEnabled, Curve[] Curves,
        [property:
            JsonIgnore(
                Condition =
                    JsonIgnoreCondition.WhenWritingNull)
        ]
        OriginalCube? OriginalLut = null);
    private sealed record Curve(LutCurveKind? Kind, bool? Enabled,
        LutCurvePoint[]? Points);
    private sealed record OriginalCube(string Name, string Cube);
    private const int MaxBytes = 256 * 1024 * 1024;
    /// <summary>
    /// All ranges are inclusive; wheels must lie in the unit circle with a small tolerance, so
    /// (0.6, 0.8), length squared 1.0, passes.
    /// </summary>
    private static bool Valid(LutGlobalGrade g) =>
        Between(g.Temperature, -1, 1) && Between(g.Tint, -1, 1) &&
        Between(g.Contrast, 0.25, 2) &&
        Between(g.BlackKnee, 0, 1) && Between(g.WhiteKnee, 0, 1) &&
        Between(g.Gamma, 0.25, 3) && Between(g.Hue, -180, 180) &&
        Between(g.Saturation, 0, 2) && Wheel(g.Shadows) &&
        Wheel(g.Midtones) && Wheel(g.Highlights);
    private static bool Between(double value, double min, double max) =>
        value >= min && value <= max;
    private static bool Wheel(Vector2 value) =>
        value.LengthSquared() <= 1.000001f;
}
