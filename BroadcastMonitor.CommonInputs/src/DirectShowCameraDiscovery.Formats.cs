using System.Runtime.InteropServices;

namespace BroadcastMonitor.CommonInputs;

internal static partial class DirectShowCameraDiscovery
{
    private static readonly Guid StreamConfigId = new("C6E13340-30AC-11D0-A18C-00A0C9118956");
    private static readonly Guid VideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    private static readonly Guid VideoInfo2 = new("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
    private const int EnumPinsSlot = 10, NextPinSlot = 3, QueryDirectionSlot = 9, CapabilityCountSlot = 5, StreamCapsSlot = 6;

    /// <summary>
    /// Lists every format the camera's first configurable output pin advertises. The frame size and
    /// compression come from the format's bitmap header, the rate from its average frame time.
    /// </summary>
    private static unsafe void ReadFormats(int index, string? identity, List<CameraCaptureRequest> formats)
    {
        object filter = BindCameraFilter(index, identity);
        nint unknown = Marshal.GetIUnknownForObject(filter), pins = 0;
        try
        {
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(unknown, EnumPinsSlot))(unknown, &pins));
            nint pin;
            while (((delegate* unmanaged[Stdcall]<nint, int, nint*, int*, int>)Method(pins, NextPinSlot))(pins, 1, &pin, null) == 0)
            {
                try
                {
                    int direction;
                    Guid config = StreamConfigId;
                    // Only output pins (direction 1) that accept a stream configuration carry formats.
                    if (((delegate* unmanaged[Stdcall]<nint, int*, int>)Method(pin, QueryDirectionSlot))(pin, &direction) < 0 || direction != 1 ||
                        Marshal.QueryInterface(pin, in config, out nint streams) < 0) continue;
                    try { ReadCapabilities(streams, formats); }
                    finally { Marshal.Release(streams); }
                    return;
                }
                finally { Marshal.Release(pin); }
            }
        }
        finally
        {
            if (pins != 0) Marshal.Release(pins);
            Marshal.Release(unknown);
            Release(filter);
        }
    }

    private static unsafe void ReadCapabilities(nint streams, List<CameraCaptureRequest> formats)
    {
        int count, size;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, int*, int*, int>)Method(streams, CapabilityCountSlot))(streams, &count, &size));
        byte* capabilities = stackalloc byte[Math.Max(size, 128)];
        for (int capability = 0; capability < count; capability++)
        {
            MediaType* type;
            if (((delegate* unmanaged[Stdcall]<nint, int, MediaType**, byte*, int>)Method(streams, StreamCapsSlot))(streams, capability, &type, capabilities) < 0)
                continue;
            try
            {
                // VIDEOINFOHEADER keeps the average frame time at byte 40 and the bitmap header at
                // byte 48; VIDEOINFOHEADER2 moves the bitmap header to byte 72.
                int header = type->FormatType == VideoInfo ? 48 : type->FormatType == VideoInfo2 ? 72 : -1;
                if (header < 0 || type->Format == 0 || type->FormatSize < header + 20) continue;
                byte* format = (byte*)type->Format;
                long frameTime = *(long*)(format + 40);
                int width = *(int*)(format + header + 4), height = Math.Abs(*(int*)(format + header + 8));
                int compression = *(int*)(format + header + 16);
                // Uncompressed RGB has no FourCC; its subtype's first four bytes name it instead.
                int fourCC = compression is 0 or 3 ? BitConverter.ToInt32(type->SubType.ToByteArray()) : compression;
                if (width > 0 && height > 0)
                    formats.Add(new CameraCaptureRequest(width, height, frameTime > 0 ? Math.Round(10_000_000d / frameTime, 3) : 0, fourCC));
            }
            finally
            {
                Marshal.FreeCoTaskMem(type->Format);
                if (type->Unknown != 0) Marshal.Release(type->Unknown);
                Marshal.FreeCoTaskMem((nint)type);
            }
        }
    }

    private static unsafe nint Method(nint instance, int slot) => ((nint*)*(nint*)instance)[slot];
}
