/*
 * Publishes video frames and optional interleaved stereo audio to a Zenvarex transport source, and
 * checks routing for loops. Discover lists a fixed "new" entry plus the configured outputs, and
 * each entry offers the same modes. Open validates a descriptor and mode, then returns a Sender
 * that owns one TransportSource and stamps every send with the transport clock. ZenvarexRouting
 * reduces input ids to source Guids so the transport can reject a cycle.
 */
using BroadcastMonitor.Core;

using System.Linq;
using System.Runtime.InteropServices;
using ZenvarexTransport = Zenvarex.Transport;

namespace BroadcastMonitor.Transport;

public sealed class ZenvarexOutputProvider : IVideoOutputProvider
{
    /// <summary>
    /// Fixed ids used both to declare tracks and to publish to them, so every Sender's tracks carry
    /// the same ids.
    /// </summary>
    public static readonly Guid VideoTrackId = Guid.Parse("aa1243fa-d606-4dca-a336-43352ce44ee5");
    public static readonly Guid AudioTrackId = Guid.Parse("e1b0c6f6-6fe4-444a-a54e-31ff2d7c4f31");
    public const string ProviderId = "zenvarex", NewDeviceId = "new";

    /// <summary>
    /// Three sizes times eight rates give 24 modes. The pair (30000, 1001) at 1920×1080 yields id
    /// "1920x1080:30000/1001" and label "1920 × 1080p · 29.97 fps", and the denominator is passed
    /// before the numerator.
    /// </summary>
    public static readonly IReadOnlyList<VideoMode> Modes = Array.AsReadOnly(new[] { (1280, 720), (1920, 1080), (3840, 2160) }
        .SelectMany(size => new[] { (24000L, 1001L), (24L, 1L), (25L, 1L), (30000L, 1001L), (30L, 1L), (50L, 1L), (60000L, 1001L), (60L, 1L) }
            .Select(rate => new VideoMode($"{size.Item1}x{size.Item2}:{rate.Item1}/{rate.Item2}", $"{size.Item1} × {size.Item2}p · {rate.Item1 / (double)rate.Item2:0.###} fps", size.Item1, size.Item2, rate.Item2, rate.Item1))).ToArray());

    private sealed class Sender : IVideoOutput, IDisposable, IVideoOutputSubscriptions, IVideoOutputDependencies
    {
        private readonly ZenvarexTransport.TransportSource source;
        private readonly long duration;
        public int ActiveVideoSubscriptions => source.VideoSubscriberCount;
        public void UpdateDependencies(IEnumerable<Guid> sourceIds) => source.UpdateDependencies(sourceIds);
        public Sender(Guid id, string name, VideoMode mode, bool audio)
        {
            // Each Sender gets its own clock and epoch ids, which its video and audio tracks
            // share.
            Guid clock = Guid.NewGuid(), epoch = Guid.NewGuid();
            var tracks = new List<ZenvarexTransport.TrackDescriptor> { new()
            {   TrackId = VideoTrackId, Kind = ZenvarexTransport.TrackKind.Video, Name = "Picture", ClockId = clock, ClockEpoch = epoch,
                Video = checked(ZenvarexTransport.VideoFormat.Bgra(mode.Width, mode.Height, (int)mode.TimeScale, (int)mode.FrameDuration)) with { Primaries = "rec709" }
            } };
            if (audio) tracks.Add(new() { TrackId = AudioTrackId, Kind = ZenvarexTransport.TrackKind.Audio, Name = "Audio", ClockId = clock, ClockEpoch = epoch, Audio = new() });
            source = new(
                id,
                name,
                "zenvarex.broadcast-monitor",
                "Broadcast Monitor",
                tracks
            );
            // This is the number of transport clock ticks per frame, rounded. At 25 fps it is
            // Frequency / 25.
            duration = (long)Math.Round(ZenvarexTransport.TransportClock.Frequency / mode.FramesPerSecond);
        }
        private void CheckHealth()
        {
            // Rethrows a failure recorded by the source's background work, so every later send
            // fails once publishing has broken.
            if (source.BackgroundError is { } error) throw new IOException("ZENVAREX Transport publisher failed.", error);
        }
        public void SendVideo(byte[] bgra)
        {
            CheckHealth();
            source.PublishVideo(VideoTrackId, bgra, ZenvarexTransport.TransportClock.Timestamp, duration);
        }
        public void SendAudio(float[] stereo48Khz)
        {
            CheckHealth();
            // Samples alternate left and right, so an odd count cannot form whole frames.
            if (stereo48Khz.Length % 2 != 0) throw new ArgumentException("Stereo samples must be paired.");
            long first = ZenvarexTransport.TransportClock.Timestamp;
            // 1920 floats are 960 stereo frames, which is 20 ms at 48 kHz. The last block may be
            // shorter, but it stays even because the total length is even.
            const int block = 1920;
            for (int offset = 0; offset < stereo48Khz.Length; offset += block)
            {
                int count = Math.Min(block, stereo48Khz.Length - offset);
                // Each block's time is derived from one start reading, so blocks stay evenly
                // spaced. For example, offset 1920 is 960 frames, which adds Frequency × 960 /
                // 48000 ticks, or 20 ms.
                source.PublishAudio(AudioTrackId, stereo48Khz.AsSpan(offset, count), first + (long)Math.Round(offset / 2.0 * ZenvarexTransport.TransportClock.Frequency / 48000));
            }
        }
        /// <summary>
        /// Blocks the caller until the source's asynchronous disposal completes.
        /// </summary>
        public void Dispose() => source.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// This delegate is invoked on every Discover call, so configuration changes appear without
    /// rebuilding the provider.
    /// </summary>
    private Func<IEnumerable<(string Id, string Name)>> configuredOutputs;

