/*
 * Runs point-prompted object segmentation with an encoder and decoder ONNX pair. Loading accepts
 * the pair only when both file lengths and SHA-256 hashes match one entry of a fixed profile
 * table. Each selection encodes a frame once, keeping embeddings for the two most recently encoded
 * frame identities, then decodes all accumulated prompts, reusing the previous result's prompts
 * and low-resolution logits. SelectAsync and DisposeAsync share a single-slot semaphore, so model
 * work runs one call at a time and disposal waits for any in-flight inference. Frames are
 * bilinearly resized so their longer side is 1024 before encoding.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Globalization;
using System.Collections;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
namespace BroadcastMonitor.Segmentation;

/// <summary>One deterministic MobileSAM encoder/decoder pair behind the common segmenter interface.</summary>
public sealed class MobileSamSegmenter : IObjectSegmenter, IAsyncDisposable
{
    /// <summary>
    /// Pairs the expected byte length and uppercase hex SHA-256 of each model file; lengths are
    /// checked before any file is read, and hashes are checked after.
    /// </summary>
    private sealed record Profile(string Name, int EncoderBytes, string EncoderHash, int DecoderBytes, string DecoderHash);
    /// <summary>
    /// The encoder hash alone selects the profile, so every entry needs a distinct encoder hash or
    /// SingleOrDefault throws.
    /// </summary>
    private static readonly Profile[] profiles = [
        new("upstream-f706ad9c-onnx17", 28_157_868, "2209A9CE292A84D9E76C33B865A03685CBFEF4C5853EC6FA49144DCBC3A9FBDF", 16_496_933, "43C7655A81B62C0F2B0E31D2BC91D3811B48D7F736ECF93B3A4A1254318241CF"),
        new("community-0d3b4033", 28_157_093, "580F5FB648EA1062C0AABC26217AED56921985F03F0CBBD852BBA81D760CC749", 16_496_559, "8976B90A87BA50A6A72217A5FF994F7D25CE16F2229FCC1ED259E1294C622FFE"),
    ];
    /// <summary>
    /// Both sessions are created in the constructor and released only by DisposeAsync while it
    /// holds the worker slot.
    /// </summary>
    private readonly InferenceSession encoder, decoder;
    /// <summary>
    /// Single-slot gate around Select; the embedding dictionary, the queue and EncoderCalls are not
    /// thread-safe and rely on it.
    /// </summary>
    private readonly SemaphoreSlim worker = new(1);
    /// <summary>
    /// Embeddings are keyed by frame identity; cacheOrder records insertion order, so eviction
    /// removes the first-inserted identity, not the least recently used one.
    /// </summary>
    private readonly Dictionary<long, DenseTensor<float>> embeddings = [];
    private readonly Queue<long> cacheOrder = [];
    /// <summary>
    /// Set from 0 to 1 once by DisposeAsync through Interlocked.Exchange; SelectAsync reads it
    /// while holding the worker slot.
    /// </summary>
    private int disposed;

    /// <summary>Number of encoder inferences performed. This protects the reused-embedding contract.</summary>
    public int EncoderCalls { get; private set; }
    /// <summary>Diagnostic execution provider chosen when the session was established.</summary>
    public string Provider { get; }
    /// <summary>Name of the pinned model profile that was loaded.</summary>
    public string ModelProfile { get; }

    /// <summary>
    /// Verifies both model files before building any session, so a mismatched pair fails early.
    /// Explicit session options replace the built-in ones for that session only, and an explicit
    /// provider label replaces the computed one.
    /// </summary>
    private MobileSamSegmenter(string directory, int adapter, SessionOptions? encoderOptions, SessionOptions? decoderOptions = null, string? provider = null)
    {
        (var profile, var encoderBytes, var decoderBytes) = ReadProfile(directory);
        ModelProfile = profile.Name;
        using var options = new SessionOptions { IntraOpNumThreads = 4, InterOpNumThreads = 1 };
        // An adapter of -1 means CPU; 0 or above appends DirectML with that adapter as the device
        // id.
        if (adapter >= 0)
        {
            // These settings are applied only together with the DirectML provider; the CPU path
            // keeps the defaults.
            options.EnableMemoryPattern = false; options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
            options.AppendExecutionProvider("DML", new Dictionary<string, string>
            { ["device_id"] = adapter.ToString(CultureInfo.InvariantCulture), ["disable_metacommands"] = "true" });
        }
        Provider = provider ?? (adapter < 0 ? "CPU" : $"DirectML adapter {adapter}");
        encoder = new InferenceSession(encoderBytes, encoderOptions ?? options);
        // If the decoder session fails, the encoder session is disposed first so a throwing
        // constructor does not keep it.
        try { decoder = new InferenceSession(decoderBytes, decoderOptions ?? options); }
        catch { encoder.Dispose(); throw; }
    }

    /// <summary>Completely resolves MobileSAM's pinned profile pair without starting a model session.</summary>
    public static Task<string> InspectAsync(string directory, CancellationToken cancellationToken = default)
        => Task.Run(() => { ArgumentException.ThrowIfNullOrWhiteSpace(directory); cancellationToken.ThrowIfCancellationRequested();
            // Reads and hashes both files fully but creates no session; cancellation is checked
            // before and after that work.
            var profile = ReadProfile(directory).Profile; cancellationToken.ThrowIfCancellationRequested(); return profile.Name; }, cancellationToken);

    /// <summary>
    /// The encoder may have any profile's length, and its hash then fixes the profile. The decoder
    /// must match that profile exactly. For example, a 28,157,093-byte encoder passes the length
    /// filter, must hash to the second entry's encoder hash, and then requires a decoder of exactly
    /// 16,496,559 bytes.
    /// </summary>
    private static (Profile Profile, byte[] Encoder, byte[] Decoder) ReadProfile(string directory)
    {
        var encoderBytes = ReadPinnedFile(directory, "mobile_sam_image_encoder.onnx",
            profiles.Select(profile => profile.EncoderBytes).ToArray());
        var encoderHash = Convert.ToHexString(SHA256.HashData(encoderBytes));
        var profile = profiles.SingleOrDefault(candidate => candidate.EncoderHash == encoderHash)
            ?? throw new InvalidDataException("Unrecognized MobileSAM encoder. Supply a complete pinned model profile.");
        var decoderBytes = ReadPinnedFile(directory, "sam_mask_decoder_multi.onnx", [profile.DecoderBytes]);
        if (Convert.ToHexString(SHA256.HashData(decoderBytes)) != profile.DecoderHash)
            throw new InvalidDataException("MobileSAM decoder does not match the encoder's pinned model profile. Do not mix model profiles.");
        return (profile, encoderBytes, decoderBytes);
    }

    /// <summary>
    /// Public entry point: adapter -1 loads on CPU, and a non-negative value selects a DirectML
    /// adapter.
    /// </summary>
    public static Task<MobileSamSegmenter> LoadAsync(string directory, int adapter = -1, CancellationToken cancellationToken = default)
        => LoadAsync(directory, adapter, null, cancellationToken);

    /// <summary>Loads with explicit encoder and decoder ORT options.</summary>
    public static Task<MobileSamSegmenter> LoadWithSessionOptionsAsync(string directory,
        SessionOptions encoderOptions, SessionOptions decoderOptions, string provider, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // This path always passes adapter -1, so no DirectML provider is added here; the
            // caller's options and provider label are used as given.
            ArgumentException.ThrowIfNullOrWhiteSpace(directory); ArgumentNullException.ThrowIfNull(encoderOptions);
            ArgumentNullException.ThrowIfNull(decoderOptions); cancellationToken.ThrowIfCancellationRequested();
            var segmenter = new MobileSamSegmenter(directory, -1, encoderOptions, decoderOptions, provider);
            // If cancellation arrives while the sessions are being built, the new instance is
            // disposed before throwing, so it is neither returned nor left open.
            if (cancellationToken.IsCancellationRequested) { segmenter.DisposeAsync().AsTask().GetAwaiter().GetResult(); cancellationToken.ThrowIfCancellationRequested(); }
            return segmenter;
        }, cancellationToken);

    internal static Task<MobileSamSegmenter> LoadAsync(string directory, int adapter, SessionOptions? encoderOptions,
        CancellationToken cancellationToken = default)
    {
        // These checks run before Task.Run, so bad arguments throw from the call itself rather
        // than through a faulted task.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory); if (adapter < -1) throw new ArgumentOutOfRangeException(nameof(adapter));
        return Task.Run(() => { cancellationToken.ThrowIfCancellationRequested();
            var segmenter = new MobileSamSegmenter(directory, adapter, encoderOptions);
            if (cancellationToken.IsCancellationRequested) { segmenter.DisposeAsync().AsTask().GetAwaiter().GetResult(); cancellationToken.ThrowIfCancellationRequested(); }
            return segmenter; }, cancellationToken);
    }

    /// <summary>
    /// Rejects the file by length before reading it, so a file of unexpected size is never loaded
    /// into memory.
    /// </summary>
    private static byte[] ReadPinnedFile(string directory, string name, int[] lengths)
    {
        using var file = new FileStream(Path.Combine(directory, name), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!lengths.Any(length => length == file.Length))
            throw new InvalidDataException("Unrecognized MobileSAM export length: " + name + ". Supply a complete pinned model profile.");
        var bytes = new byte[checked((int)file.Length)]; file.ReadExactly(bytes); return bytes;
    }

    /// <summary>Selects an immutable frame, updating a same-frame mask or encoding a new frame once.</summary>
    public async Task<ObjectSegmentationResult> SelectAsync(VideoFrame image, ObjectSegmentationResult? previous,
        ObjectSelectionPrompt prompt, CancellationToken cancellationToken = default)
    {
        // The unsigned casts also reject negative coordinates: X = -1 becomes 4294967295, which is
        // never below the width.
        ArgumentNullException.ThrowIfNull(image); if (!image.HasSignal || !Enum.IsDefined(prompt.Operation)
            || (uint)prompt.X >= image.Width || (uint)prompt.Y >= image.Height) throw new ArgumentException("Prompt must fit an available image.", nameof(prompt));
        // A previous result is reused for its prompts and logits, so it must carry the same frame
        // identity and dimensions.
        if (previous is not null && (previous.ImageIdentity != image.Identity || previous.Mask.Width != image.Width || previous.Mask.Height != image.Height))
            throw new ArgumentException("Previous result belongs to another image.", nameof(previous));
        // The frame lease is taken before waiting for the slot and is held until Select returns.
        using var leased = image.Acquire();
        await worker.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The disposed flag is checked only after the slot is acquired, so a call that was queued
        // behind DisposeAsync fails here instead of reaching freed sessions.
        try { ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            return await Task.Run(() => Select(leased, previous, prompt, cancellationToken), cancellationToken).ConfigureAwait(false); }
        finally { worker.Release(); }
    }

    /// <summary>
    /// Builds the prompt list, gets the embedding from the cache or the encoder, decodes, picks one
    /// candidate mask and merges it with the previous mask; it runs on the thread pool while the
    /// worker slot is held.
    /// </summary>
    private ObjectSegmentationResult Select(VideoFrame image, ObjectSegmentationResult? previous, ObjectSelectionPrompt click, CancellationToken cancellationToken)
    {
        // A Remove prompt with nothing selected returns an all-false mask without running a model.
        // Its logits are empty and its flag is true.
        if (previous is null && click.Operation == ObjectSelectionOperation.Remove)
        {
            var empty = VideoSampleMask.Create(image.Width, image.Height, static (_, _) => false);
            return new(image.Identity, empty, [click], [], true);
        }
        // The default operation, or a missing previous result, starts a new prompt list. Otherwise
        // the earlier prompts are kept, except any at the same pixel, and the new click goes last.
        ObjectSelectionPrompt[] prompts = click.Operation == default || previous is null
            ? [click] : [.. previous.Prompts.Where(point => point.X != click.X || point.Y != click.Y), click];
        if (prompts.Length > 64) throw new InvalidOperationException("Maximum 64 prompts per image; clear or replace the selection.");
        // Cancellation sets Terminate so a running ORT call stops; the resulting
        // OnnxRuntimeException is turned into OperationCanceledException by the catch below.
        using var run = new RunOptions(); using var registration = cancellationToken.Register(() => run.Terminate = true);
        try
        {
        cancellationToken.ThrowIfCancellationRequested();
        // On a cache miss the frame is converted to Bgra8 and encoded. The output is copied into a
        // managed tensor so it outlives the disposed ORT result collection.
        if (!embeddings.TryGetValue(image.Identity, out var embedding))
        {
            using var leased = image.Acquire(VideoPixelFormat.Bgra8);
            var encoderInput = PrepareInput(leased, cancellationToken);
            var scope = OperationPerformanceCollector.Shared.IsEnabled
                ? OperationPerformanceCollector.Shared.Begin(new("Object selection encoder", Provider, image.Width, image.Height, "Float32", ModelProfile)) : default;
            using var encoded = encoder.Run([NamedOnnxValue.CreateFromTensor("input_image", encoderInput)], encoder.OutputNames, run);
            var tensor = encoded.First().AsTensor<float>();
            embedding = new(tensor.ToArray(), [.. tensor.Dimensions], false);
            ValidateFinite(embedding.Buffer.Span, "encoder embedding");
            // Validation and the cancellation check come before caching, so a nonfinite or
            // cancelled embedding is never stored or counted.
            cancellationToken.ThrowIfCancellationRequested(); scope.Complete();
            // After adding, the oldest identities are dropped until two remain; encoding a third
            // distinct frame evicts the first.
            EncoderCalls++; embeddings.Add(image.Identity, embedding); cacheOrder.Enqueue(image.Identity);
            while (cacheOrder.Count > 2) embeddings.Remove(cacheOrder.Dequeue());
        }
        int width = image.Width, height = image.Height, area = checked(width * height);
        // Maps prompts into the same resized frame that PrepareInput produced, using the same
        // rounding. For a 1920x1080 frame, the scale is 0.5333 and the size is 1024x576, so a
        // click at (960, 540) becomes (512, 288).
        var scale = 1024.0 / Math.Max(width, height);
        int resizedWidth = Math.Max(1, (int)(width * scale + .5)), resizedHeight = Math.Max(1, (int)(height * scale + .5));
        // One extra padding point stays at (0, 0) with label -1.
        var coordinates = new DenseTensor<float>([1, prompts.Length + 1, 2], false);
        var labels = new DenseTensor<float>([1, prompts.Length + 1], false);
        for (int index = 0; index < prompts.Length; index++)
        {
            coordinates[0, index, 0] = prompts[index].X / (float)width * resizedWidth;
            coordinates[0, index, 1] = prompts[index].Y / (float)height * resizedHeight;
            // Remove prompts are labelled 0 and every other operation 1.
            labels[0, index] = prompts[index].Operation == ObjectSelectionOperation.Remove ? 0 : 1;
        }
        labels[0, prompts.Length] = -1;

        // Feedback is used only when continuing a selection whose logits hold the full 256x256 =
        // 65,536 values. Results from the Remove shortcut have empty logits, so they send zeros
        // with has_mask_input 0.
        bool useFeedback = previous is not null && click.Operation != default && previous.Logits.Length == 65_536;
        var decodeScope = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new("Object selection decoder", Provider, image.Width, image.Height, "Float32", ModelProfile)) : default;
        // The size is passed as height then width, and the code below reads the masks as candidate
        // planes of width*height values in row order.
        using var decoded = decoder.Run([
            NamedOnnxValue.CreateFromTensor("image_embeddings", embedding),
            NamedOnnxValue.CreateFromTensor("point_coords", coordinates),
            NamedOnnxValue.CreateFromTensor("point_labels", labels),
            NamedOnnxValue.CreateFromTensor("mask_input", new DenseTensor<float>(useFeedback ? previous!.Logits.ToArray() : new float[65_536], [1, 1, 256, 256], false)),
            NamedOnnxValue.CreateFromTensor("has_mask_input", new DenseTensor<float>(new float[] { useFeedback ? 1 : 0 }, [1], false)),
            NamedOnnxValue.CreateFromTensor("orig_im_size", new DenseTensor<float>(new[] { (float)height, width }, [2], false))], ["masks", "iou_predictions", "low_res_masks"], run);
        decodeScope.Complete();
        var masks = decoded.First(value => value.Name == "masks").AsTensor<float>().ToDenseTensor();
        var scores = decoded.First(value => value.Name == "iou_predictions").AsTensor<float>().ToArray();
        ValidateFinite(scores, "decoder scores"); ValidateFinite(masks.Buffer.Span, "decoder masks");
        // Ranks the candidates: first, whether the newest prompt agrees with its operation (logit
        // >= 0 counts as inside for Add and outside for Remove); then, how many prompts agree;
        // then, the predicted score. A candidate that satisfies the last click and 3 of 4 prompts
        // beats one that satisfies 4 but misses the last click.
        int selected = Enumerable.Range(0, scores.Length).Select(index =>
        {
            var matches = prompts.Select(point => masks.GetValue(index * area + point.Y * width + point.X) >= 0 != (point.Operation == ObjectSelectionOperation.Remove)).ToArray();
            return (Index: index, Satisfied: matches[^1], Count: matches.Count(static value => value), Score: scores[index]);
        }).OrderByDescending(value => value.Satisfied).ThenByDescending(value => value.Count).ThenByDescending(value => value.Score).First().Index;
        // Converts the chosen candidate's plane to a mask. Add then unions it with the previous
        // mask, and Remove intersects it with the previous mask.
        var current = VideoSampleMask.FromNonnegative(width, height, masks.Buffer.Span.Slice(selected * area, area), cancellationToken);
        if (previous is not null && click.Operation == ObjectSelectionOperation.Add) current = current.Union(previous.Mask);
        if (previous is not null && click.Operation == ObjectSelectionOperation.Remove) current = current.Intersect(previous.Mask);
        // Copies the chosen candidate's 256x256 low-resolution logits; they are fed back as
        // mask_input on the next call.
        var feedbackTensor = decoded.First(value => value.Name == "low_res_masks").AsTensor<float>();
        var feedback = new float[65_536];
        for (int index = 0; index < feedback.Length; index++) feedback[index] = feedbackTensor.GetValue(selected * feedback.Length + index);
        ValidateFinite(feedback, "decoder feedback");
        cancellationToken.ThrowIfCancellationRequested();
        // The final flag is true when the click pixel ends up inside the mask for Add, or outside
        // it for Remove.
        return new(image.Identity, current, prompts, feedback, current.Includes(click.X, click.Y) != (click.Operation == ObjectSelectionOperation.Remove));
        }
        catch (OnnxRuntimeException) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
    }

    /// <summary>
    /// Throws on the first NaN or infinity, so such values never reach the cache or a result.
    /// </summary>
    private static void ValidateFinite(ReadOnlySpan<float> values, string stage)
    { foreach (var value in values) if (!float.IsFinite(value)) throw new InvalidDataException("MobileSAM " + stage + " contains a nonfinite value. Selection was not applied."); }

    /// <summary>
    /// Produces a height x width x 3 tensor of unnormalized 0 to 255 values in R, G, B order, with
    /// the longer side scaled to 1024; a 640x480 frame gives scale 1.6 and 1024x768.
    /// </summary>
    internal static DenseTensor<float> PrepareInput(VideoFrame frame, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scale = 1024.0 / Math.Max(frame.Width, frame.Height);
        var width = Math.Max(1, (int)(frame.Width * scale + .5));
        var height = Math.Max(1, (int)(frame.Height * scale + .5));
        var result = new DenseTensor<float>([height, width, 3], false);
        // Horizontal taps are computed once and shared by every row; each row computes its own
        // vertical tap.
        var columns = new ResizeTap[width];
        for (int index = 0; index < width; index++) columns[index] = Tap(index, width, frame.Width);
        // Rows run in parallel on at most four threads, and only when the output has at least
        // 131,072 pixels; each row writes its own slice, so rows never overlap.
        int threads = Math.Min(4, Environment.ProcessorCount);
        if (threads > 1 && width * height >= 131_072) Parallel.For(0, height, new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = threads }, Row);
        else for (int y = 0; y < height; y++) Row(y);
        void Row(int y)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var v = Tap(y, height, frame.Height);
            var first = frame.Pixels.Slice(v.First * frame.RowBytes, frame.Width * 4);
            var second = frame.Pixels.Slice(v.Second * frame.RowBytes, frame.Width * 4);
            var destination = result.Buffer.Span.Slice(y * width * 3, width * 3);
            for (int x = 0; x < width; x++)
            {
                var u = columns[x];
                // Reading BGRA as a little-endian word puts blue in bits 0-7, green in bits 8-15
                // and red in bits 16-23, which the shifts below select.
                var a = BinaryPrimitives.ReadUInt32LittleEndian(first[(u.First * 4)..]);
                var b = BinaryPrimitives.ReadUInt32LittleEndian(first[(u.Second * 4)..]);
                var c = BinaryPrimitives.ReadUInt32LittleEndian(second[(u.First * 4)..]);
                var d = BinaryPrimitives.ReadUInt32LittleEndian(second[(u.Second * 4)..]);
                float Channel(int shift)
                {
                    var top = (a >> shift & 255) * u.LowerWeight + (b >> shift & 255) * u.Fraction;
                    var bottom = (c >> shift & 255) * u.LowerWeight + (d >> shift & 255) * u.Fraction;
                    // Blends horizontally first, then vertically, and rounds to the nearest whole
                    // value.
                    return (float)Math.Round(top * v.LowerWeight + bottom * v.Fraction);
                }
                int output = x * 3; destination[output] = Channel(16); destination[output + 1] = Channel(8); destination[output + 2] = Channel(0);
            }
        }
        return result;
    }
    /// <summary>
    /// LowerWeight is 1 - Fraction, and Second is clamped to the last source pixel.
    /// </summary>
    private readonly record struct ResizeTap(int First, int Second, double Fraction, double LowerWeight);
    /// <summary>
    /// Aligns pixel centres and clamps to the source range. Upscaling 480 rows to 768, row 0 gives
    /// -0.1875, which clamps to 0 with weights 1 and 0. Row 1 gives 1.5*480/768 - 0.5 = 0.4375, so
    /// it uses source rows 0 and 1 with fraction 0.4375.
    /// </summary>
    private static ResizeTap Tap(int index, int count, int source)
    {
        var coordinate = Math.Clamp((index + .5) * source / count - .5, 0.0, source - 1);
        int lower = (int)coordinate; var fraction = coordinate - lower;
        return new(lower, Math.Min(lower + 1, source - 1), fraction, 1 - fraction);
    }
    /// <summary>
    /// A model fault already captured while draining pending work, which exit then tolerates on
    /// disposal; this segmenter's work never leaves one pending, so it stays null.
    /// </summary>
    public Exception? ReusabilityDrainPendingException { get; }
    /// <summary>
    /// Only the first call proceeds. It waits for the worker slot so a running Select finishes,
    /// then frees both sessions and empties the embedding cache.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        await worker.WaitAsync().ConfigureAwait(false); // Never race cancelled ORT work or free sessions.
        try { decoder.Dispose(); encoder.Dispose(); embeddings.Clear(); cacheOrder.Clear(); }
        finally { worker.Release(); }
    }
}
