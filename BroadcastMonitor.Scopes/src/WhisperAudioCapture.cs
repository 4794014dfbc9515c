/*
 * Splits a stream of 16-bit little-endian PCM into speech phrases and writes them to a channel.
 * Each 100 ms read is classed as audible or silent by its RMS level. Audible blocks open or extend
 * a phrase buffer of up to four seconds, and trailing silence closes it. A closed phrase becomes a
 * SpeechAudioChunk carrying its source start time, a rising sequence number, the timeline version
 * and the channel. When the loop ends, the writer is completed, with the exception if one was
 * thrown.
 */
#pragma warning disable GCS1404
using System.Buffers.Binary;
using System.Threading.Channels;

namespace BroadcastMonitor.Scopes;

internal static class WhisperAudioCapture
{
    /// <summary>
    /// Phrase buffer capacity is four seconds of samples, and a phrase that fills it is flushed
    /// even in the middle of speech.
    /// </summary>
    internal const int MaximumChunkSamples = SpeechAudioStream.SampleRate * 4;

    internal static async Task RunAsync(SpeechAudioStream stream, ChannelWriter<SpeechAudioChunk> writer, CancellationToken cancellation)
    {
        Exception? failure = null;
        try
        {
            // Holds 100 ms of 16-bit samples: if SampleRate were 16000, this is 1600 samples, or
            // 3200 bytes.
            var pcm = new byte[100 * SpeechAudioStream.SampleRate / 1000 * sizeof(short)];
            var phrase = new float[MaximumChunkSamples];
            var phraseCount = 0;
            var phrasePending = 0;
            var phraseSpeech = 0;
            var sequence = 0L;
            var timelineVersion = -1L;
            TimeSpan phraseStart = TimeSpan.Zero;
            while (!cancellation.IsCancellationRequested)
            {
                var read = stream.Read(pcm, 0, pcm.Length);
                if (read == 0) break;
                // A changed timeline version discards the partial phrase, so samples from before
                // and after the change are never joined.
                if (timelineVersion != stream.ReadTimelineVersion)
                {
                    phraseCount = phrasePending = phraseSpeech = 0;
                    timelineVersion = stream.ReadTimelineVersion;
                }
                var count = read / sizeof(short);
                double energy = 0;
                for (var i = 0; i < read; i += sizeof(short))
                {
                    var value = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i, sizeof(short))) / 32768.0;
                    energy += value * value;
                }
                // RMS of the whole block on a -1 to 1 scale, tested against a fixed audibility
                // threshold of 0.003.
                var audible = Math.Sqrt(energy / count) >= 0.003;
                // Silence only extends a phrase's tail and never starts a phrase.
                if (phraseCount == 0 && !audible) continue;
                var consumed = 0;
                while (consumed < count)
                {
                    // A phrase that starts partway through the block gets its start time offset by
                    // the samples already consumed.
                    if (phraseCount == 0) phraseStart = stream.ReadSourceTime + TimeSpan.FromSeconds(consumed / (double)SpeechAudioStream.SampleRate);
                    var retained = Math.Min(count - consumed, phrase.Length - phraseCount);
                    for (var i = 0; i < retained; i++)
                        phrase[phraseCount++] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan((consumed + i) * sizeof(short), sizeof(short))) / 32768f;
                    consumed += retained;
                    if (audible) { phrasePending = 0; phraseSpeech += retained; }
                    else phrasePending += retained;
                    // Flushes after 0.4 s of trailing silence (SampleRate*2/5 samples) or when the
                    // buffer is full.
                    if (phrasePending >= SpeechAudioStream.SampleRate * 2 / 5 || phraseCount >= phrase.Length)
                    {
                        // Phrases with under 0.2 s of audible samples are dropped instead of
                        // written.
                        if (phraseSpeech >= SpeechAudioStream.SampleRate / 5)
                            await writer.WriteAsync(new(phrase[..phraseCount], phraseStart, ++sequence, timelineVersion, stream.ReadChannel), cancellation).ConfigureAwait(false);
                        phraseCount = phrasePending = phraseSpeech = 0;
                        // After a silent flush, the rest of the block is dropped, while an audible
                        // block keeps filling a new phrase from its remaining samples.
                        if (!audible) break;
                    }
                }
            }
        }
        catch (Exception exception) { failure = exception; }
        finally { writer.TryComplete(failure); }
    }
}