    public ZenvarexOutputProvider(Func<IEnumerable<(string, string)>> configured)
    {
        configuredOutputs = configured;
    }
    public static VideoOutputDescriptor Describe(string id, string name)
    {
        // Ids must be "zenvarex:" followed by a non-empty Guid; the device id becomes that Guid in "N"
        // form.
        if (!id.StartsWith("zenvarex:", StringComparison.Ordinal) || !Guid.TryParse(id[9..], out Guid value) || value == Guid.Empty) throw new ArgumentException("Invalid ZENVAREX output identity.");
        return new(ProviderId, value.ToString("N"), "ZENVAREX Transport · " + name, Modes);
    }
    public IReadOnlyList<VideoOutputDescriptor> Discover()
    {
        // The "new" entry's device id is not a Guid, so Open rejects it. A single invalid
        // configured id makes Describe throw, which fails the whole list.
        return [ new(ProviderId, NewDeviceId, "ZENVAREX Transport — create named output", Modes), .. configuredOutputs().Select(output => Describe(output.Id, output.Name)) ];
    }
    public IVideoOutput Open(VideoOutputDescriptor destination, VideoMode mode, string name, bool audio)
    {
        // The device id must parse to a non-empty Guid, and the mode must be one of Modes.
        if (destination.ProviderId != ProviderId || !Guid.TryParse(destination.DeviceId, out Guid id) || id == Guid.Empty || !Modes.Contains(mode))
        {
            throw new ArgumentException("Select a configured ZENVAREX Transport output and supported format.");
        }
        return new Sender(id, name, mode, audio);
    }
}

/// <summary>
/// SourceIds keeps non-null ids that start with "zenvarex:" and parses the text up to the first '/'
/// after that prefix. It drops empty or unparsable Guids, then returns the rest distinct and
/// sorted, so "zenvarex:&lt;guid&gt;/x" gives that guid.
/// </summary>
public static class ZenvarexRouting
{ public static Guid[] SourceIds(IEnumerable<string> inputIds) => inputIds.Where(id => id?.StartsWith("zenvarex:", StringComparison.Ordinal) ?? false).Select(id => Guid.TryParse(id[9..].Split('/')[0], out Guid value) ? value : Guid.Empty).Where(id => id != Guid.Empty).Distinct().Order().ToArray();
  /// <summary>
  /// Outputs that are not "zenvarex:" Guid ids are not checked for loops.
  /// </summary>
  public static void Validate(string outputId, IEnumerable<string> inputIds) { if (outputId?.StartsWith("zenvarex:", StringComparison.Ordinal) == true && Guid.TryParse(outputId[9..], out Guid output)) ZenvarexTransport.TransportRouting.EnsureNoCycle(output, SourceIds(inputIds)); } }
