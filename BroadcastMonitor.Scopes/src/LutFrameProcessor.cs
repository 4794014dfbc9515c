/*
 * Applies a 3D LUT to whole video frames, preferring one shared GPU processor and falling back to
 * a CPU path. Apply serialises GPU use behind a single lock, creates the processor on first use,
 * and switches to the CPU for the rest of the process after a GPU failure or Shutdown. The CPU
 * path rents an output frame whose format RentResult derives from the source, then transforms rows
 * in parallel. 16-bit planar and 16-bit BGRA sources have dedicated loops. Everything else is read
 * through LuminanceTransform or ExtendedRgbReader and packed back into 8, 10 or 12-bit integer or
 * float layouts.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using BroadcastMonitor.Core;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using System.IO;

namespace BroadcastMonitor.Scopes;

public static class LutFrameProcessor
{
	static readonly Lock sync = new();
	static GpuLutProcessor? gpu;
	/// <summary>
	/// Once set, this flag stops Apply from trying the GPU again; nothing in this class clears it.
	/// </summary>
	static bool unavailable;
	public static VideoFrame Apply(VideoFrame source, CubeLut lut)
	{
		// Frames or LUTs the GPU can't read back go straight to the CPU path without taking the
		// lock.
		if (GpuLutProcessor.SupportsReadback(source, lut))
		{
			lock (sync)
			{
				if (!unavailable)
				{
					try
					{
						gpu ??= new(true);
						return gpu.Apply(source, lut);
					}
					catch (Exception exception) when (exception is SharpGenException or NotSupportedException or IOException or InvalidOperationException or DllNotFoundException)
					{
						gpu?.Dispose();
						gpu = null;
						unavailable = true;
					}
				}
			}
		}
		return ApplyCpu(source, lut);
	}
	/// <summary>
	/// Disposes the GPU processor and marks it unavailable, so later Apply calls use only the CPU.
	/// </summary>
	public static void Shutdown()
	{
		lock (sync)
		{
			gpu?.Dispose();
			gpu = null;
			unavailable = true;
		}
	}
	internal static VideoFrame RentResult(VideoFrame source)
	{
		// 16-bit planar input becomes float BGRA. Formats ExtendedRgbReader handles, 12-bit RGB
		// and 8-bit BGRA keep their format, and anything else is written as 10-bit RGB.
		var format = source.PixelFormat == VideoPixelFormat.Gbrp16
			? VideoPixelFormat.BgraFloat
			: ExtendedRgbReader.Supports(source.PixelFormat)
			? source.PixelFormat
			: source.PixelFormat == VideoPixelFormat.Rgb12 ? VideoPixelFormat.Rgb12 : source.PixelFormat == VideoPixelFormat.Bgra8 ? VideoPixelFormat.Bgra8 : VideoPixelFormat.Rgb10;
		// Bytes per row are 16 per float BGRA pixel, 8 per 16-bit BGRA pixel, 36 bits per 12-bit
		// pixel rounded up to whole bytes (1920 pixels give 8640 bytes), and 4 otherwise.
		var rowBytes = format switch
		{
			VideoPixelFormat.BgraFloat => source.Width * 16,
			VideoPixelFormat.Bgra16 => source.Width * 8,
			VideoPixelFormat.Rgb12 => (source.Width * 36 + 7) / 8,
			_ => source.Width * 4,
		};
		// The checked size makes an oversized frame throw instead of wrapping. Alpha mode is kept
		// only for 8-bit BGRA and formats ExtendedRgbReader supports; other outputs are marked
		// opaque.
		var result = VideoFrame.Rent(
			checked(rowBytes * source.Height),
			source.Width, source.Height, rowBytes, format,
			source.Sequence, source.Timestamp, source.HasSignal,
			source.ColorSpace, source.TransferFunction,
			source.PixelAspectRatio, source.AncillaryData,
			source.FramesPerSecond,
			source.SynchronizationTimestamp,
			format == VideoPixelFormat.Bgra8 || ExtendedRgbReader.Supports(format) ? source.AlphaMode : VideoAlphaMode.Opaque);
		result.PlaybackRestartVersion = source.PlaybackRestartVersion;
		return result;
	}
	internal static VideoFrame ApplyCpu(VideoFrame source, CubeLut lut)
	{
		// A measurement is started only when collection is enabled.
		var performance = OperationPerformanceCollector.Shared.IsEnabled
			? OperationPerformanceCollector.Shared.Begin(new("LUT transform", "CPU", source.Width, source.Height, source.PixelFormat.ToString(), lut.Size.ToString()))
			: default;
		try
		{
			var result = RentResult(source);
			// The rented result is disposed if conversion throws, so the caller gets either a
			// finished frame or an exception, never a half-written one.
			try
			{
				if (source.PixelFormat == VideoPixelFormat.Gbrp16)
				{
					ApplyPlanar16(source, result, lut);
					return result;
				}
				if (source.PixelFormat == VideoPixelFormat.Bgra16)
				{
					ApplyBgra16(source, result, lut);
					return result;
				}
				var transform = LuminanceTransform.For(source, true);
				// Maximum code value of the output format, used to scale the 0–1 LUT result.
				var scale = result.PixelFormat == VideoPixelFormat.Rgb12 ? 4095
					: result.PixelFormat == VideoPixelFormat.Bgra8 ? 255
					: 1023;
				Parallel.For(0, source.Height, y =>
				{
					var input = source.Pixels.Slice(y * source.RowBytes, source.RowBytes);
					var output = result.WritablePixels.Slice(y * result.RowBytes, result.RowBytes);
					var pixels = MemoryMarshal.Cast<byte, uint>(output);
					// 12-bit components share bytes and WriteTwelve ORs into half of them, so each
					// rented row must start zeroed.
					if (result.PixelFormat == VideoPixelFormat.Rgb12) output.Clear();
					for (var x = 0; x < source.Width; x++)
					{
						// Float sources write four little-endian floats in blue, green, red, alpha
						// order, with the source alpha copied unchanged.
						if (source.PixelFormat is VideoPixelFormat.BgraFloat or VideoPixelFormat.Gbrp16)
						{
							ExtendedRgbReader.ReadNormalized(source, input, x, source.PixelFormat, out var normalizedRed, out var normalizedGreen, out var normalizedBlue, out _);
							var result16 = Vector3.Clamp(lut.Sample(new((float)normalizedRed, (float)normalizedGreen, (float)normalizedBlue)), Vector3.Zero, Vector3.One);
							var offset = x * 16;
							BinaryPrimitives.WriteSingleLittleEndian(output.Slice(offset, 4), result16.Z);
							BinaryPrimitives.WriteSingleLittleEndian(output.Slice(offset + 4, 4), result16.Y);
							BinaryPrimitives.WriteSingleLittleEndian(output.Slice(offset + 8, 4), result16.X);
							if (source.PixelFormat == VideoPixelFormat.Gbrp16)
								BinaryPrimitives.WriteSingleLittleEndian(output.Slice(offset + 12, 4), 1);
							else input.Slice(offset + 12, 4).CopyTo(output.Slice(offset + 12, 4));
							continue;
						}
						// Integer reads come in transform.Scale units, and dividing by that gives
						// the 0–1 LUT input. The clamped result is rescaled and rounded half up;
						// for example, 0.5 at 10 bits gives 511.5, stored as 512.
						transform.ReadRgbUnclamped(
							source, input, x, source.PixelFormat,
							out var red, out var green, out var blue);
						var result10 = Vector3.Clamp(
							lut.Sample(new Vector3((float)red, (float)green, (float)blue) / transform.Scale),
							Vector3.Zero, Vector3.One) * scale;
						red = (int)MathF.Floor(result10.X + 0.5f);
						green = (int)MathF.Floor(result10.Y + 0.5f);
						blue = (int)MathF.Floor(result10.Z + 0.5f);
						// Bgra8 packs blue into the low byte and keeps the source alpha byte.
						// Rgb10 stores a big-endian word with red in bits 20–29, green in 10–19
						// and blue in 0–9.
						if (result.PixelFormat == VideoPixelFormat.Bgra8)
							pixels[x] = (uint)blue | ((uint)green << 8) |
								((uint)red << 16) | ((uint)input[x * 4 + 3] << 24);
						else if (result.PixelFormat == VideoPixelFormat.Rgb10)
							BinaryPrimitives.WriteUInt32BigEndian(output.Slice(x * 4, 4),
								(uint)(red << 20 | green << 10 | blue));
						else
						{
							WriteTwelve(output, x * 3, red);
							WriteTwelve(output, x * 3 + 1, green);
							WriteTwelve(output, x * 3 + 2, blue);
						}
					}
				});
				return result;
			}
			catch
			{
				result.Dispose();
				throw;
			}
		}
		catch
		{
			// Resetting the measurement to default before the finally block means a failed
			// transform completes the default value rather than the started measurement.
			performance = default;
			throw;
		}
		finally
		{
			performance.Complete();
		}
	}
	/// <summary>
	/// Source planes are stored green, then blue, then red, each RowBytes*Height bytes long. The
	/// output is float BGRA with alpha 1.
	/// </summary>
	static void ApplyPlanar16(VideoFrame source, VideoFrame result, CubeLut lut)
	{
		// Frames of at least 65,536 pixels (256×256, for instance) use a lookup from
		// Bgra16LutLookup. Smaller frames sample the LUT directly with values normalised by
		// 65,535.
		var lookup = source.Width * (long)source.Height >= 65_536
			? Bgra16LutLookup.Get(lut, ushort.MaxValue)
			: null;
		var plane = checked(source.RowBytes * source.Height);
		Parallel.For(0, source.Height, y =>
		{
			var offset = y * source.RowBytes;
			var green = MemoryMarshal.Cast<byte, ushort>(
				source.Pixels.Slice(offset, source.Width * 2));
			var blue = MemoryMarshal.Cast<byte, ushort>(
				source.Pixels.Slice(plane + offset, source.Width * 2));
			var red = MemoryMarshal.Cast<byte, ushort>(
				source.Pixels.Slice(plane * 2 + offset, source.Width * 2));
			var pixels = MemoryMarshal.Cast<byte, float>(
				result.WritablePixels.Slice(y * result.RowBytes, result.RowBytes));
			for (var x = 0; x < source.Width; x++)
			{
				var value = Vector3.Clamp(lookup is null
					? lut.Sample(new(red[x] / 65_535f, green[x] / 65_535f, blue[x] / 65_535f))
					: lookup.Sample(lut, red[x], green[x], blue[x]), Vector3.Zero, Vector3.One);
				pixels[x * 4] = value.Z;
				pixels[x * 4 + 1] = value.Y;
				pixels[x * 4 + 2] = value.X;
				pixels[x * 4 + 3] = 1;
			}
		});
	}
	static void ApplyBgra16(VideoFrame source, VideoFrame result, CubeLut lut)
	{
		// Components are treated as 0 to 0x8000 (32,768) full scale. Values are normalised by it,
		// the clamped LUT output is scaled back and rounded half up, and alpha is copied.
		const int maximumComponent = 0x8000;
		var lookup = source.Width * (long)source.Height >= 65_536
			? Bgra16LutLookup.Get(lut, maximumComponent)
			: null;
		Parallel.For(0, source.Height, y =>
		{
			var input = MemoryMarshal.Cast<byte, ushort>(source.Pixels.Slice(y * source.RowBytes, result.RowBytes));
			var output = MemoryMarshal.Cast<byte, ushort>(result.WritablePixels.Slice(y * result.RowBytes, result.RowBytes));
			for (var i = 0; i < output.Length; i += 4)
			{
				var blue = input[i];
				var green = input[i + 1];
				var red = input[i + 2];
				var value = Vector3.Clamp(lookup is null
					? lut.Sample(new Vector3(red, green, blue) / maximumComponent)
					: lookup.Sample(lut, red, green, blue), Vector3.Zero, Vector3.One) * maximumComponent;
				output[i] = (ushort)MathF.Floor(value.Z + 0.5f);
				output[i + 1] = (ushort)MathF.Floor(value.Y + 0.5f);
				output[i + 2] = (ushort)MathF.Floor(value.X + 0.5f);
				output[i + 3] = input[i + 3];
			}
		});
	}
	/// <summary>
	/// Packs a 12-bit component into a row at 1.5 bytes per component, starting at byte
	/// component*12/8. Even components fill a whole byte plus the low nibble of the next; odd ones
	/// fill the high nibble of their first byte plus the whole next byte. For example, component 1
	/// puts its low 4 bits into the top of byte 1, which it shares with component 0, and its upper
	/// 8 bits into byte 2.
	/// </summary>
	static void WriteTwelve(Span<byte> row, int component, int value)
	{
		var offset = component * 12 / 8;
		if ((component & 1) == 0)
		{
			row[offset] = (byte)value;
			row[offset + 1] |= (byte)(value >> 8);
		}
		else
		{
			row[offset] |= (byte)(value << 4);
			row[offset + 1] = (byte)(value >> 4);
		}
	}
}
