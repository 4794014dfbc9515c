using System.Threading.Channels;
using BroadcastMonitor.Core;
namespace BroadcastMonitor.CommonInputs;
/// <summary>One decoded video frame together with audio due while it is displayed.</summary>
internal sealed record DecodedFileFrame(VideoFrame Video,IReadOnlyList<AudioPacket> Audio,TimeSpan Position):IDisposable
{public void Dispose()=>Video.Dispose();}
internal sealed class FilePlaybackBuffer:IDisposable
{
 readonly Channel<DecodedFileFrame> frames;int needsDecodeHeadroom=1;int preparingLoop;
 public int Capacity{get;}public int Count=>frames.Reader.Count;
 internal void SetLoopPreparation(bool active)=>Volatile.Write(ref preparingLoop,active?1:0);
 public bool NeedsDecodeHeadroom{get{
  // The refill target is seven eighths of capacity, rounded up, or full capacity while a loop is
  // being prepared; at capacity 75 it is 66.
  int count=Count,target=Volatile.Read(ref preparingLoop)!=0?Capacity:Math.Max(1,(Capacity*7+7)/8);
  // Headroom turns on below the target and off only once full, so demand does not flicker near the
  // threshold.
  if(count<target)Volatile.Write(ref needsDecodeHeadroom,1);else if(count>=Capacity)Volatile.Write(ref needsDecodeHeadroom,0);
  return Volatile.Read(ref needsDecodeHeadroom)!=0;}}
 public double FramesPerSecond{get;}public TimeSpan Duration{get;}
 public FilePlaybackBuffer(double framesPerSecond,long frameBytes,TimeSpan duration,long decoderBytes=0)
 {FramesPerSecond=framesPerSecond;Duration=duration;Capacity=CalculateCapacity(framesPerSecond,frameBytes,decoderBytes);
  frames=Channel.CreateBounded<DecodedFileFrame>(new BoundedChannelOptions(Capacity){SingleReader=true,SingleWriter=true,FullMode=BoundedChannelFullMode.Wait});}
 /// <summary>Sizes a three-second look-ahead within a 512 MiB budget shared with the decoder, keeping two frames of headroom.</summary>
 /// <param name="framesPerSecond">The reported source rate.</param><param name="frameBytes">The positive bytes held by one retained BGRA frame.</param><param name="decoderBytes">The bytes already held by the decoder.</param><returns>A positive frame-pool capacity.</returns>
 internal static int CalculateCapacity(double framesPerSecond,long frameBytes,long decoderBytes=0)=>(int)Math.Max(1d,
  Math.Min(Math.Ceiling(framesPerSecond*3),Math.Max(1L,(536870912L-Math.Clamp(decoderBytes,0,536870912))/Math.Max(1L,frameBytes)-2L)));
 public ValueTask WriteAsync(DecodedFileFrame frame,CancellationToken cancellationToken)=>frames.Writer.WriteAsync(frame,cancellationToken);
 public bool TryPeek(out DecodedFileFrame frame)=>frames.Reader.TryPeek(out frame);
 public bool TryRead(out DecodedFileFrame frame)=>frames.Reader.TryRead(out frame);
 /// <summary>
 /// Frames still queued are disposed here, since nothing will read them.
 /// </summary>
 public void Dispose(){while(TryRead(out DecodedFileFrame frame))frame.Dispose();}
}
