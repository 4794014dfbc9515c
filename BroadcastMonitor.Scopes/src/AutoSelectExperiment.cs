/*
 * Loads a user-supplied ONNX segmentation model that a JSON profile describes, checks the profile
 * and the model file against each other, and uses the model to label a coarse grid over a video
 * frame's picture. The profile record checks sizes, layouts, normalization and label roles, and
 * reads the model bytes only when their SHA-256 matches. The experiment class fills one shared
 * input tensor from a frame, then either runs its own ONNX Runtime session or passes the buffer to
 * an IAutoSelectInference, under a lock. One experiment is published as Active; replacing it
 * notifies PictureExposedSkin and disposes the previous one on a thread-pool task.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.IO;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// JSON manifest for one model, deserialized with camelCase keys (for example "inputLayout",
/// "faceSkin"). Roles such as FaceSkin and Accessories hold indices into Labels.
/// </summary>
sealed record AutoSelectModelProfile {
    internal const string MediaPipe = "mediapipe";
    internal const string ManifestName = "profile.json";
    internal const string ModelName = "model.onnx";
    /// <summary>
    /// 512 &lt;&lt; 20 is 536,870,912 bytes (512 MiB), which still fits in an int, so ReadModel can
    /// size its array from the stream length.
    /// </summary>
    internal const int MaxModelBytes = 512 << 20;
    internal static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    public int Version { get; init; } = 1;
    public string Name { get; init; }
    public string Sha256 { get; init; }
    public string Input { get; init; } = "pixel_values";
    public string Output { get; init; } = "logits";
    public int Width { get; init; }
    public int Height { get; init; }
    public string InputLayout { get; init; } = "NCHW";
    public string OutputLayout { get; init; } = "NCHW";
    public string Device { get; init; } = "DirectML";
    public bool Bgr { get; init; }
    public bool Stretch { get; init; }
    /// <summary>
    /// With the defaults, Mean is all zero and Std all one, so normalization leaves sample values
    /// in their 0 to 1 range.
    /// </summary>
    public float[] Mean { get; init; } = new float[3];
    public float[] Std { get; init; } = [1, 1, 1];
    public string[] Labels { get; init; }
    /// <summary>
    /// Null means no label is background. ValidRole then compares each id with null, which never
    /// matches.
    /// </summary>
    public int? Background { get; init; }
    public int[] FaceSkin { get; init; } = [];
    public int[] BodySkin { get; init; } = [];
    public int[] Accessories { get; init; } = [];
    internal ulong SkinBits => Bits(FaceSkin) | Bits(BodySkin);
    internal ulong AccessoryBits => Bits(Accessories);
    internal ulong FaceBits => Bits(FaceSkin);
    /// <summary>
    /// Sets one bit per label index, so [1, 3] gives binary 1010, which is 10; duplicates collapse
    /// into the same bit. Validate keeps ids below the label count, which is at most 64.
    /// </summary>
    internal static ulong Bits(IEnumerable<int> ids) { ulong bits = 0; foreach (var id in ids) bits |= 1UL << id; return bits; }
    /// <summary>
    /// Needs Labels to be non-null; Validate checks that before any role is tested.
    /// </summary>
    bool ValidId(int id) => id >= 0 && id < Labels.Length;
    internal static AutoSelectModelProfile Read(string path) {
        // The size is checked before anything is read, so an oversized file is never loaded. A
        // missing file throws from FileInfo.Length.
        if (new FileInfo(path).Length > 65536) throw new InvalidDataException("The model profile must be under 64 KiB.");
        // A JSON document that is just the literal null deserializes to null and is rejected here.
        var profile = JsonSerializer.Deserialize<AutoSelectModelProfile>(File.ReadAllBytes(path), Json)
            ?? throw new InvalidDataException("No model profile was found in the JSON file.");
        profile.Validate();
        return profile;
    }
    internal void Validate() {
        // A role passes when it is non-null, has no duplicates, and every id is an in-range label
        // that is not the background. An empty array passes.
        bool ValidRole(int[] ids) => ids is not null && ids.All(id => ValidId(id) && id != Background) && ids.Distinct().Count() == ids.Length;
        // Mean?.Length and Std?.Length reject null arrays before Any runs on them. Limiting Labels
        // to 2–64 keeps each role's bit mask within one ulong.
        if (Version != 1 || string.IsNullOrWhiteSpace(Name) || Name.Length > 120 ||
            !ValidHash(Sha256) || string.IsNullOrWhiteSpace(Input) || string.IsNullOrWhiteSpace(Output) ||
            Width is < 16 or > 1024 || Height is < 16 or > 1024 ||
            InputLayout is not ("NCHW" or "NHWC") || OutputLayout is not ("NCHW" or "NHWC") ||
            Device is not ("DirectML" or "CPU") || Mean?.Length != 3 || Std?.Length != 3 ||
            Mean.Any(v => !float.IsFinite(v)) || Std.Any(v => !float.IsFinite(v) || v <= 0) ||
            Labels is not { Length: >= 2 and <= 64 } || Labels.Any(label => string.IsNullOrWhiteSpace(label) || label.Length > 80))
            throw new InvalidDataException("Invalid model profile. Check the ONNX SHA-256, tensor settings and native label list.");
        // The && binds tighter than ||, so a background only fails when it is set and out of
        // range. The overlap tests stop one label from having two meanings: with FaceSkin [1] and
        // Accessories [1], SkinBits & AccessoryBits is 2, so the profile is rejected.
        if (Background is { } bg && !ValidId(bg) || !ValidRole(FaceSkin) || !ValidRole(BodySkin)
            || !ValidRole(Accessories) || (SkinBits & AccessoryBits) != 0 || (Bits(FaceSkin) & Bits(BodySkin)) != 0)
            throw new InvalidDataException("Assign each label at most one meaning, and keep the background separate.");
    }
    /// <summary>
    /// Either letter case is accepted, because ReadModel compares the hash without regard to case.
    /// </summary>
    internal static bool ValidHash(string hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
    /// <summary>
    /// Reads the whole file once and hashes exactly those bytes. The session is built from the
    /// returned array, not from the path, so the bytes that run are the bytes that were hashed.
    /// </summary>
    internal byte[] ReadModel(string path) {
        using var stream = File.OpenRead(path);
        if (stream.Length is < 1 or > MaxModelBytes) throw new InvalidDataException("The ONNX file must be a single file under 512 MiB.");
        var model = new byte[(int)stream.Length];
        stream.ReadExactly(model);
        if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(model)), Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The ONNX file does not match this profile's SHA-256.");
        return model;
    }
}

/// User-installed experimental model. The model manifest, not ONNX metadata, is authoritative.
sealed class AutoSelectExperiment : IDisposable {
    /// <summary>
    /// Volatile, so readers on other threads see the most recent instance that Activate swapped in.
    /// </summary>
    static volatile AutoSelectExperiment? active;
    internal static AutoSelectExperiment? Active => active;
    readonly InferenceSession? session;
    readonly IAutoSelectInference? isolated;
    readonly DenseTensor<float> input;
    readonly Lock sync = new();
    bool disposed;
    internal AutoSelectModelProfile Profile { get; }
    internal uint[] Palette { get; }
    /// <summary>
    /// The atomic exchange lets concurrent activations each dispose only the instance they
    /// replaced. Activating the current instance again does nothing. Because Dispose takes the
    /// lock, the old model finishes any running classification first.
    /// </summary>
    internal static void Activate(AutoSelectExperiment? next) {
        var old = Interlocked.Exchange(ref active, next);
        if (ReferenceEquals(old, next)) return;
        PictureExposedSkin.NotifyModelChanged();
        if (old is not null) _ = Task.Run(old.Dispose);
    }
    /// <summary>
    /// Validates again, so profiles built in code are checked too. It allocates the input tensor
    /// once in the profile's layout: a 512×256 NCHW profile gives [1, 3, 256, 512].
    /// </summary>
    AutoSelectExperiment(AutoSelectModelProfile profile) {
        profile.Validate();
        Profile = profile;
        Palette = PictureAutoSelect.ExperimentalPalette(profile.Labels.Length, profile.Background);
        input = new DenseTensor<float>(profile.InputLayout == "NCHW"
            ? [1, 3, profile.Height, profile.Width] : [1, profile.Height, profile.Width, 3]);
    }
    /// <summary>
    /// This constructor leaves session null, so Classify always forwards to the isolated runner,
    /// and ClassifyPrepared must not be called on this instance.
    /// </summary>
    internal AutoSelectExperiment(AutoSelectModelProfile profile, IAutoSelectInference isolated) : this(profile) { this.isolated = isolated; }
    internal AutoSelectExperiment(AutoSelectModelProfile profile, string path, int adapter = 0) : this(profile) {
        using var options = new SessionOptions { IntraOpNumThreads = 4, InterOpNumThreads = 1, EnableMemoryPattern = false };
        options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
        options.LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR;
        // A negative adapter skips DirectML even for a DirectML profile, which leaves ONNX Runtime
        // on its default CPU provider.
        if (adapter >= 0 && profile.Device == "DirectML") options.AppendExecutionProvider_DML(adapter);
        session = new InferenceSession(profile.ReadModel(path), options);
        try {
            // The model must have exactly one input, named as in the profile, of rank 4 and float.
            // Each fixed (positive) input dimension must equal the allocated tensor's; dynamic
            // dimensions are accepted.
            if (session.InputMetadata.Count != 1 || !session.InputMetadata.TryGetValue(profile.Input, out var im) ||
                im.ElementType != typeof(float) || im.Dimensions.Length != 4 || im.Dimensions
                    .Where((dimension, index) => dimension > 0 && dimension != input.Dimensions[index]).Any() ||
                !session.OutputMetadata.TryGetValue(profile.Output, out var om) ||
                om.ElementType != typeof(float) || om.Dimensions.Length != 4)
                throw new InvalidDataException("The ONNX input or output does not match the profile.");
            // Dynamic -1 output dimensions are allowed here because they are only known after a
            // run.
            ValidateOutputShape(profile, om.Dimensions, allowDynamic: true);
            // Clearing the warm-up frame makes it all zeros. Running one classification at load
            // means a model that fails, or returns a wrong shape or nonfinite scores, throws here,
            // and the catch below disposes the session.
            using var warmup = VideoFrame.Rent(16, 2, 2, 8, VideoPixelFormat.Bgra8, 0, TimeSpan.Zero, true);
            warmup.WritablePixels.Clear();
            Classify(warmup);
        }
        catch { session.Dispose(); throw; }
    }

    /// <summary>
    /// A frame without signal yields an empty label set with no message.
    /// </summary>
    internal PictureExposedSkin.Regions Read(VideoFrame frame, bool refineEdges) {
        if (!frame.HasSignal) return new(Array.Empty<PicturePersonRegion>(), null, 256, 256);
        using var input = frame.AcquireDevelopedAnalysisInput();
        // The cache key holds this instance and refineEdges, so results are kept apart per model
        // and per refinement setting. For a 512×512 profile the size is 524,288; refining a
        // 1920×1080 input adds 518,400.
        using var analysis = input.AcquireResource(
            ("picture.experimental.v1", this, refineEdges),
            (long)Profile.Width * Profile.Height * sizeof(ushort) + (refineEdges ? (long)input.Width * input.Height / 4 : 0),
            source => {
                // Any failure becomes regions that carry a message, so one bad frame is reported
                // without throwing out of Read.
                try {
                    using var bgra = VideoFrameConverter.Convert(source, VideoPixelFormat.Bgra8);
                    var regions = Classify(bgra);
                    // An empty label set (for example after disposal) is returned as is, without
                    // edge refinement.
                    return refineEdges && regions.Labels.Length > 0 ? PictureRegionEdges.Refine(bgra, regions) : regions;
                } catch (Exception) {
                    return new PictureExposedSkin.Regions(Array.Empty<PicturePersonRegion>(), "The experimental model could not analyze this frame.", 256, 256);
                }
            });
        return analysis.Value;
    }

    internal PictureExposedSkin.Regions RefineAccessories(
        VideoFrame frame, PictureExposedSkin.Regions baseline, CancellationToken cancellation) {
        // Accessory refinement needs labels, plus at least one face label and one accessory label
        // in the profile; otherwise the baseline is returned unchanged.
        if (baseline.Labels.Length == 0 || Profile.AccessoryBits == 0 || Profile.FaceBits == 0) return baseline;
        cancellation.ThrowIfCancellationRequested();
        using var faces = FacesDetector.Acquire(frame, false, EvaluatorConsumer.Other);
        if (faces.Value.Detections.Length == 0) return baseline;
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        // Each crop that PicturePausedAccessory asks for is classified against the same converted
        // BGRA frame. The margin flag and the cancellation token go through to the model.
        return PicturePausedAccessory.Refine(frame, baseline, faces.Value.Detections,
            (crop, margin) => Classify(bgra, crop, margin, cancellation),
            cancellation, Profile.AccessoryBits, Profile.FaceBits);
    }

    PictureExposedSkin.Regions Classify(VideoFrame frame, CropRectangle? crop = null, bool keepMargin = false,
        CancellationToken cancellation = default) {
        // The input tensor is shared, so filling it and running the model must not interleave
        // between threads. The same lock lets Dispose wait for a run in progress.
        using var locked = sync.EnterScope();
        if (disposed) return new PictureExposedSkin.Regions(Array.Empty<PicturePersonRegion>(), null, 256, 256);
        var projection = FillInput(frame, crop);
        return isolated is null ? ClassifyPrepared(projection, keepMargin) : isolated.Run(input.Buffer, projection, keepMargin, cancellation);
    }
    internal Memory<float> PreparedInput => input.Buffer;

    /// <summary>
    /// Writes the BGRA frame (or the crop of it) into the input tensor as the profile asks: RGB or
    /// BGR order, NCHW or NHWC, values 0–1 less Mean over Std, bilinear sampling. Unless the
    /// profile stretches, the picture keeps its display aspect, centred, and the rest of the input
    /// is black. Returns the part of the input the picture covers.
    /// </summary>
    (int Left, int Top, int Width, int Height) FillInput(VideoFrame frame, CropRectangle? crop) {
        int width = Profile.Width, height = Profile.Height;
        int cropX = crop?.X ?? 0, cropY = crop?.Y ?? 0, cropWidth = crop?.Width ?? frame.Width, cropHeight = crop?.Height ?? frame.Height;
        int left = 0, top = 0, projectedWidth = width, projectedHeight = height;
        if (!Profile.Stretch) {
            // Display aspect is the crop's width times the pixel aspect ratio, over its height.
            // For a 1920×1080 square-pixel frame into 512×512 the aspect is about 1.78, so the
            // projected height is round(512 / 1.78) = 288 and top = (512 − 288) / 2 = 112.
            double aspect = cropWidth * frame.PixelAspectRatio / cropHeight;
            if (aspect >= (double)width / height) projectedHeight = Math.Clamp((int)Math.Round(width / aspect), 1, height);
            else projectedWidth = Math.Clamp((int)Math.Round(height * aspect), 1, width);
            left = (width - projectedWidth) / 2;
            top = (height - projectedHeight) / 2;
        }
        bool nchw = Profile.InputLayout == "NCHW";
        var values = input.Buffer.Span;
        int plane = width * height;
        float Normalize(float value, int channel) => (value - Profile.Mean[channel]) / Profile.Std[channel];
        // Every element is first set to the normalized value of black, so the letterbox bars read
        // as black after Mean and Std are applied.
        for (int channel = 0; channel < 3; channel++) {
            float black = Normalize(0, channel);
            for (int index = 0; index < plane; index++) values[nchw ? channel * plane + index : index * 3 + channel] = black;
        }
        var pixels = frame.Pixels;
        for (int y = 0; y < projectedHeight; y++) {
            // Maps the output pixel's centre back into the crop and clamps to its edges. With a
            // crop height of 1080 and a projected height of 288, row 0 samples 0.5 × 3.75 − 0.5 =
            // 1.375. y1 never passes the crop's last row.
            float sy = cropY + Math.Clamp((y + 0.5f) * cropHeight / projectedHeight - 0.5f, 0, cropHeight - 1);
            int y0 = (int)sy, y1 = Math.Min(y0 + 1, cropY + cropHeight - 1);
            float ty = sy - y0;
            for (int x = 0; x < projectedWidth; x++) {
                float sx = cropX + Math.Clamp((x + 0.5f) * cropWidth / projectedWidth - 0.5f, 0, cropWidth - 1);
                int x0 = (int)sx, x1 = Math.Min(x0 + 1, cropX + cropWidth - 1);
                float tx = sx - x0;
                int index = (y + top) * width + x + left;
                for (int channel = 0; channel < 3; channel++) {
                    // BGRA byte 2 is red; a BGR profile takes blue first.
                    int component = Profile.Bgr ? channel : 2 - channel;
                    float a = pixels[y0 * frame.RowBytes + x0 * 4 + component], b = pixels[y0 * frame.RowBytes + x1 * 4 + component];
                    float c = pixels[y1 * frame.RowBytes + x0 * 4 + component], d = pixels[y1 * frame.RowBytes + x1 * 4 + component];
                    float upper = a + (b - a) * tx, lower = c + (d - c) * tx;
                    // Interpolates horizontally on both rows and then vertically, scales bytes to
                    // 0–1, and normalizes per channel.
                    values[nchw ? channel * plane + index : index * 3 + channel] = Normalize((upper + (lower - upper) * ty) / 255, channel);
                }
            }
        }
        return (left, top, projectedWidth, projectedHeight);
    }

    /// <summary>
    /// Expects the input tensor to have been filled by FillInput, with projection being the area it
    /// reported.
    /// </summary>
    internal PictureExposedSkin.Regions ClassifyPrepared(
        (int Left, int Top, int Width, int Height) projection, bool keepMargin) {
        var (projectionLeft, projectionTop, projectionWidth, projectionHeight) = projection;
        using var result = session!.Run([NamedOnnxValue.CreateFromTensor(Profile.Input, input)], [Profile.Output]);
        var logits = result.Single().AsTensor<float>();
        var dims = logits.Dimensions;
        bool nchw = Profile.OutputLayout == "NCHW";
        int classes = dims[nchw ? 1 : 3], outputWidth = dims[nchw ? 3 : 2], outputHeight = dims[nchw ? 2 : 1];
        // Checks the shape again without dynamic sizes, so the actual output must have batch 1 and
        // exactly one class per label.
        ValidateOutputShape(Profile, dims, allowDynamic: false);
        int plane = outputWidth * outputHeight;
        var values = logits.ToDenseTensor().Buffer.Span;
        // The grid covers only the projected picture: with a 128×128 output and a 512×288
        // projection, columns is 128 and rows is 128 × 288 / 512 = 72.
        int columns = Math.Max(1, outputWidth * projectionWidth / Profile.Width);
        int rows = Math.Max(1, outputHeight * projectionHeight / Profile.Height);
        var labels = new PicturePersonRegion[columns * rows];
        var margins = keepMargin ? new byte[labels.Length] : null;
        for (int row = 0; row < rows; row++)
            for (int c = 0; c < columns; c++) {
                // Samples each cell's centre in input coordinates, then scales it to output
                // coordinates with integer division. For row 0 of 72, with top 112 and height 288:
                // 112 + 288 / 144 = 114, and 114 × 128 / 512 = 28.
                var sourceY = (projectionTop + (2 * row + 1) * projectionHeight / (2 * rows)) * outputHeight / Profile.Height;
                var sourceX = (projectionLeft + (2 * c + 1) * projectionWidth / (2 * columns)) * outputWidth / Profile.Width;
                int pixel = sourceY * outputWidth + sourceX;
                int bestClass = 0;
                // Keeps the best and second-best scores for the margin. Because the comparison is
                // strict, a tie goes to the lower label index.
                float best = float.NegativeInfinity, second = float.NegativeInfinity;
                for (int label = 0; label < classes; label++) {
                    float value = values[nchw ? label * plane + pixel : pixel * classes + label];
                    // A nonfinite score aborts the frame; Read turns that into a message.
                    if (!float.IsFinite(value)) throw new InvalidDataException("The model returned a nonfinite score.");
                    if (value > best) { second = best; best = value; bestClass = label; }
                    else if (value > second) second = value;
                }
                int output = row * columns + c;
                labels[output] = (PicturePersonRegion)bestClass;
                margins?[output] = PictureExposedSkin.EncodeMargin(best - second);
            }
        return new PictureExposedSkin.Regions(labels, null, columns, rows, margins);
    }

    /// <summary>
    /// Enforces batch 1, one class per label, spatial sizes of 1–2048, and at most 32,000,000
    /// scores. A -1 counts as 1 in the product, so 2048 × 2048 × 8 = 33,554,432 is rejected.
    /// </summary>
    internal static void ValidateOutputShape(AutoSelectModelProfile profile, ReadOnlySpan<int> dims, bool allowDynamic) {
        bool Matches(int actual, int expected) => actual == expected || allowDynamic && actual == -1;
        bool Spatial(int actual) => actual is >= 1 and <= 2048 || allowDynamic && actual == -1;
        if (dims.Length != 4) throw new InvalidDataException("Expected a four-dimensional model output.");
        bool nchw = profile.OutputLayout == "NCHW";
        var classes = dims[nchw ? 1 : 3];
        var width = dims[nchw ? 3 : 2];
        var height = dims[nchw ? 2 : 1];
        if (!Matches(dims[0], 1) || !Matches(classes, profile.Labels.Length) || !Spatial(width) || !Spatial(height) ||
            (long)Math.Max(1, width) * Math.Max(1, height) * profile.Labels.Length > 32_000_000)
            throw new InvalidDataException("The model output shape does not match the native labels or exceeds the supported size.");
    }
    /// <summary>
    /// Idempotent. Once disposed, Classify returns empty regions instead of touching the released
    /// session or runner.
    /// </summary>
    public void Dispose() {
        using var locked = sync.EnterScope();
        if (disposed) return;
        disposed = true;
        isolated?.Dispose();
        session?.Dispose();
    }
}
