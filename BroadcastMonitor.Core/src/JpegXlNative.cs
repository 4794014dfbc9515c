/*
 * Wraps the native JPEG XL codec to store single-channel 8- or 16-bit pixel planes losslessly and
 * to read them back with strict validation. Encode and Decode each check the runtime version, then
 * create a native codec object and a worker pool of up to four threads. Each drives its codec
 * through a status loop and destroys both objects in a finally block. Managed arrays handed to
 * native code by address are pinned for as long as the codec may touch them. The worker entry
 * point is resolved once and shared by every call. Decode accepts only one fixed event sequence
 * and rejects any header that differs from the layout Encode writes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
 
namespace BroadcastMonitor.Core;
 
internal static class JpegXlNative
{
	/// <summary>
	/// Upper bound of 512 MiB on encoded data: Encode stops once output would pass it, and Decode
	/// refuses larger input before creating any native object.
	/// </summary>
	internal const int MaximumEncodedBytes = 512 * 1024 * 1024;
	/// <summary>
	/// Every import uses the Cdecl convention and looks for the library only in the assembly
	/// directory and the system's safe directories.
	/// </summary>
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern uint JxlEncoderVersion();
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern uint JxlDecoderVersion();
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern nint JxlEncoderCreate(nint manager);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern void JxlEncoderDestroy(nint encoder);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern void JxlEncoderInitBasicInfo(out BasicInfo info);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlEncoderSetBasicInfo(nint encoder,
		ref BasicInfo info);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern void JxlColorEncodingSetToSRGB(out ColorEncoding color,
		int gray);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlEncoderSetColorEncoding(nint encoder,
		ref ColorEncoding color);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern nint JxlEncoderFrameSettingsCreate(nint encoder,
		nint source);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlEncoderSetFrameLossless(nint settings,
		int lossless);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlEncoderFrameSettingsSetOption(nint settings,
		int option,
		long value);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlEncoderAddImageFrame(nint settings,
		ref PixelFormat format,
		byte[] pixels,
		nuint length);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern void JxlEncoderCloseInput(nint encoder);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlEncoderProcessOutput(nint encoder,
		ref nint next,
		ref nuint available);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlEncoderSetParallelRunner(nint encoder,
		nint function,
		nint runner);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern nint JxlDecoderCreate(nint manager);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern void JxlDecoderDestroy(nint decoder);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlDecoderSetParallelRunner(nint decoder,
		nint function,
		nint runner);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlDecoderSubscribeEvents(nint decoder,
		int events);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlDecoderSetInput(nint decoder,
		nint input,
		nuint size);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern void JxlDecoderCloseInput(nint decoder);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlDecoderProcessInput(nint decoder);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlDecoderGetBasicInfo(nint decoder,
		out BasicInfo info);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlDecoderImageOutBufferSize(nint decoder,
		ref PixelFormat format,
		out nuint size);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern int JxlDecoderSetImageOutBuffer(nint decoder,
		ref PixelFormat format,
		nint buffer,
		nuint size);
	[DllImport("jxl", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern nuint JxlDecoderReleaseInput(nint decoder);
	[DllImport("jxl_threads", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern nint JxlThreadParallelRunnerCreate(nint manager,
		nuint threads);
	[DllImport("jxl_threads", CallingConvention = CallingConvention.Cdecl)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
	private static extern void JxlThreadParallelRunnerDestroy(nint runner);
	/// <summary>
	/// Address of the exported worker function, loaded from the threads library on first use and
	/// then reused by every call. It is passed together with a runner instance to the
	/// set-parallel-runner calls.
	/// </summary>
	private static readonly System.Lazy<nint> runnerFunction = new(static () =>
		System.Runtime.InteropServices.NativeLibrary.GetExport(
			System.Runtime.InteropServices.NativeLibrary.Load(
				"jxl_threads",
				typeof(JpegXlNative).Assembly,
				DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories),
			"JxlThreadParallelRunner"));
 
	/// <summary>
	/// Only the header fields this code reads or writes are declared, each at its native offset.
	/// Size reserves the full native extent, so the native init and get calls can write the whole
	/// structure.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 204)]
	private struct BasicInfo
	{
		[FieldOffset(4)]
		public uint Width;
		[FieldOffset(8)]
		public uint Height;
		[FieldOffset(12)]
		public uint Bits;
		[FieldOffset(16)]
		public uint ExponentBits;
		[FieldOffset(36)]
		public int OriginalProfile;
		[FieldOffset(40)]
		public int Preview;
		[FieldOffset(44)]
		public int Animation;
		[FieldOffset(48)]
		public int Orientation;
		[FieldOffset(52)]
		public uint ColorChannels;
		[FieldOffset(56)]
		public uint ExtraChannels;
		[FieldOffset(60)]
		public uint AlphaBits;
	}
 
	/// <summary>
	/// Declares only the leading color-space field. The fixed Size keeps room for everything the
	/// native setter fills in and the encoder reads back.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 104)]
	private struct ColorEncoding
	{
		[FieldOffset(0)]
		public int ColorSpace;
	}
 
	/// <summary>
	/// Sequential layout, passed by reference to the frame and image-buffer calls.
	/// </summary>
	private struct PixelFormat
	{
		public uint Channels;
		public int DataType;
		public int Endian;
		public nuint Align;
	}
 
	/// <summary>
	/// Describes one channel per sample. A depth of 8 selects one data type code and any other
	/// depth selects the other. Endian is fixed at 1 and Align at 0, so rows are tightly packed.
	/// </summary>
	private static PixelFormat Format(int bits)
	{
		return new PixelFormat
		{
			Channels = 1,
			DataType = bits == 8 ? 2 : 3,
			Endian = 1,
			Align = 0,
		};
	}
 
	/// <summary>
	/// Turns any nonzero codec status into an InvalidDataException, because zero means success for
	/// both the encoder and decoder status sets.
	/// </summary>
	private static void Check(int status)
	{
		if (status != 0) throw new InvalidDataException(
			"JPEG XL codec rejected the reference payload.");
	}

	/// <summary>
	/// Runs before any other native call, so a missing or mismatched library surfaces here as
	/// NotSupportedException rather than as a load failure in the middle of a codec loop.
	/// </summary>
	private static void RequireVersion()
	{
		try
		{
			// Both the encoder and the decoder must report 13000, the packed number the message
			// ties to version 0.13.0.
			if (JxlEncoderVersion() != 13000 ||
				JxlDecoderVersion() != 13000)
			{
				throw new NotSupportedException(
					"Reference archives require the bundled " +
					"JPEG XL 0.13.0 runtime.");
			}
		}
		catch(Exception exception) when(
			exception is DllNotFoundException
				or BadImageFormatException
				or EntryPointNotFoundException)
		{
			// Only load and entry-point failures are translated here; the version-mismatch
			// exception thrown above does not match the filter and passes through unchanged.
			throw new NotSupportedException(
				"The JPEG XL reference runtime is missing or incompatible. " +
				"Repair the application installation.",
				exception);
		}
	}
 
	/// <summary>
	/// Compresses one plane of width by height samples losslessly and returns the encoded bytes.
	/// The encoder and runner belong to this call and are destroyed on every exit, while the frame
	/// settings handle is not freed separately. Output is collected in 64 KiB pieces until the
	/// encoder reports success.
	/// </summary>
	internal static byte[] Encode(byte[] pixels,
		int width,
		int height,
		int bits)
	{
		RequireVersion();
		nint encoder = JxlEncoderCreate(0);
		nint runner = 0;
		if(encoder == 0)
			throw new OutOfMemoryException("Could not create JPEG XL encoder.");
		try
		{
			// The worker count is the smaller of 4 and the processor count, for example 2 on a
			// two-core machine.
			runner = JxlThreadParallelRunnerCreate(
				0,
				(nuint) Math.Min(4, Environment.ProcessorCount));
			if(runner == 0)
				throw new OutOfMemoryException("Could not create JPEG XL workers.");
			Check(JxlEncoderSetParallelRunner(
				encoder,
				runnerFunction.Value,
				runner));
			// Starting from native defaults leaves the undeclared header fields at the library's
			// values. Only size, depth, one color channel and the profile flag are overridden.
			JxlEncoderInitBasicInfo(out BasicInfo info);
			info.Width = (uint) width;
			info.Height = (uint) height;
			info.Bits = (uint) bits;
			info.ColorChannels = 1;
			// Decode rejects any header where this flag is not 1, so the two methods must keep the
			// same value.
			info.OriginalProfile = 1;
			Check(JxlEncoderSetBasicInfo(encoder, ref info));
			// Requests the gray variant of sRGB, which matches the single color channel set above.
			JxlColorEncodingSetToSRGB(out ColorEncoding color, 1);
			Check(JxlEncoderSetColorEncoding(encoder, ref color));
			nint settings = JxlEncoderFrameSettingsCreate(encoder, 0);
			if(settings == 0)
				throw new OutOfMemoryException("Could not create JPEG XL settings.");
			// Lossless mode, plus option 0 set to 7, configures the single frame; the settings
			// must be complete before AddImageFrame is called.
			Check(JxlEncoderSetFrameLossless(settings, 1));
			Check(JxlEncoderFrameSettingsSetOption(settings, 0, 7));
			PixelFormat format = Format(bits);
			Check(JxlEncoderAddImageFrame(settings,
				ref format,
				pixels,
				(nuint) pixels.Length));
			// Closing input after the only frame tells the encoder that no further frames follow,
			// which it needs before output processing can finish with success.
			JxlEncoderCloseInput(encoder);
			using MemoryStream output = new();
			byte[] buffer = new byte[64 * 1024];
			// Pinned so the encoder can write through the raw address without the garbage
			// collector moving the array; the inner finally frees the pin.
			GCHandle pin = GCHandle.Alloc(
				buffer,
				GCHandleType.Pinned);
			try
			{
				int status;
				// Each pass hands the encoder the whole buffer again and copies out what it wrote.
				// The loop repeats while more output is pending, and any status other than success
				// or needs-more-output is thrown by Check.
				do
				{
					nint next = pin.AddrOfPinnedObject();
					nuint available = (nuint) buffer.Length;
					status = JxlEncoderProcessOutput(encoder,
						ref next,
						ref available);
					switch(status)
					{
						case JxlEncoderStatus.Success:
							break;
						case JxlEncoderStatus.NeedsMoreOutput:
							break;
						default:
							Check(status);
							break;
					}
					// The encoder lowers available by the amount it wrote, so if 1,000 of 65,536
					// bytes remain, then 64,536 bytes were produced.
					int written = buffer.Length - (int)available;
					// The size is checked before writing, so the stream never grows beyond
					// MaximumEncodedBytes.
					if(output.Length + written > MaximumEncodedBytes)
						throw new InvalidDataException(
							"Encoded JPEG XL reference is too large.");
					output.Write(
						buffer,
						0,
						written);
					// Stops the loop from spinning when the encoder keeps asking for space but
					// emits nothing.
					if(status == JxlEncoderStatus.NeedsMoreOutput &&
						written == 0)
						throw new InvalidDataException(
							"JPEG XL encoder made no progress.");
				}
				while(status == JxlEncoderStatus.NeedsMoreOutput);
			}
			finally
			{
				pin.Free();
			}
			return output.ToArray();
		}
		finally
		{
			// Runs whether encoding succeeded or threw; the runner is destroyed only if its
			// creation got that far.
			JxlEncoderDestroy(encoder);
			if(runner != 0)
				JxlThreadParallelRunnerDestroy(runner);
		}
	}
 
	/// <summary>
	/// Decodes a payload back into exactly width times height times bytes-per-sample bytes, after
	/// checking that the file's header matches the caller's dimensions and depth. The decoder, the
	/// runner and both pins are released in finally, whether decoding returns or throws.
	/// </summary>
	internal static byte[] Decode(byte[] encoded,
		int width,
		int height,
		int bits)
	{
		RequireVersion();
		// checked makes an overflow throw OverflowException. For example, 1920 by 1080 at 16 bits
		// gives 1920 * 1080 * 2 = 4,147,200 bytes.
		int expectedSize = checked(width * height * (bits / 8));
		// Rejects empty or oversized input, and planes above 1 GiB, before any native object is
		// created.
		if(encoded.Length == 0 ||
			encoded.Length > MaximumEncodedBytes ||
			expectedSize > 1024 * 1024 * 1024)
			throw new InvalidDataException(
				"JPEG XL reference exceeds the supported size.");
		nint decoder = JxlDecoderCreate(0);
		nint runner = 0;
		if(decoder == 0)
			throw new OutOfMemoryException("Could not create JPEG XL decoder.");
		GCHandle inputPin = default;
		GCHandle outputPin = default;
		try
		{
			runner = JxlThreadParallelRunnerCreate(
				0,
				(nuint) Math.Min(4, Environment.ProcessorCount));
			if(runner == 0)
				throw new OutOfMemoryException("Could not create JPEG XL workers.");
			Check(JxlDecoderSetParallelRunner(
				decoder,
				runnerFunction.Value,
				runner));
			// Only the header and full-image events are subscribed; the output-buffer request
			// still arrives as a status between them.
			Check(JxlDecoderSubscribeEvents(decoder,
				JxlDecoderStatus.BasicInfo |
				JxlDecoderStatus.FullImage));
			// The input stays pinned until finally, because the decoder reads through this address
			// during the whole loop.
			inputPin = GCHandle.Alloc(encoded, GCHandleType.Pinned);
			Check(JxlDecoderSetInput(decoder,
				inputPin.AddrOfPinnedObject(),
				(nuint) encoded.Length));
			// The whole payload is supplied and closed at once. A truncated file therefore ends in
			// an error or need-more-input status, and both fall to the default branch and throw.
			JxlDecoderCloseInput(decoder);
			byte[] output = null!;
			bool basicInfoProcessed = false;
			bool frameProcessed = false;
			// The accepted sequence is header, buffer request, full image, then success. The guard
			// on each case rejects repeated or out-of-order events.
			for(int step = 0; step < 5; step++)
			{
				int status = JxlDecoderProcessInput(decoder);
				switch(status)
				{
					case JxlDecoderStatus.BasicInfo when !basicInfoProcessed:
					{
						Check(JxlDecoderGetBasicInfo(decoder, out BasicInfo info));
						// Rejects every header except a single-channel integer plane in identity
						// orientation, including ones with float samples, extra or alpha channels,
						// animation or a preview.
						if(info.Width != width ||
							info.Height != height ||
							info.Bits != bits ||
							info.ExponentBits != 0 ||
							info.ColorChannels != 1 ||
							info.ExtraChannels != 0 ||
							info.AlphaBits != 0 ||
							info.OriginalProfile != 1 ||
							info.Animation != 0 ||
							info.Preview != 0 ||
							info.Orientation != JxlOrientation.Identity)
							throw new InvalidDataException(
								"JPEG XL storage planes do not match the native reference layout.");
						basicInfoProcessed = true;
						break;
					}
					// Honored only once, after the header has been validated. The buffer size the
					// decoder asks for must equal the expectedSize computed from the caller's
					// arguments.
					case JxlDecoderStatus.NeedsImageOutBuffer when basicInfoProcessed &&
						output is null:
					{
						PixelFormat format = Format(bits);
						Check(JxlDecoderImageOutBufferSize(decoder,
							ref format,
							out nuint requiredSize));
						// For example, a 16-bit 1920 by 1080 plane must report exactly 4,147,200
						// bytes.
						if((nint) requiredSize != expectedSize)
							throw new InvalidDataException(
								"Invalid JPEG XL decoded buffer size.");
						output = new byte[expectedSize];
						// Pinned for the rest of decoding, because the decoder writes samples
						// through this address until it reports the full image.
						outputPin = GCHandle.Alloc(
							output,
							GCHandleType.Pinned);
						Check(JxlDecoderSetImageOutBuffer(decoder,
							ref format,
							outputPin.AddrOfPinnedObject(),
							requiredSize));
						break;
					}
					case JxlDecoderStatus.FullImage when output is not null &&
						!frameProcessed:
						frameProcessed = true;
						break;
					// Success counts only after a full frame, and only when ReleaseInput reports
					// zero unconsumed bytes, so trailing data after the image is rejected.
					case JxlDecoderStatus.Success when frameProcessed &&
						JxlDecoderReleaseInput(decoder) == 0:
						return output;
					default:
						throw new InvalidDataException(
							"Invalid, truncated or unexpected JPEG XL reference payload.");
				}
			}
			throw new InvalidDataException(
				"JPEG XL reference contains unexpected frames or events.");
		}
		finally
		{
			// The decoder is destroyed before the pins are freed, so native code never holds an
			// address into an array that is no longer pinned.
			JxlDecoderDestroy(decoder);
			if(runner != 0)
				JxlThreadParallelRunnerDestroy(runner);
			if(inputPin.IsAllocated)
				inputPin.Free();
			if(outputPin.IsAllocated)
				outputPin.Free();
		}
	}
}

/// <summary>JxlEncoderStatus values of the libjxl C API.</summary>
internal static class JxlEncoderStatus
{
	internal const int Success = 0;
	internal const int Error = 1;
	internal const int NeedsMoreOutput = 2;
}

/// <summary>JxlDecoderStatus values of the libjxl C API; the event values are also its subscription flags.</summary>
internal static class JxlDecoderStatus
{
	internal const int Success = 0;
	internal const int Error = 1;
	internal const int NeedsMoreInput = 2;
	internal const int NeedsImageOutBuffer = 5;
	internal const int BasicInfo = 0x40;
	/// <summary>
	/// Combined with BasicInfo in Decode, it forms the subscription mask 0x1040.
	/// </summary>
	internal const int FullImage = 0x1000;
}

/// <summary>JxlOrientation values of the libjxl C API.</summary>
internal static class JxlOrientation
{
	internal const int Identity = 1;
}
