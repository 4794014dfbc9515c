/*
 * Abstracts the AJA device calls used here: port and mode queries and handle-based open, read,
 * write and close, with AjaFrame describing what a read returned.
 */
namespace BroadcastMonitor.Aja;

internal struct AjaFrame
{
    public AjaMode Mode;
    public uint VideoBytes;
    public uint AudioBytes;
    public uint AudioChannels;
    public uint Dropped;
}

internal interface IAjaApi
{
    AjaPort[] Ports();
    AjaMode[] Modes(ulong serial);
    nint Open(AjaPort port, int format, bool audio);
    int Read(nint handle, byte[] video, byte[] audio, out AjaFrame frame);
    void Write(nint handle, byte[] video, int[] audio);
    void Close(nint handle);
}
