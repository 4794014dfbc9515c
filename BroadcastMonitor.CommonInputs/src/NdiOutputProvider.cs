/*
 * Offers NDI network output when the NDI runtime can be loaded, advertising fixed progressive
 * modes and opening senders that push BGRX video and stereo float audio through native functions
 * taken from the runtime library. Discover and Open both check for the runtime first, and Open
 * hands the loaded library to Sender, which binds its exports once and holds the native handle
 * until Dispose.
 */
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.CommonInputs;
/// <summary>
/// Builds 3 frame sizes times 8 rates, giving 24 modes; for 30000/1001 the label reads 29.97 fps,
/// and the pair is stored as duration 1001 over time scale 30000.
/// </summary>
public sealed class NdiOutputProvider:IVideoOutputProvider{public IReadOnlyList<VideoOutputDescriptor>Discover(){if(!NdiRuntime.TryGet(out _))return Array.Empty<VideoOutputDescriptor>();var modes=new List<VideoMode>();var rates=new(long,long)[]{(24000,1001),(24,1),(25,1),(30000,1001),(30,1),(50,1),(60000,1001),(60,1)};foreach(var (w,h)in new[]{(1280,720),(1920,1080),(3840,2160)})foreach(var(n,d)in rates){modes.Add(new($"{w}x{h}:{n}/{d}",$"{w} × {h}p · {(double)n/d:0.###} fps",w,h,d,n,VideoScanType.Progressive));}return[new("ndi","sender","NDI network output",modes,false)];}
public IVideoOutput Open(VideoOutputDescriptor destination,VideoMode mode,string name,bool audio){if(!NdiRuntime.TryGet(out var runtime))throw new InvalidOperationException("Install the NDI Runtime to use NDI output.");return new Sender(runtime.Library,mode,name);}
static T Export<T>(nint library,string name)where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library,name));
sealed class Sender:IVideoOutput{private readonly SendVideo video;private readonly SendAudioData audio;private readonly Destroy destroy;private readonly VideoMode mode;private nint sender;
/// <summary>
/// The UTF-8 name buffer is freed once create returns or throws, and a zero handle means creation
/// failed.
/// </summary>
public Sender(nint library,VideoMode mode,string name){this.mode=mode;video=Export<SendVideo>(library,"NDIlib_send_send_video_v2");audio=Export<SendAudioData>(library,"NDIlib_send_send_audio_v2");destroy=Export<Destroy>(library,"NDIlib_send_destroy");var n=Marshal.StringToCoTaskMemUTF8(name);try{var s=new Settings{Name=n,ClockVideo=true};sender=Export<Create>(library,"NDIlib_send_create")(ref s);if(sender==nint.Zero)throw new InvalidOperationException("NDI output could not be created.");}finally{Marshal.FreeCoTaskMem(n);}}
/// <summary>
/// Frames must be exactly width × height × 4 bytes, e.g. 8,294,400 for 1920 × 1080; the array stays
/// pinned only while the native send call runs.
/// </summary>
public unsafe void SendVideo(byte[] bgra){ObjectDisposedException.ThrowIf(sender==nint.Zero,this);if(bgra.Length!=checked(mode.Width*mode.Height*4))throw new ArgumentException("Incorrect output frame size.");fixed(byte*p=bgra){var f=new NdiVideoFrame{Width=mode.Width,Height=mode.Height,FourCc=(uint)'B'|(uint)'G'<<8|(uint)'R'<<16|(uint)'X'<<24,FrameRateNumerator=checked((int)mode.TimeScale),FrameRateDenominator=checked((int)mode.FrameDuration),PictureAspectRatio=(float)mode.Width/mode.Height,FrameFormatType=1,Timecode=long.MaxValue,Data=(nint)p,LineStride=mode.Width*4};video(sender,ref f);}}
/// <summary>
/// Splits interleaved L,R pairs into planar layout, with left samples first and right second, so
/// four floats become [L0, L1, R0, R1] with a channel stride of 2 × 4 bytes.
/// </summary>
public unsafe void SendAudio(float[] stereo48Khz){var samples=stereo48Khz.Length/2;var planar=new float[stereo48Khz.Length];for(var i=0;i<samples;i++){planar[i]=stereo48Khz[i*2]*10;planar[samples+i]=stereo48Khz[i*2+1]*10;}fixed(float*p=planar){var f=new AudioFrame{SampleRate=48000,Channels=2,Samples=samples,Timecode=long.MaxValue,Data=(nint)p,ChannelStride=samples*4};audio(sender,ref f);}}
/// <summary>
/// Zeroing the handle makes a repeated Dispose do nothing, and SendVideo then throws
/// ObjectDisposedException.
/// </summary>
public void Dispose(){if(sender!=nint.Zero){destroy(sender);sender=nint.Zero;}}}
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Create(ref Settings settings);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Destroy(nint sender);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SendVideo(nint sender,ref NdiVideoFrame frame);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SendAudioData(nint sender,ref AudioFrame frame);
/// <summary>
/// Field order follows the native struct, and the bools marshal as single bytes.
/// </summary>
private struct Settings{public nint Name;public nint Groups;[MarshalAs(UnmanagedType.I1)]public bool ClockVideo;[MarshalAs(UnmanagedType.I1)]public bool ClockAudio;}
private struct AudioFrame{public int SampleRate,Channels,Samples;public long Timecode;public nint Data;public int ChannelStride;public nint Metadata;public long Timestamp;}}
