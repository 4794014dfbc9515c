/*
 * Lists active capture endpoints, picks the one whose name shares the most words with a camera,
 * and records from a chosen endpoint. WasapiAudioCapture validates the device format when it is
 * built. On each DataAvailable callback it converts the interleaved bytes to finite doubles and
 * hands them to the publish callback as an AudioPacket. Dispose detaches the handler, and the
 * disposed flag makes any late callback return early.
 */
using System.Buffers.Binary;
using BroadcastMonitor.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BroadcastMonitor.CommonInputs;

internal sealed record AudioCaptureDevice(string Id, string Name, bool IsDefault = false);

internal static class AudioCaptureDeviceDiscovery
{
    /// <summary>Current, activated capture receptacles; unplugged and disabled devices are excluded deliberately.</summary>
    public static IReadOnlyList<AudioCaptureDevice> GetActiveDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            try
            {
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                defaultId = device.ID;
            }
            catch { }
            var devices = new List<AudioCaptureDevice>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                using (device) devices.Add(new AudioCaptureDevice(device.ID, device.FriendlyName,
                    string.Equals(device.ID, defaultId, StringComparison.OrdinalIgnoreCase)));
            return devices;
        }
        catch { return []; }
    }
    /// <summary>The endpoint whose name has the greatest total length of words shared with the video device; ties are rejected.</summary>
    public static AudioCaptureDevice? Match(string cameraName, IReadOnlyList<AudioCaptureDevice> devices)
    {
        if (devices.Count == 0) return null;
        var cameraWords = Words(cameraName);
        // Only a positive score can win, and a later higher score clears an earlier tie. For
        // example, camera "Studio Cam-2 HD" gives the words {studio, cam}, so "Studio Mic" scores
        // 6. A second "Studio Desk" also scoring 6 makes the result null.
        AudioCaptureDevice? best = null; var score = 0; var tie = false;
        foreach (var device in devices)
        {
            var candidate = cameraWords.Intersect(Words(device.Name)).Sum(word => word.Length);
            if (candidate > score) { best = device; score = candidate; tie = false; }
            else if (candidate > 0 && candidate == score) tie = true;
        }
        return tie ? null : best;
    }
    /// <summary>
    /// Words of two characters or fewer and generic hardware terms are dropped so they cannot
    /// create matches.
    /// </summary>
    private static HashSet<string> Words(string value) => value.ToLowerInvariant()
        .Split([' ', '\t', '-', '_', '(', ')', '[', ']', '.', ','], StringSplitOptions.RemoveEmptyEntries)
        .Where(word => word.Length > 2 && word is not ("audio" or "input" or "camera" or "device" or "microphone" or "digital" or "capture" or "virtual" or "usb" or "soundcard"))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}

