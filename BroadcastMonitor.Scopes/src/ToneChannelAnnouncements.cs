/*
 * Loads the Left and Right announcement clips from embedded mono 48 kHz WAV resources once, on
 * first Load, and returns them peak-normalized. Any other format or a missing resource throws
 * InvalidDataException.
 */
using NAudio.Wave;

namespace BroadcastMonitor.Scopes;

internal sealed record ToneChannelAnnouncements(float[] Left, float[] Right)
{
    private static readonly Lazy<ToneChannelAnnouncements> Bundled = new(() =>
        new(ReadClip("Left"), ReadClip("Right")));

    internal static ToneChannelAnnouncements Load()
        => Bundled.Value;

    private static float[] ReadClip(string name)
    {
        using var resource = typeof(ToneChannelAnnouncements).Assembly
            .GetManifestResourceStream("BroadcastMonitor.ToneGenerator." + name + ".wav")
            ?? throw new System.IO.InvalidDataException(
                $"Missing {name} Channel announcement.");
        using var reader = new NAudio.Wave.WaveFileReader(resource);
        if (reader.WaveFormat.SampleRate != 48_000 || reader.WaveFormat.Channels != 1)
            throw new System.IO.InvalidDataException(
                $"Unexpected audio format for the {name} Channel announcement.");

        var provider = reader.ToSampleProvider();
        // Frame count is byte length divided by BlockAlign, which for mono is one float per frame.
        var samples = new float[checked((int)(reader.Length / reader.WaveFormat.BlockAlign))];
        var offset = 0;
        int count;
        // Reads until the buffer is full or the provider returns nothing more.
        while (offset < samples.Length &&
               (count = provider.Read(samples.AsSpan(offset))) > 0)
            offset += count;

        var peak = samples.Length == 0 ? 0f : samples.Max(value => Math.Abs(value));
        // A short read or an all-silent clip is rejected, which also keeps the division below from
        // using a zero peak.
        if (offset != samples.Length || peak <= 0)
            throw new System.IO.InvalidDataException(
                $"Empty or incomplete {name} Channel announcement.");
        // Scales so the loudest sample has magnitude 1; with a peak of 0.5 every sample doubles.
        for (var index = 0; index < samples.Length; index++)
            samples[index] /= peak;
        return samples;
    }
}
