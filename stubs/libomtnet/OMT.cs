// Stand-in for libomtnet (Open Media Transport for .NET), which no package registry serves.
// Only the members BroadcastMonitor calls are here. Senders and receivers meet inside this process:
// a receiver gets exactly the frames a sender of the same process sends (no network, no VMX
// compression), and discovery lists the senders of this process.
using System.Runtime.InteropServices;

namespace libomtnet;

[Flags]
public enum OMTFrameType { None = 0, Metadata = 1, Video = 2, Audio = 4 }

public enum OMTCodec { UYVY = 1, BGRA = 2, UYVA = 3, P216 = 4, PA16 = 5, FPA1 = 6 }

public enum OMTColorSpace { Undefined = 0, BT601 = 601, BT709 = 709 }

[Flags]
public enum OMTVideoFlags { None = 0, Interlaced = 1, Alpha = 2, PreMultiplied = 4 }

public enum OMTPreferredVideoFormat { UYVYorUYVAorP216orPA16 }

[Flags]
public enum OMTReceiveFlags { None = 0 }

public enum OMTQuality { High = 100 }

/// <summary>One video or audio frame. Data and FrameMetadata point at memory owned by the sender's caller
/// while sending, and by the receiver until its next Receive of the same type.</summary>
public struct OMTMediaFrame
{
    public OMTFrameType Type;
    public long Timestamp;
    public int Codec;
    public int Width, Height, Stride;
    public OMTVideoFlags Flags;
    public int FrameRateN, FrameRateD;
    public float AspectRatio;
    public OMTColorSpace ColorSpace;
    public int SampleRate, Channels, SamplesPerChannel;
    public IntPtr Data;
    public int DataLength;
    public IntPtr FrameMetadata;
    public int FrameMetadataLength;
}

public static class OMTLogging
{
    /// <summary>The stand-in writes no log; a null name keeps it off.</summary>
    public static void SetFilename(string? filename) => Filename = filename;
    internal static string? Filename { get; private set; }
}

/// <summary>Lists the senders of this process by their full name, "HOST (Name)".</summary>
public sealed class OMTDiscovery
{
    private static readonly OMTDiscovery Instance = new();
    public static OMTDiscovery GetInstance() => Instance;
    public string[] GetAddresses() => OMTSend.Names();
}

public sealed class OMTSend : IDisposable
{
    private static readonly Lock registry = new();
    private static readonly List<OMTSend> senders = [];
    private static int nextPort = 6400;
    private readonly List<OMTReceive> receivers = [];
    private bool disposed;

    internal string Name { get; }
    internal int Port { get; }

    public OMTSend(string name, OMTQuality quality)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = $"{Environment.MachineName.ToUpperInvariant()} ({name.Trim()})";
        lock (registry)
        {
            Port = nextPort++;
            senders.Add(this);
        }
    }

    /// <summary>Copies the frame to every connected receiver and returns the bytes sent.</summary>
    public int Send(OMTMediaFrame frame)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var copy = Copied.From(frame);
        OMTReceive[] targets;
        lock (receivers) targets = [.. receivers];
        foreach (var receiver in targets) receiver.Deliver(copy);
        return frame.DataLength;
    }

    internal static string[] Names() { lock (registry) return [.. senders.Select(sender => sender.Name)]; }

    /// <summary>Finds a sender by its full name, or by omt://host:port with a host of this machine.</summary>
    internal static OMTSend? Find(string address)
    {
        int port = -1;
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == "omt")
        {
            if (!uri.IsLoopback && !uri.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return null;
            port = uri.Port;
        }
        lock (registry) return senders.FirstOrDefault(sender => port >= 0 ? sender.Port == port : sender.Name == address);
    }

    internal void Attach(OMTReceive receiver) { lock (receivers) if (!disposed) receivers.Add(receiver); }
    internal void Detach(OMTReceive receiver) { lock (receivers) receivers.Remove(receiver); }

    public void Dispose()
    {
        lock (registry) senders.Remove(this);
        OMTReceive[] detached;
        lock (receivers) { disposed = true; detached = [.. receivers]; receivers.Clear(); }
        foreach (var receiver in detached) receiver.Disconnected(this);
    }
}