/// <summary>WASAPI delivers float/PCM interleaved chunks; capture owns every copied sample before publishing.</summary>
internal sealed class WasapiAudioCapture : IDisposable
{
    private readonly MMDeviceEnumerator enumerator; private readonly MMDevice device;
    private readonly WasapiRecorder capture; private readonly Action<AudioPacket> publish;
    private bool disposed;
    public WasapiAudioCapture(string deviceId, Action<AudioPacket> publish)
    {
        this.publish = publish;
        // If any step fails, the parts already created are disposed in reverse order and the
        // exception is rethrown. Fields not yet assigned are still null, hence the
        // null-conditional calls.
        try
        {
            enumerator = new(); device = enumerator.GetDevice(deviceId);
            capture = new WasapiRecorderBuilder().WithDevice(device).WithPollingSync().Build();
            Validate(capture.WaveFormat);
            capture.DataAvailable += DataAvailable;
        }
        catch { capture?.Dispose(); device?.Dispose(); enumerator?.Dispose(); throw; }
    }
    public WaveFormat Format => capture.WaveFormat;
    public void Start() => capture.StartRecording();
    private void DataAvailable(ReadOnlySpan<byte> bytes, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (disposed) return;
        // Conversion and publish exceptions are swallowed, so a bad chunk never escapes into the
        // capture callback.
        try { if (Copy(bytes, capture.WaveFormat) is { } packet) publish(packet); } catch { }
    }
    internal static AudioPacket? Copy(ReadOnlySpan<byte> bytes, WaveFormat format)
    {
        Validate(format);
        // A trailing partial frame is dropped. With 16-bit stereo, BlockAlign is 4, so 1030 bytes
        // keep 1028 and give 514 samples; less than one frame returns null.
        var rawLength = bytes.Length - bytes.Length % format.BlockAlign; if (rawLength == 0) return null;
        var bytesPerSample = format.BitsPerSample / 8;
        var samples = new double[rawLength / bytesPerSample];
        var isFloat = IsFloatingPoint(format);
        for (int sample = 0; sample < samples.Length; sample++)
        {
            var value = bytes.Slice(sample * bytesPerSample, bytesPerSample);
            samples[sample] = isFloat ? ReadFloat(value) : ReadPcm(value, format.BitsPerSample);
            if (!double.IsFinite(samples[sample])) samples[sample] = 0;
        }
        // The last argument is the largest value the format can produce: 1 for float, and for
        // 16-bit PCM 1 − 2^−15 = 32767/32768.
        return AudioPacket.FromOwnedSamples(samples, format.Channels, format.SampleRate, 0, null, isFloat ? 1 : 1 - Math.Pow(2, 1 - format.BitsPerSample));
    }
    private static bool IsFloatingPoint(WaveFormat format)
        => format.Encoding == WaveFormatEncoding.IeeeFloat || format is WaveFormatExtensible { SubFormat: var subtype } && subtype == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
    private static double ReadFloat(ReadOnlySpan<byte> sample)
        => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(sample));
    /// <summary>
    /// 8-bit PCM is unsigned around 128. For 24-bit, shifting left then arithmetically right by 8
    /// sign-extends, so bytes FF FF FF become −1/8388608.
    /// </summary>
    private static double ReadPcm(ReadOnlySpan<byte> sample, int bits) => bits switch
    {
        8 => (sample[0] - 128) / 128.0,
        16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768.0,
        24 => ((sample[0] | sample[1] << 8 | sample[2] << 16) << 8 >> 8) / 8388608.0,
        32 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648.0,
        _ => throw new NotSupportedException($"{bits}-bit PCM capture is not supported.")
    };
    private static void Validate(WaveFormat format)
    {
        // Allows 1 to 64 channels at 8 to 384 kHz, float only at 32 bits, and PCM at 8, 16, 24 or
        // 32 bits. Copy relies on these whole-byte sample sizes.
        if (format.Channels is < 1 or > 64 || format.SampleRate is < 8000 or > 384000)
            throw new NotSupportedException($"The capture format {format} is not supported.");
        bool pcm = format.Encoding == WaveFormatEncoding.Pcm || format is WaveFormatExtensible { SubFormat: var subtype } && subtype == AudioMediaSubtypes.MEDIASUBTYPE_PCM;
        if (!IsFloatingPoint(format) && !pcm) throw new NotSupportedException($"The capture encoding {format.Encoding} is not supported.");
        if ((IsFloatingPoint(format) && format.BitsPerSample != 32) || (pcm && format.BitsPerSample is not (8 or 16 or 24 or 32)))
            throw new NotSupportedException($"The capture sample format {format} is not supported.");
    }
    public void Dispose()
    {
        // Repeated calls return early. The handler is removed before stopping, stop errors are
        // ignored, and objects are disposed in reverse order of creation.
        if (disposed) return; disposed = true;
        capture.DataAvailable -= DataAvailable;
        try { capture.StopRecording(); } catch { }
        capture.Dispose(); device.Dispose(); enumerator.Dispose();
    }
}
