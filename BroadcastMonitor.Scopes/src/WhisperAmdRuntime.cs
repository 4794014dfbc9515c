/*
 * Runs Whisper speech recognition through a native AMD VitisAI library loaded at run time and
 * turns its output into captions with per-token detail. The constructor loads the library, binds
 * its exports and opens a model context. Transcribe runs one audio chunk and reads segments and
 * tokens back by index. Dispose closes the context before unloading the library. The runtime
 * directory comes from an environment variable, and it counts as available only when the path is
 * fully qualified and both native libraries are present in it.
 */
using BroadcastMonitor.Core;
using System.IO;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Scopes;

internal sealed class WhisperAmdRuntime : IDisposable
{
    internal const string DirectoryVariable = "BROADCASTMONITOR_WHISPER_AMD_RUNTIME";
    private const string Library = "broadcastmonitor-whisper-amd.dll";
    private readonly IntPtr library;
    private readonly Close close;
    private readonly Run run;
    private readonly Language language;
    private readonly ReadSegment readSegment;
    private readonly ReadToken readToken;
    private readonly IntPtr context;

    internal static string? ConfiguredDirectory =>
        Environment.GetEnvironmentVariable(DirectoryVariable) is { Length: > 0 } value ? value : null;

    internal static bool IsAvailable(string directory) =>
        Path.IsPathFullyQualified(directory) && File.Exists(Path.Combine(directory, Library)) && File.Exists(Path.Combine(directory, "flexmlrt.dll"));

    /// <summary>
    /// Drops the model's extension and appends the encoder suffix, so "model.bin" becomes
    /// "model-encoder-vitisai.rai".
    /// </summary>
    internal static string EncoderFor(string model) => Path.ChangeExtension(model, null) + "-encoder-vitisai.rai";

    internal WhisperAmdRuntime(string directory, string model)
    {
        // Dependencies of the library are searched for in its own directory, so native files
        // placed beside it can be found.
        library = NativeLibrary.Load(Path.Combine(directory, Library), typeof(WhisperAmdRuntime).Assembly, DllImportSearchPath.UseDllDirectoryForDependencies);
        try
        {
            close = Export<Close>("bm_whisper_close");
            run = Export<Run>("bm_whisper_run");
            language = Export<Language>("bm_whisper_language");
            readSegment = Export<ReadSegment>("bm_whisper_segment");
            readToken = Export<ReadToken>("bm_whisper_token");
            context = Export<Open>("bm_whisper_open")(model);
            if (context == 0) throw new IOException("AMD VitisAI could not initialize the Whisper encoder.");
        }
        catch
        {
            // A missing export or a failed open unloads the library before rethrowing, because
            // Dispose never runs on an object whose constructor threw.
            NativeLibrary.Free(library);
            throw;
        }
    }

    internal WhisperNpuWorker.Caption[] Transcribe(float[] samples, int channel, TimeSpan chunkStart, string requestedLanguage, string model)
    {
        // The native call returns the number of segments: a negative value means failure, and zero
        // yields no captions.
        var count = run(context, samples, samples.Length, requestedLanguage, SourceTranscription.WhisperThreadCount);
        if (count < 0) throw new IOException("AMD VitisAI Whisper inference failed.");
        if (count == 0) return [];
        var detected = Marshal.PtrToStringUTF8(language(context));
        var captions = new WhisperNpuWorker.Caption[count];
        for (var segment = 0; segment < captions.Length; segment++)
        {
            readSegment(context, segment, out var native);
            var tokens = new SpeechTranscriptionToken[native.TokenCount];
            for (var index = 0; index < tokens.Length; index++)
            {
                readToken(context, segment, index, out var token);
                tokens[index] = new(token.Id, token.TimestampId, Marshal.PtrToStringUTF8(token.Text),
                    Finite(token.Probability), Finite(token.LogProbability),
                    Finite(token.TimestampProbability), Finite(token.TimestampProbabilitySum),
                    token.Start, token.End, token.Dtw, Finite(token.VoiceLength));
            }
            // OfType<float> keeps only finite token probabilities, so the average, minimum and
            // maximum become null when none remain.
            var certainty = tokens.Select(token => token.Probability).OfType<float>().ToArray();
            // Native segment times count 10 ms units from the chunk start, so a Start of 150 falls
            // 1.5 s into the chunk.
            var start = chunkStart + TimeSpan.FromMilliseconds(native.Start * 10.0);
            var end = chunkStart + TimeSpan.FromMilliseconds(native.End * 10.0);
            var metadata = new SpeechTranscriptionMetadata("small", channel + 1, requestedLanguage,
                detected, start, end, chunkStart,
                certainty.Length == 0 ? null : certainty.Average(), certainty.Length == 0 ? null : certainty.Min(),
                certainty.Length == 0 ? null : certainty.Max(), Finite(native.NoSpeechProbability), tokens, model);
            // A null text pointer becomes an empty caption string.
            captions[segment] = new(Marshal.PtrToStringUTF8(native.Text) ?? "", metadata);
        }
        return captions;
    }

    public void Dispose()
    {
        // The context is closed before the library is freed, because close is code inside that
        // library.
        close(context);
        NativeLibrary.Free(library);
    }

    private T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    /// <summary>
    /// NaN and infinities become null, so they never enter the averages or the metadata.
    /// </summary>
    private static float? Finite(float value) => float.IsFinite(value) ? value : null;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Close(IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Language(IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Open([MarshalAs(UnmanagedType.LPUTF8Str)] string model);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ReadSegment(IntPtr context, int index, out Segment segment);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ReadToken(IntPtr context, int segment, int index, out Token token);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Run(IntPtr context, [In] float[] samples, int count, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int threads);

    /// <summary>
    /// Fields use the default sequential layout and must keep the native struct's order; reordering
    /// or retyping them corrupts every segment read.
    /// </summary>
    private struct Segment
    {
        internal IntPtr Text;
        internal long Start;
        internal long End;
        internal int TokenCount;
        internal float NoSpeechProbability;
    }

    private struct Token
    {
        internal IntPtr Text;
        internal long Start;
        internal long End;
        internal long Dtw;
        internal int Id;
        internal int TimestampId;
        internal float Probability;
        internal float LogProbability;
        internal float TimestampProbability;
        internal float TimestampProbabilitySum;
        internal float VoiceLength;
    }
}