public sealed class OMTReceive : IDisposable
{
    private const int VideoQueue = 4, AudioQueue = 256;
    private readonly string address;
    private readonly OMTFrameType types;
    private readonly Queue<Copied> video = new(), audio = new();
    private readonly object sync = new();
    private OMTSend? sender;
    private byte[] videoData = [], audioData = [], metadata = [];
    private bool disposed;

    public OMTReceive(string address, OMTFrameType frameTypes, OMTPreferredVideoFormat format, OMTReceiveFlags flags)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        this.address = address;
        types = frameTypes;
        Connect();
    }

    /// <summary>Waits up to the timeout for a frame of one of the types; the frame's memory stays valid
    /// until the next Receive of that type.</summary>
    public bool Receive(OMTFrameType frameTypes, int millisecondsTimeout, ref OMTMediaFrame frame)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Connect();
        long deadline = Environment.TickCount64 + Math.Max(0, millisecondsTimeout);
        lock (sync)
        {
            while (true)
            {
                var queue = (frameTypes & OMTFrameType.Video) != 0 && video.Count > 0 ? video
                    : (frameTypes & OMTFrameType.Audio) != 0 && audio.Count > 0 ? audio : null;
                if (queue is not null)
                {
                    frame = Expose(queue.Dequeue());
                    return true;
                }
                long remaining = deadline - Environment.TickCount64;
                if (remaining <= 0 || disposed) return false;
                Monitor.Wait(sync, (int)remaining);
            }
        }
    }

    private void Connect()
    {
        if (Volatile.Read(ref sender) is not null) return;
        var found = OMTSend.Find(address);
        if (found is null || Interlocked.CompareExchange(ref sender, found, null) is not null) return;
        found.Attach(this);
    }

    internal void Deliver(Copied frame)
    {
        if ((frame.Frame.Type & types) == 0) return;
        lock (sync)
        {
            var queue = frame.Frame.Type == OMTFrameType.Video ? video : audio;
            // A slow receiver drops the oldest frames rather than growing without bound.
            if (queue.Count >= (queue == video ? VideoQueue : AudioQueue)) queue.Dequeue();
            queue.Enqueue(frame);
            Monitor.PulseAll(sync);
        }
    }

    internal void Disconnected(OMTSend from) => Interlocked.CompareExchange(ref sender, null, from);

    private unsafe OMTMediaFrame Expose(Copied copied)
    {
        ref byte[] data = ref copied.Frame.Type == OMTFrameType.Video ? ref videoData : ref audioData;
        if (data.Length < copied.Data.Length) data = GC.AllocateArray<byte>(copied.Data.Length, pinned: true);
        copied.Data.CopyTo(data, 0);
        if (metadata.Length < copied.Metadata.Length) metadata = GC.AllocateArray<byte>(copied.Metadata.Length, pinned: true);
        copied.Metadata.CopyTo(metadata, 0);
        var frame = copied.Frame;
        frame.Data = copied.Data.Length == 0 ? IntPtr.Zero : (IntPtr)Unsafe(data);
        frame.FrameMetadata = copied.Metadata.Length == 0 ? IntPtr.Zero : (IntPtr)Unsafe(metadata);
        return frame;

        static byte* Unsafe(byte[] pinned) => (byte*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(pinned));
    }

    public void Dispose()
    {
        var attached = Interlocked.Exchange(ref sender, null);
        attached?.Detach(this);
        lock (sync) { disposed = true; Monitor.PulseAll(sync); }
    }
}

/// <summary>A sent frame with its pixel or sample bytes and metadata copied out of the sender's memory.</summary>
internal sealed record Copied(OMTMediaFrame Frame, byte[] Data, byte[] Metadata)
{
    internal static Copied From(OMTMediaFrame frame)
    {
        byte[] data = frame.Data == IntPtr.Zero || frame.DataLength <= 0 ? [] : new byte[frame.DataLength];
        if (data.Length > 0) Marshal.Copy(frame.Data, data, 0, data.Length);
        byte[] metadata = frame.FrameMetadata == IntPtr.Zero || frame.FrameMetadataLength <= 0 ? [] : new byte[frame.FrameMetadataLength];
        if (metadata.Length > 0) Marshal.Copy(frame.FrameMetadata, metadata, 0, metadata.Length);
        return new(frame, data, metadata);
    }
}
