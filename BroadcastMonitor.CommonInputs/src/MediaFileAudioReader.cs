/*
 * Decodes a media file's audio into timed packets of double samples, driven by a file clock. The
 * reader owns a WaveStream, checks that one block decodes and that channel count and rate are in
 * range, and then PublishUntil decodes forward from its frame position up to a requested file
 * time. Rewind and Seek move both the stream and that position. TryOpenWithFallback picks between
 * this Media Foundation reader and an FFmpeg-based reader depending on the track selection.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using BroadcastMonitor.Core;
using NAudio.Wave;

namespace BroadcastMonitor.CommonInputs;

internal interface IMediaFileAudioReader : IDisposable
{
   int Channels { get; }
   int SampleRate { get; }
   /// <summary>
   /// Implementations that don't override this report zero.
   /// </summary>
   TimeSpan Duration => TimeSpan.Zero;
   void PublishUntil(TimeSpan fileTime, Action<AudioPacket> publish);
   void Rewind();
   void Seek(TimeSpan fileTime);
}

internal sealed class MediaFileAudioReader : IMediaFileAudioReader
{
   private const int BufferFrames = 4096;
   private readonly WaveStream reader;
   private readonly ISampleProvider samples;
   private readonly WaveFormat decodedFormat;
   private readonly float[] buffer;
   /// <summary>
   /// Frames already published; the PublishUntil target and packet timestamps are measured against
   /// it.
   /// </summary>
   private long position;

   private MediaFileAudioReader(string path, int track)
      : this(new OwnedMediaFoundationReader(path, track))
   {
   }

   internal MediaFileAudioReader(WaveStream reader)
   {
      this.reader = reader;
      try
      {
         this.Duration = reader.TotalTime;
         // One block is read and the stream reset to the start, so files that open but yield no
         // audio fail here rather than during playback.
         byte[] first = new byte[reader.WaveFormat.BlockAlign];
         if (reader.Read(first, 0, first.Length) == 0)
         {
            throw new InvalidDataException("The file contains no decoded audio samples.");
         }

         reader.Position = 0;
         this.decodedFormat = reader.WaveFormat;
         this.samples = reader.ToSampleProvider();
         this.Channels = this.samples.WaveFormat.Channels;
         this.SampleRate = this.samples.WaveFormat.SampleRate;
         if (this.Channels is < 1 or > 64)
         {
            throw new NotSupportedException($"The file contains {this.Channels} audio channels; 1 to 64 are supported.");
         }

         if (this.SampleRate is < 8000 or > 384000)
         {
            throw new NotSupportedException(
               $"The file audio sample rate {this.SampleRate} Hz is not supported.");
         }

         this.buffer = new float[BufferFrames * this.Channels];
      }
      catch
      {
         // The constructor owns the stream, so the stream is disposed on any failure before the
         // exception is rethrown.
         reader?.Dispose();
         throw;
      }
   }

   public int Channels { get; }
   public int SampleRate { get; }
   public TimeSpan Duration { get; }

   /// <summary>
   /// Decoder-type failures become null; any other exception propagates.
   /// </summary>
   public static MediaFileAudioReader? TryOpen(string path, int track = 0)
   {
      try
      {
         return new(path, track);
      }
      catch (Exception error) when (MediaFileAudioReader.IsDecoderFailure(error))
      {
         return null;
      }
   }

   public static IMediaFileAudioReader? TryOpenWithFallback(
      string path, CancellationToken cancellationToken = default, int track = 0, int audioTrackCount = 0,
      bool allowExternal = true)
   {
      cancellationToken.ThrowIfCancellationRequested();
      // A count of 0 means unknown, so streams are counted; if counting fails the count stays 0
      // and the single-track path is used.
      if (audioTrackCount == 0)
      {
         try
         {
            audioTrackCount = OwnedMediaFoundationReader.FindAudioStreams(path).Count;
         }
         catch (Exception error) when (MediaFileAudioReader.IsDecoderFailure(error))
         {
         }
      }
      // With several tracks or an explicit track, the FFmpeg reader goes first and Media
      // Foundation is the fallback; otherwise Media Foundation goes first. Setting allowExternal
      // to false rules out FFmpeg entirely.
      if (audioTrackCount > 1 || track > 0)
      {
         IMediaFileAudioReader? selected =
            allowExternal ? FfmpegFileAudioReader.TryOpen(path, cancellationToken, track) : null;
         return selected ?? MediaFileAudioReader.TryOpen(path, track);
      }

      MediaFileAudioReader? reader = MediaFileAudioReader.TryOpen(path, track);
      return reader ??
             (allowExternal ? FfmpegFileAudioReader.TryOpen(path, cancellationToken, track) : null);
   }

   public static bool IsDecoderFailure(Exception error) =>
      error is COMException or InvalidOperationException or NotSupportedException or ArgumentException
         or IOException or Win32Exception or DllNotFoundException;

   public void PublishUntil(TimeSpan fileTime, Action<AudioPacket> publish)
   {
      // The target is a frame index: 1.5 s at 48000 Hz gives 72000, and negative times clamp to 0.
      long target = Math.Max(0, (long)Math.Round(fileTime.TotalSeconds * this.SampleRate));
      while (this.position < target)
      {
         // At most 4096 frames per pass, which matches the reused buffer's size.
         int framesToRead = (int)Math.Min(BufferFrames, target - this.position);
         OperationPerformanceCollector.Sample sample =
            OperationPerformanceCollector.Shared.IsEnabled
               ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                  "File audio decode", "Media Foundation audio decode", framesToRead, this.Channels,
                  this.SampleRate.ToString(), ""))
               : default;
         int read = this.samples.Read(this.buffer.AsSpan(0, checked(framesToRead * this.Channels)));
         // The packet layout depends on the format probed in the constructor, so a mid-stream
         // change is rejected.
         if (!this.decodedFormat.Equals(this.reader.WaveFormat))
         {
            throw new NotSupportedException("The decoded audio format changed during playback.");
         }
         // Trailing samples of an incomplete frame are dropped; zero left means end of stream,
         // which ends the loop early.
         read -= read % this.Channels;
         if (read == 0)
         {
            break;
         }

         double[] decoded = new double[read];
         for (int i = 0; i < read; i++)
         {
            // NaN and infinities become silence.
            decoded[i] = float.IsFinite(this.buffer[i]) ? this.buffer[i] : 0;
         }
         sample.Complete();
         // The timestamp comes from the position before it advances, so it marks the packet's
         // first frame.
         publish(AudioPacket.FromOwnedSamples(
            decoded, this.Channels, this.SampleRate,
            (this.reader is OwnedMediaFoundationReader owned) ? owned.ChannelMask : 0,
            TimeSpan.FromSeconds((double)this.position / this.SampleRate)));
         this.position += read / this.Channels;
      }
   }

   public void Rewind()
   {
      this.reader.Position = 0;
      this.position = 0;
   }

   public void Seek(TimeSpan fileTime)
   {
      this.reader.CurrentTime = fileTime;
      // Reads back the reader's CurrentTime, which may differ from the request, so the frame
      // position matches where the stream actually is.
      this.position = (long)Math.Round(this.reader.CurrentTime.TotalSeconds * this.SampleRate);
   }

   public void Dispose() => this.reader.Dispose();
}
