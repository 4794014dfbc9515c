using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using NAudio.MediaFoundation;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

internal sealed partial class MediaFoundationCamera
{
    private static readonly Guid SourceReaderId = new("70ae66f2-c809-4e4f-8915-bdcb406b7993");
    private const int ReadSampleSlot = 9, GetNativeTypeSlot = 5, GetCurrentTypeSlot = 6, SetCurrentTypeSlot = 7;
    private const int SetNativeTypeSlot = 13, GetUInt32Slot = 7, GetUInt64Slot = 8, GetGuidSlot = 10;
    private const int GetAllocatedStringSlot = 13, SetUInt32Slot = 21, SetGuidSlot = 24, SetStringSlot = 25, SetUnknownSlot = 27;
    private const int ConvertToContiguousBufferSlot = 41, LockSlot = 3, UnlockSlot = 4, Lock2DSlot = 3, Unlock2DSlot = 4;

    /// <summary>
    /// Opens the camera by its symbolic link. A capturing camera reads asynchronously through a
    /// callback, with the reader's converter enabled; a listing-only camera needs neither.
    /// </summary>
    internal MediaFoundationCamera(string link, bool capture)
    {
        MediaFoundationApi.Startup();
        nint attributes = CreateDeviceAttributes(), source = 0, readerAttributes = 0, unknown = 0;
        try
        {
            SetString(attributes, SymbolicLink, link);
            Check(MFCreateDeviceSource(attributes, out source));
            Check(MFCreateAttributes(out readerAttributes, 2));
            if (capture)
            {
                callback = new ReaderCallback();
                unknown = new StrategyBasedComWrappers().GetOrCreateComInterfaceForObject(callback, CreateComInterfaceFlags.None);
                Check(Call(readerAttributes, SetUnknownSlot, AsyncCallback, unknown));
                Check(SetUInt32(readerAttributes, VideoProcessing, 1));
            }
            Check(MFCreateSourceReaderFromMediaSource(source, readerAttributes, out reader));
            if (capture) RefreshFormat();
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            Release(unknown);
            Release(readerAttributes);
            Release(source);
            Release(attributes);
        }
    }

    /// <summary>Native type number <paramref name="index"/>; false once the camera has no more.</summary>
    private unsafe bool TryNativeType(int index, out nint type)
    {
        nint value;
        int result = ((delegate* unmanaged[Stdcall]<nint, int, int, nint*, int>)Method(reader, GetNativeTypeSlot))(reader, VideoStream, index, &value);
        type = value;
        if (result == NoMoreTypes) return false;
        Check(result);
        return true;
    }

    /// <summary>Selects the device's own format through the reader's extended interface.</summary>
    private unsafe void SetNativeType(nint type)
    {
        Guid id = SourceReaderEx;
        Check(Marshal.QueryInterface(reader, in id, out nint extended));
        try
        {
            int flags;
            Check(((delegate* unmanaged[Stdcall]<nint, int, nint, int*, int>)Method(extended, SetNativeTypeSlot))(extended, VideoStream, type, &flags));
        }
        finally { Release(extended); }
    }

    private unsafe void SetType(nint type) =>
        Check(((delegate* unmanaged[Stdcall]<nint, int, nint, nint, int>)Method(reader, SetCurrentTypeSlot))(reader, VideoStream, 0, type));

    /// <summary>Null when the attribute is missing.</summary>
    private static unsafe string? GetString(nint attributes, Guid key)
    {
        char* text;
        uint length;
        if (((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)Method(attributes, GetAllocatedStringSlot))(attributes, &key, &text, &length) < 0)
            return null;
        try { return new string(text, 0, (int)length); }
        finally { Marshal.FreeCoTaskMem((nint)text); }
    }

