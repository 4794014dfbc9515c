/*
 * Plays a still image file as a live video input. A background task reads the file once, works out
 * its colour signalling and decodes it into one prepared picture, then republishes a fresh copy of
 * that picture about thirty times a second until stopped. PNG chunk scanning decides whether an
 * embedded ICC conversion is tried, whether OpenCV keeps 16-bit depth, and which colour space,
 * transfer and range tags the frames carry. StartAsync and StopAsync share a semaphore, the worker
 * task and its cancellation source, so only one worker runs at a time.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

internal sealed class ImageInputSource(VideoInputDescriptor descriptor, string location) : IVideoInputSource,
                                                                                         IAsyncDisposable
{
   /// <summary>
   /// Serialises StartAsync and StopAsync so the check-and-set of _worker and _stop never
   /// interleaves.
   /// </summary>
   private readonly SemaphoreSlim _lifecycle = new(1, 1);
   private readonly string _location = location;
   /// <summary>
   /// Set by StartAsync and cleared together by StopAsync; a non-null _worker means the source is
   /// started.
   /// </summary>
   private CancellationTokenSource? _stop;
   private Task? _worker;

   public VideoInputDescriptor Descriptor { get; } = descriptor;
   public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");
   public event Action<VideoFrame>? FrameArrived;
   public event Action<VideoInputStatus>? StatusChanged;

   public async Task StartAsync(CancellationToken cancellationToken = default)
   {
      await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
      try
      {
         if (_worker is not null)
         {
            return;
         }

         this.SetStatus(VideoInputState.Starting, "Opening image…");
         // Linked to the caller's token, so cancelling the token given to StartAsync also ends the
         // worker, not only StopAsync.
         _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         CancellationToken token = _stop.Token;
         // Passing CancellationToken.None lets the task always start, so PublishImage itself
         // observes cancellation and its catch blocks decide the final status.
         _worker = Task.Run(() => this.PublishImage(token), CancellationToken.None);
      }
      finally
      {
         _lifecycle.Release();
      }
   }

   private async Task PublishImage(CancellationToken cancellationToken)
   {
      try
      {
         // A file URI is turned into its local path; any other location string is read as a plain
         // file path.
         byte[] file = File.ReadAllBytes(Uri.TryCreate(_location, UriKind.Absolute, out Uri? location) && location.IsFile
                                            ? location.LocalPath
                                            : _location);
         PngSignal signal = ImageInputSource.ReadPngSignal(file);
         bool embeddedIccApplied = false;
         // The embedded-ICC converter is tried only when no cICP or sRGB tagging set a transfer
         // and the file is either not a PNG or carries an iCCP chunk; embeddedIccApplied reports
         // whether the profile was used.
         EmbeddedImageColor.Pixels? embedded =
            signal.Transfer == VideoTransferFunction.Unknown && (!signal.IsPng || signal.HasIcc)
               ? EmbeddedImageColor.TryConvert(file, out embeddedIccApplied)
               : null;
         using Mat image = new();
         if (embedded is null)
         {
            // HDR transfers and Display P3 keep the decoded bit depth, so 16-bit sources stay
            // 16-bit; everything else is decoded to 8-bit colour.
            ImreadModes mode = signal.Transfer is VideoTransferFunction.Pq or VideoTransferFunction.Hlg
                                  || signal.Color is VideoColorSpace.DisplayP3
                                     ? ImreadModes.AnyDepth | ImreadModes.Color
                                     : ImreadModes.Color;
            using Mat decoded = Cv2.ImDecode(file, mode);
            if (decoded.Empty())
            {
               throw new InvalidOperationException("The image file could not be decoded.");
            }

            OpenCvInputSource.ConvertToBgra(decoded, image);
         }
         // Only the OpenCV path can yield a 16-bit BGRA matrix, and that matrix goes through
         // CopyWide instead of the 8-bit copy.
         bool wide = embedded is null && image.Type() == MatType.CV_16UC4;
         // The ICC-failure message appears only when a profile was present, no transfer was
         // signalled and the conversion was not applied.
         string displayedStatus =
            embedded is not null ? "Displaying image · Embedded ICC → Display P3"
            : !embeddedIccApplied && (!signal.HasIcc || signal.Transfer != VideoTransferFunction.Unknown)
               ? "Displaying image"
               : "Displaying image · Embedded ICC could not be applied";
         // The picture is decoded once; every tick makes a new frame from it with a rising
         // sequence (the first frame is 1) and the time since the loop began.
         long sequence = 0;
         long startedTimestamp = Stopwatch.GetTimestamp();
         using PeriodicTimer timer = new(TimeSpan.FromSeconds(1d / 30d));
         do
         {
            cancellationToken.ThrowIfCancellationRequested();
            TimeSpan timestamp = Stopwatch.GetElapsedTime(startedTimestamp);
            sequence++;
            VideoFrame frame = embedded is not null
                                  ? ImageInputSource.CopyManaged(embedded, sequence, timestamp)
                               : wide
                                  ? ImageInputSource.CopyWide(image, signal, sequence, timestamp)
                                  : OpenCvInputSource.CopyFrame(image, sequence, timestamp, 1, 30,
                                                                null, signal.Color, signal.Transfer,
                                                                signal.Range);
            // Repeated on each tick, but SetStatus drops unchanged statuses, so StatusChanged
            // fires once on entering Running.
            this.SetStatus(VideoInputState.Running, displayedStatus);
            // Each frame is a separate copy handed to the subscriber; with no subscriber it is
            // disposed here so its pixels are released.
            if (this.FrameArrived is { } frameArrived)
            {
               frameArrived(frame);
            }
            else
            {
               frame.Dispose();
            }
         }
         while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
      }
      catch (Exception error)
      {
         // An error raised while stopping is not reported; otherwise its message becomes the
         // Faulted status and publishing ends.
         if (!cancellationToken.IsCancellationRequested)
         {
            this.SetStatus(VideoInputState.Faulted, error.Message);
         }
      }
   }

   /// <summary>
   /// Embedded-ICC output is already converted, so it is tagged as full-range premultiplied Display
   /// P3 with sRGB transfer rather than with the PNG signal.
   /// </summary>
   private static VideoFrame CopyManaged(EmbeddedImageColor.Pixels image, long sequence, TimeSpan timestamp)
   {
      VideoFrame frame = VideoFrame.Rent(image.Bgra.Length, image.Width, image.Height, image.Width * 4,
                                         VideoPixelFormat.Bgra8, sequence, timestamp, true,
                                         VideoColorSpace.DisplayP3, VideoTransferFunction.Srgb, 1, null,
                                         30, null, VideoAlphaMode.Premultiplied, VideoCodeRange.Full);
      image.Bgra.AsSpan().CopyTo(frame.WritablePixels);
      return frame;
   }

   /// <summary>
   /// Copies a 16-bit four-channel matrix row by row into a tightly packed array of 8 bytes per
   /// pixel, so a 1920-wide image gives a 15360-byte stride and any padding in the matrix's own
   /// Step is dropped.
   /// </summary>
   private static unsafe VideoFrame CopyWide(Mat image, PngSignal tag, long sequence, TimeSpan timestamp)
   {
      int width = image.Width;
      int height = image.Height;
      int stride = checked(width * 8);
      long source = image.Step();
      byte[] pixels = new byte[checked(stride * height)];
      for (int row = 0; row < height; row++)
      {
         new ReadOnlySpan<byte>((void*)(image.Data + row * source), stride).CopyTo(pixels.AsSpan(row * stride, stride));
      }

      // The packed samples are normalised in place before the array is handed to the frame as its
      // storage.
      ImageInputSource.NormalizeUnsigned16(pixels);
      return VideoFrame.FromOwnedPixels(pixels, width, height, stride,
                                        VideoPixelFormat.Bgra16,
                                        sequence, timestamp, true, tag.Color, tag.Transfer, 1, null,
                                        30, null, VideoAlphaMode.Straight, tag.Range);
   }

   /// <summary>
   /// Only a worker count of 1 or 2 is accepted.
   /// </summary>
   internal static void NormalizeUnsigned16(Span<byte> pixels, int maximumWorkers = 1)
   {
      if (maximumWorkers is < 1 or > 2)
      {
         throw new ArgumentOutOfRangeException(nameof(maximumWorkers));
      }

      Unsigned16Normalization.Normalize(pixels, 32);
   }

   /// <summary>
   /// Walks PNG chunks up to the first IDAT and reports whether the file is a PNG, whether it has
   /// an iCCP profile and any colour tags; a file without the eight-byte PNG signature gets the
   /// default value with IsPng false.
   /// </summary>
   private static PngSignal ReadPngSignal(ReadOnlySpan<byte> file)
   {
      if (file.Length < 8 || BinaryPrimitives.ReadUInt64BigEndian(file) != 0x89504E470D0A1A0AUL)
      {
         return default;
      }

      PngSignal result = new(true, false, VideoColorSpace.Unknown, VideoTransferFunction.Unknown,
                             VideoCodeRange.Unknown);
      bool sRgb = false;
      bool cicp = false;
      ReadOnlySpan<byte> remaining = file[8..];
      // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC, so it
      // takes 12 + length bytes; a length that would run past the buffer stops the scan.
      while (remaining.Length >= 12)
      {
         uint length = BinaryPrimitives.ReadUInt32BigEndian(remaining);
         if (length > remaining.Length - 12)
         {
            break;
         }

         ReadOnlySpan<byte> type = remaining.Slice(4, 4);
         if (type.SequenceEqual("IDAT"u8))
         {
            // Tags count only before image data; an sRGB chunk yields Rec709, sRGB transfer and
            // full range only when no cICP chunk was seen and no ICC profile is present.
            return sRgb && !cicp && !result.HasIcc
                      ? result with
                      {
                         Color = VideoColorSpace.Rec709, Transfer = VideoTransferFunction.Srgb,
                         Range = VideoCodeRange.Full
                      }
                      : result;
         }

         if (type.SequenceEqual("iCCP"u8))
         {
            result = result with { HasIcc = true };
         }
         else if (type.SequenceEqual("cICP"u8))
         {
            // Any cICP chunk, even a rejected one, suppresses the sRGB fallback.
            cicp = true;
            // Accepted only with 4 data bytes, a zero matrix byte, a range byte of 0 or 1 and a
            // matching CRC over type and data.
            if (length == 4 && remaining[10] == 0 && remaining[11] <= 1 &&
                ImageInputSource.ValidChunkCrc(remaining.Slice(4, 8), BinaryPrimitives.ReadUInt32BigEndian(remaining.Slice(12))))
            {
               VideoColorSpace color = remaining[8] switch
               {
                  1 => VideoColorSpace.Rec709,
                  9 => VideoColorSpace.Rec2020,
                  12 => VideoColorSpace.DisplayP3,
                  _ => VideoColorSpace.Unknown
               };
               VideoTransferFunction transfer = remaining[9] switch
               {
                  13 => VideoTransferFunction.Srgb,
                  16 => VideoTransferFunction.Pq,
                  18 => VideoTransferFunction.Hlg,
                  _ => VideoTransferFunction.Unknown
               };
               // Unmapped primaries or transfer leave the result untagged; for example, data bytes
               // 9, 16, 0, 1 give Rec2020, PQ and full range.
               if (color != VideoColorSpace.Unknown && transfer != VideoTransferFunction.Unknown)
               {
                  result = result with { Color = color, Transfer = transfer, Range = remaining[11] == 1 ? VideoCodeRange.Full : VideoCodeRange.Limited };
               }
            }
         }
         else if (type.SequenceEqual("sRGB"u8))
         {
            // Valid only as one data byte from 0 to 3 with a correct CRC; a later sRGB chunk
            // overwrites the flag.
            sRgb = length == 1 && remaining[8] <= 3 &&
                   ImageInputSource.ValidChunkCrc(remaining.Slice(4, 5), BinaryPrimitives.ReadUInt32BigEndian(remaining.Slice(9)));
         }

         remaining = remaining[(12 + (int)length)..];
      }

      return result;
   }

   private readonly record struct PngSignal(bool IsPng, bool HasIcc, VideoColorSpace Color,
                                           VideoTransferFunction Transfer, VideoCodeRange Range);

   /// <summary>
   /// Bitwise CRC-32 with the reflected polynomial, an all-ones start and a final inversion, as PNG
   /// computes over a chunk's type and data.
   /// </summary>
   private static bool ValidChunkCrc(ReadOnlySpan<byte> typeAndData, uint expected)
   {
      uint crc = uint.MaxValue;
      foreach (byte value in typeAndData)
      {
         crc ^= value;
         for (int bit = 0; bit < 8; bit++)
         {
            crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0);
         }
      }

      return ~crc == expected;
   }

   public async Task StopAsync(CancellationToken cancellationToken = default)
   {
      await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
      try
      {
         if (_worker is null)
         {
            return;
         }

         // The worker is awaited before its token source is disposed, so it never sees a disposed
         // token; the caller's token only limits how long the wait lasts.
         await _stop!.CancelAsync().ConfigureAwait(false);
         await _worker.WaitAsync(cancellationToken).ConfigureAwait(false);
         _worker = null;
         _stop.Dispose();
         _stop = null;
         this.SetStatus(VideoInputState.Stopped, "Stopped");
      }
      finally
      {
         _lifecycle.Release();
      }
   }

   /// <summary>
   /// Skips identical state-and-message pairs so subscribers hear only real changes.
   /// </summary>
   private void SetStatus(VideoInputState state, string message)
   {
      if (this.Status.State == state && string.Equals(this.Status.Message, message))
      {
         return;
      }

      this.Status = new(state, message);
      this.StatusChanged?.Invoke(this.Status);
   }

   /// <summary>
   /// Disposal is a stop; a source that was never started returns at once.
   /// </summary>
   public async ValueTask DisposeAsync() => await this.StopAsync().ConfigureAwait(false);
}
