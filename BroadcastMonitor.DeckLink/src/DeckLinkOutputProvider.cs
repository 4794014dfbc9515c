/*
 * Lists DeckLink devices that can play video out, describing each with an identity and the display
 * modes it accepts as 8-bit BGRA, and opens one as a Sender for playout. Discover and Open both
 * number devices in iteration order and pass that ordinal to Identity, so a descriptor's DeviceId
 * leads Open back to the same device. It uses the persistent ID when there is one and the ordinal
 * otherwise. A Sender enables video, and optionally stereo audio, in its constructor. It then
 * pushes BGRA arrays, or V210 frames when the frame and device allow it, timing each copy and
 * display for diagnostics, until Dispose undoes the enables and releases its COM objects.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using DeckLinkAPI;

namespace BroadcastMonitor.DeckLink;

public sealed class DeckLinkOutputProvider : IVideoOutputProvider
{
    /// <summary>
    /// Every iterated device advances the index, even one without output support, so the index-N
    /// fallback matches the ordinal Open computes. A device is listed only if it has at least one
    /// supported mode, and each device is released in the finally whether or not it was listed.
    /// </summary>
    public IReadOnlyList<VideoOutputDescriptor> Discover()
    {
        var outputs = new List<VideoOutputDescriptor>();
        IDeckLinkIterator? iterator = null;
        // If creating or stepping the iterator fails with one of the two HRESULTs caught below,
        // the outputs gathered so far are returned instead of an exception; 0x80040154 is the code
        // DeckLinkRuntime reports as not installed.
        try
        {
            iterator = new CDeckLinkIteratorClass();
            var index = 0;
            while (true)
            {
                iterator.Next(out var device);
                if (device is null) break;
                try
                {
                    if (device is not IDeckLinkOutput output) continue;
                    device.GetDisplayName(out var name);
                    var modes = Modes(output);
                    if (modes.Count > 0) outputs.Add(new("decklink", Identity(device, index), name, modes, IsBusy(device)));
                }
                finally
                {
                    DeckLinkInputProvider.Release(device);
                    index++;
                }
            }
        }
        catch (COMException ex) when ((uint)ex.HResult is 0x80004002 or 0x80040154) { }
        finally
        {
            DeckLinkInputProvider.Release(iterator);
        }
        return outputs;
    }

    /// <summary>
    /// Status bit 0x2 marks the device busy outright. Otherwise an inactive duplex mode counts as
    /// busy, and bit 0x1 counts only when the device is not in full duplex. A device without these
    /// interfaces, or whose queries throw COMException, reports not busy.
    /// </summary>
    private static bool IsBusy(IDeckLink device)
    {
        try
        {
            if (device is not IDeckLinkStatus status) return false;
            status.GetInt(_BMDDeckLinkStatusID.bmdDeckLinkStatusBusy, out var busy);
            if ((busy & 0x2) != 0) return true;
            if (device is not IDeckLinkProfileAttributes attributes) return false;
            attributes.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkDuplex, out var duplex);
            if (duplex == (long)_BMDDuplexMode.bmdDuplexInactive) return true;
            return duplex != (long)_BMDDuplexMode.bmdDuplexFull && (busy & 0x1) != 0;
        }
        catch (COMException) { return false; }
    }
    /// <summary>
    /// A nonzero persistent ID becomes 16 hex digits, e.g. 0x1A2B gives 0000000000001A2B. A zero
    /// ID, missing attributes or a COMException fall back to the ordinal, e.g. index-3.
    /// </summary>
    private static string Identity(IDeckLink device, int ordinal)
    {
        try
        {
            if (device is IDeckLinkProfileAttributes attributes)
            {
                attributes.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkPersistentID, out var persistent);
                if (persistent != 0) return persistent.ToString("X16", CultureInfo.InvariantCulture);
            }
        }
        catch (COMException) { }
        return $"index-{ordinal}";
    }
    /// <summary>
    /// Keeps only display modes the output accepts as 8-bit BGRA without conversion. The mode Id is
    /// the integer display-mode value as invariant text, which Sender parses back to choose the
    /// mode to enable.
    /// </summary>
    private static List<VideoMode> Modes(IDeckLinkOutput output)
    {
        var supported = 0;
        var actualMode = default(_BMDDisplayMode);
        output.GetDisplayModeIterator(out var iterator);
        var modes = new List<VideoMode>();
        try
        {
            while (true)
            {
                iterator.Next(out var mode);
                if (mode is null) break;
                try
                {
                    output.DoesSupportVideoMode(_BMDVideoConnection.bmdVideoConnectionUnspecified, mode.GetDisplayMode(), _BMDPixelFormat.bmdFormat8BitBGRA, _BMDVideoOutputConversionMode.bmdNoVideoOutputConversion, _BMDSupportedVideoModeFlags.bmdSupportedVideoModeDefault, ref actualMode, ref supported);
                    if (supported == 0) continue;
                    mode.GetName(out var name);
                    mode.GetFrameRate(out var duration, out var timescale);
                    modes.Add(new(((int)mode.GetDisplayMode()).ToString(CultureInfo.InvariantCulture), name, mode.GetWidth(), mode.GetHeight(), duration, timescale, ScanType(mode.GetFieldDominance())));
                }
                finally { DeckLinkInputProvider.Release(mode); }
            }
        }
        finally
        {
            DeckLinkInputProvider.Release(iterator);
        }
        return modes;
    }

    private static VideoScanType ScanType(_BMDFieldDominance fieldDominance) => fieldDominance switch
    {
        _BMDFieldDominance.bmdProgressiveFrame => VideoScanType.Progressive,
        _BMDFieldDominance.bmdProgressiveSegmentedFrame => VideoScanType.ProgressiveSegmentedFrame,
        _BMDFieldDominance.bmdLowerFieldFirst or _BMDFieldDominance.bmdUpperFieldFirst => VideoScanType.Interlaced,
        _ => VideoScanType.Unknown
    };
    /// <summary>
    /// Re-enumerates until Identity equals the descriptor's DeviceId, then requires the requested
    /// mode to still appear in Modes, compared with ==. Running off the end of the iterator throws.
    /// On success the device passes to the Sender, so the finally releases it only while success is
    /// false.
    /// </summary>
    public IVideoOutput Open(VideoOutputDescriptor destination, VideoMode mode, string name, bool audio)
    {
        var iterator = new CDeckLinkIteratorClass();
        try
        {
            var index = 0;
            while (true)
            {
                iterator.Next(out var device);
                if (device is null) throw new InvalidOperationException("The output device is no longer connected.");
                var success = false;
                try
                {
                    if (Identity(device, index) != destination.DeviceId || device is not IDeckLinkOutput output) continue;
                    if (!Modes(output).Any(candidate => candidate == mode)) throw new InvalidOperationException("The device no longer supports this output format.");
                    var sender = new Sender(device, output, mode, audio);
                    success = true;
                    return sender;
                }
                finally { if (!success) DeckLinkInputProvider.Release(device); index++; }
            }
        }
        finally
        {
            DeckLinkInputProvider.Release(iterator);
        }
    }

    /// <summary>
    /// Native output needs a V210 frame with a signal, Rec.709 SDR, square pixels, no source LUT
    /// and the mode's exact size, in a progressive mode. Its rows must hold the active V210 bytes
    /// and its buffer must cover RowBytes × Height; that product is taken in long so it cannot
    /// overflow int.
    /// </summary>
    internal static bool CanSendV210(VideoFrame frame, VideoMode mode) =>
        frame is { HasSignal: true, PixelFormat: VideoPixelFormat.V210, ColorSpace: VideoColorSpace.Rec709, TransferFunction: VideoTransferFunction.Sdr, PixelAspectRatio: 1d, SourceLut: null } &&
        mode.ScanType == VideoScanType.Progressive && frame.Width == mode.Width && frame.Height == mode.Height && frame.RowBytes >= V210ActiveRowBytes(frame.Width) &&
        (long)frame.RowBytes * frame.Height <= frame.Length;
    /// <summary>
    /// Returns the active bytes in one row.
    /// V210 packs six pixels into four 32-bit words.
    /// </summary>
    private static int V210ActiveRowBytes(int width) => checked(((width + 5) / 6) * 16);

    /// <summary>
    /// Copies row by row because the source RowBytes and the DeckLink stride can differ; only each
    /// row's active bytes are taken, so source padding is dropped. destination must span Height ×
    /// stride bytes.
    /// </summary>
    internal static void CopyV210(VideoFrame source, Span<byte> destination, int stride)
    {
        // V210 stores six 10-bit pixels in four 32-bit words.
        var activeRowBytes = V210ActiveRowBytes(source.Width);
        // The active byte count rounds the width up to whole six-pixel groups of 16 bytes: 1920
        // gives 320 × 16 = 5120 and 1280 gives 214 × 16 = 3424. Each destination row must fit that
        // many bytes.
        if (stride < activeRowBytes) throw new ArgumentException("The DeckLink frame stride is too small.");
        var pixels = source.Pixels;
        for (var y = 0; y < source.Height; y++)
        {
            var row = destination.Slice(y * stride, stride);
            pixels.Slice(y * source.RowBytes, activeRowBytes).CopyTo(row);
            // Keep unused stride bytes deterministic for a reusable DeckLink buffer.
            row[activeRowBytes..].Clear();
        }
    }

    /// <summary>
    /// Owns one enabled DeckLink output and the device it came from until Dispose.
    /// </summary>
    private sealed class Sender : IVideoOutput, IVideoOutputDiagnostics, INativeVideoOutput
    {
        /// <summary>
        /// These are Stopwatch ticks spent copying and waiting on display, added with Interlocked
        /// so SendStatistics can read them while sends run.
        /// </summary>
        private long copyTicks;
        private long displayTicks;
        /// <summary>
        /// This is set only after every enable succeeded, so a failed constructor leaves it null
        /// and Open releases the device instead.
        /// </summary>
        private IDeckLink? device;
        private readonly IDeckLinkOutput output;
        /// <summary>
        /// The BGRA frame is created in the constructor and reused by every SendVideo; nativeFrame
        /// is the 10-bit YUV frame created on the first SendNative.
        /// </summary>
        private IDeckLinkMutableVideoFrame? frame;
        private IDeckLinkMutableVideoFrame? nativeFrame;
        private readonly VideoMode mode;
        private readonly _BMDDisplayMode displayMode;
        private readonly int frameRowBytes;
        /// <summary>
        /// This stays null until CanSendNative first asks the device about 10-bit YUV in this mode,
        /// then caches the answer.
        /// </summary>
        private bool? supportsV210;
        /// <summary>
        /// These record which enables succeeded, so Dispose disables only those.
        /// </summary>
        private bool videoEnabled, audioEnabled;
        /// <summary>
        /// Exposes accumulated copy and DeckLink display costs.
        /// </summary>
        public VideoOutputSendStatistics SendStatistics => new(
            Interlocked.Read(in copyTicks) * 1000.0 / Stopwatch.Frequency,
            Interlocked.Read(in displayTicks) * 1000.0 / Stopwatch.Frequency);
        public Sender(IDeckLink device, IDeckLinkOutput output, VideoMode mode, bool audio)
        {
            this.output = output;
            this.mode = mode;
            // This reverses the Id formatting done in Modes.
            displayMode = (_BMDDisplayMode)long.Parse(mode.Id, CultureInfo.InvariantCulture);
            try
            {
                output.EnableVideoOutput(displayMode, _BMDVideoOutputFlags.bmdVideoOutputFlagDefault);
                videoEnabled = true;
                output.RowBytesForPixelFormat(_BMDPixelFormat.bmdFormat8BitBGRA, mode.Width, out var rowBytes);
                output.CreateVideoFrame(mode.Width, mode.Height, rowBytes, _BMDPixelFormat.bmdFormat8BitBGRA, _BMDFrameFlags.bmdFrameFlagDefault, out frame);
                // The frame's real row pitch may exceed Width × 4, and SendVideo picks its copy
                // path from it.
                frameRowBytes = frame.GetRowBytes();
                if (audio)
                {
                    output.EnableAudioOutput(_BMDAudioSampleRate.bmdAudioSampleRate48kHz, _BMDAudioSampleType.bmdAudioSampleType16bitInteger, 2, _BMDAudioOutputStreamType.bmdAudioOutputStreamContinuous);
                    audioEnabled = true;
                }
                this.device = device;
            }
            catch
            {
                // This undoes whatever was enabled before the failure and releases the frame;
                // device is still null at this point.
                Dispose();
                throw;
            }
        }
        public void SendVideo(byte[] bgra)
        {
            // The input must be tightly packed BGRA, e.g. 1920 × 1080 × 4 = 8,294,400 bytes.
            if (bgra.Length != checked(mode.Width * mode.Height * 4)) throw new ArgumentException("Incorrect output frame size.");
            var copyStarted = Stopwatch.GetTimestamp();
            var buffer = (IDeckLinkVideoBuffer)frame!;
            buffer.StartAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite);
            try
            {
                buffer.GetBytes(out nint baseAddress);
                // When the pitch equals Width × 4 the array goes over in one copy; otherwise each
                // row of Width × 4 bytes lands at its own frameRowBytes offset.
                if (frameRowBytes == mode.Width * 4) Marshal.Copy(bgra, 0, baseAddress, bgra.Length);
                else for (var row = 0; row < mode.Height; row++)
                        Marshal.Copy(bgra, row * mode.Width * 4, baseAddress + row * frameRowBytes, mode.Width * 4);
            }
            finally { buffer.EndAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite); }
            Interlocked.Add(ref copyTicks, Stopwatch.GetTimestamp() - copyStarted);
            Display(frame!);
        }
        public bool CanSendNative(VideoFrame source)
        {
            // The frame checks run first, so the device query happens only for eligible frames.
            if (!CanSendV210(source, mode)) return false;
            if (supportsV210 is null)
            {
                var supported = 0;
                var actualMode = default(_BMDDisplayMode);
                output.DoesSupportVideoMode(_BMDVideoConnection.bmdVideoConnectionUnspecified, displayMode,
                    _BMDPixelFormat.bmdFormat10BitYUV, _BMDVideoOutputConversionMode.bmdNoVideoOutputConversion,
                    _BMDSupportedVideoModeFlags.bmdSupportedVideoModeDefault, ref actualMode, ref supported);
                supportsV210 = supported != 0;
            }
            return supportsV210.GetValueOrDefault();
        }
        public unsafe void SendNative(VideoFrame source)
        {
            if (!CanSendNative(source)) throw new ArgumentException("The frame is incompatible with native DeckLink output.");
            if (nativeFrame is null)
            {
                output.RowBytesForPixelFormat(_BMDPixelFormat.bmdFormat10BitYUV, mode.Width, out var rowBytes);
                output.CreateVideoFrame(mode.Width, mode.Height, rowBytes, _BMDPixelFormat.bmdFormat10BitYUV, _BMDFrameFlags.bmdFrameFlagDefault, out nativeFrame);
            }
            var copyStarted = Stopwatch.GetTimestamp();
            // The stride comes from the created frame, and CopyV210 clears each row's bytes beyond
            // the active V210 data.
            var stride = nativeFrame.GetRowBytes();
            var buffer = (IDeckLinkVideoBuffer)nativeFrame!;
            buffer.StartAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite);
            try
            {
                buffer.GetBytes(out var baseAddress);
                CopyV210(source, new Span<byte>(baseAddress.ToPointer(), checked(stride * mode.Height)), stride);
            }
            finally
            {
                buffer.EndAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite);
            }
            Interlocked.Add(ref copyTicks, Stopwatch.GetTimestamp() - copyStarted);
            Display(nativeFrame);
        }

        /// <summary>
        /// Only the time spent inside DisplayVideoFrameSync is added to displayTicks, separate from
        /// the copy time.
        /// </summary>
        private void Display(IDeckLinkMutableVideoFrame videoFrame)
        {
            var displayStarted = Stopwatch.GetTimestamp();
            output.DisplayVideoFrameSync(videoFrame);
            Interlocked.Add(ref displayTicks, Stopwatch.GetTimestamp() - displayStarted);
        }

        public void SendAudio(float[] stereo48Khz)
        {
            if (!audioEnabled) return;
            // Scales floats to clamped 16-bit PCM: 0.5 gives 16384, because Math.Round takes
            // 16383.5 to the even value, and 1.5 clamps to 32767.
            var samples = Array.ConvertAll(stereo48Khz, sample => (short)Math.Clamp(Math.Round(sample * short.MaxValue), short.MinValue, short.MaxValue));
            // The array is pinned so the native write gets a fixed address.
            var pin = GCHandle.Alloc(samples, GCHandleType.Pinned);
            try
            {
                // Samples are interleaved left/right pairs, so 960 floats make 480 frames, and an
                // odd trailing sample is not counted.
                var sampleFrames = (uint)(samples.Length / 2);
                output.WriteAudioSamplesSync(pin.AddrOfPinnedObject(), sampleFrames, out var written);
                if (written != sampleFrames) throw new InvalidOperationException("The DeckLink output could not accept all audio samples.");
            }
            finally { pin.Free(); }
        }
        /// <summary>
        /// The nested finally blocks let each later step run even if disabling audio or video
        /// throws. The flags are cleared and the fields nulled, so a repeated Dispose skips the
        /// disable calls.
        /// </summary>
        public void Dispose()
        {
            try { if (audioEnabled) output.DisableAudioOutput(); }
            finally { audioEnabled = false; try { if (videoEnabled) output.DisableVideoOutput(); } finally { videoEnabled = false; DeckLinkInputProvider.Release(nativeFrame); nativeFrame = null; DeckLinkInputProvider.Release(frame); frame = null; DeckLinkInputProvider.Release(device); device = null; } }
        }
    }
}