    private static unsafe void SetString(nint attributes, Guid key, string value)
    {
        fixed (char* text = value)
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, char*, int>)Method(attributes, SetStringSlot))(attributes, &key, text));
    }

    private static unsafe Guid GetGuid(nint attributes, Guid key)
    {
        Guid value;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Method(attributes, GetGuidSlot))(attributes, &key, &value));
        return value;
    }

    private static unsafe void SetGuid(nint attributes, Guid key, Guid value) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Method(attributes, SetGuidSlot))(attributes, &key, &value));

    /// <summary>Zero when the attribute is missing.</summary>
    private static unsafe ulong GetUInt64(nint attributes, Guid key)
    {
        ulong value;
        return ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Method(attributes, GetUInt64Slot))(attributes, &key, &value) < 0 ? 0 : value;
    }

    private static unsafe int SetUInt32(nint attributes, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Method(attributes, SetUInt32Slot))(attributes, &key, value);

    private static unsafe int Call(nint attributes, int slot, Guid key, nint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, nint, int>)Method(attributes, slot))(attributes, &key, value);

    /// <summary>
    /// Reads the delivered size, stride, layout and pixel aspect from the current output type, and
    /// the device format from the current native type.
    /// </summary>
    private unsafe void RefreshFormat()
    {
        nint type;
        Check(((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Method(reader, GetCurrentTypeSlot))(reader, VideoStream, &type));
        try
        {
            ulong size = GetUInt64(type, FrameSize);
            (width, height) = ((int)(size >> 32), (int)size);
            layout = Layout(GetGuid(type, MediaFoundationAttributes.MF_MT_SUBTYPE));
            rowBytes = layout switch
            {
                SampleLayout.Bgra => width * 4,
                SampleLayout.Bgr => width * 3,
                SampleLayout.V210 => (width + 47) / 48 * 128,
                _ => width * 2
            };
            uint pitch;
            Guid key = Stride;
            // The stride attribute is a signed value; without it the rows are tightly packed.
            stride = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Method(type, GetUInt32Slot))(type, &key, &pitch) < 0 ? rowBytes : (int)pitch;
            double aspect = Ratio(GetUInt64(type, AspectRatio));
            PixelAspectRatio = aspect > 0 ? aspect : 1;
        }
        finally { Release(type); }
        if (TryNativeType(CurrentNativeType, out nint native))
            try { NativeFormat = Describe(native); }
            finally { Release(native); }
    }

    /// <summary>Asks for the next sample; it arrives through the callback.</summary>
    private unsafe void RequestSample() =>
        Check(((delegate* unmanaged[Stdcall]<nint, int, int, int*, int*, long*, nint*, int>)Method(reader, ReadSampleSlot))(reader, VideoStream, 0, null, null, null, null));

    private unsafe bool CopySample(nint sample, Mat bgra) => WithPixels(sample, (data, pitch) => CopyRows((byte*)data, pitch, bgra));

    private unsafe BroadcastMonitor.Core.VideoFrame? CopyNativeSample(nint sample, long sequence, long started) =>
        WithPixels(sample, (data, pitch) => CopyNativeRows((byte*)data, pitch, sequence, started));

    /// <summary>
    /// Locks the sample's buffer, as a 2-D buffer when it is one so the real pitch is used, and
    /// hands its first row and pitch to the copy.
    /// </summary>
    private unsafe T WithPixels<T>(nint sample, Func<nint, int, T> copy)
    {
        nint buffer;
        Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(sample, ConvertToContiguousBufferSlot))(sample, &buffer));
        try
        {
            Guid id = Buffer2D;
            if (Marshal.QueryInterface(buffer, in id, out nint twoD) >= 0)
            {
                try
                {
                    byte* scanline;
                    int pitch;
                    Check(((delegate* unmanaged[Stdcall]<nint, byte**, int*, int>)Method(twoD, Lock2DSlot))(twoD, &scanline, &pitch));
                    try { return copy((nint)scanline, pitch); }
                    finally { ((delegate* unmanaged[Stdcall]<nint, int>)Method(twoD, Unlock2DSlot))(twoD); }
                }
                finally { Release(twoD); }
            }
            byte* data;
            Check(((delegate* unmanaged[Stdcall]<nint, byte**, int*, int*, int>)Method(buffer, LockSlot))(buffer, &data, null, null));
            // A negative default stride means the rows are stored bottom-up.
            try { return copy(stride < 0 ? (nint)(data + (nint)(-stride) * (height - 1)) : (nint)data, stride); }
            finally { ((delegate* unmanaged[Stdcall]<nint, int>)Method(buffer, UnlockSlot))(buffer); }
        }
        finally { Release(buffer); }
    }
}
