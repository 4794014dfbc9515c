/*
 * Times decode work per frame through Observe to choose between hardware and software decoding.
 * Starting on hardware, a burst of slow frames under pressure or a high 30-frame mean starts a
 * software trial. Software is kept if it fits the frame interval and beats hardware by 15%;
 * otherwise hardware is retried and kept unless it is over 5% slower.
 */
namespace BroadcastMonitor.CommonInputs;
/// <summary>Chooses a proven file decoder from measured per-frame decode cost.</summary>
internal sealed class FileDecoderPolicy
{
 enum Phase{InitialHardware,SoftwareTrial,WarmHardwareTrial,Complete}
 Phase phase;int slowFrames,trialFrames,initialFrames;double slowSeconds,trialSeconds,initialSeconds,softwareMean,hardwareMean;
 public bool Complete=>phase==Phase.Complete;
 public bool IsComparing=>phase is Phase.SoftwareTrial or Phase.WarmHardwareTrial;
 public FileDecoderChange Observe(double workSeconds,double fps,bool pressure,bool delivering)
 {
  if(!delivering||!double.IsFinite(workSeconds)||workSeconds<=0||!double.IsFinite(fps)||fps<=0||phase==Phase.Complete)return FileDecoderChange.None;
  if(IsComparing)
  {
   trialSeconds+=workSeconds;if(++trialFrames<30)return FileDecoderChange.None;
   // The trial counters reset so that a following warm hardware trial measures 30 fresh frames.
   double mean=trialSeconds/trialFrames;trialFrames=0;trialSeconds=0;
   if(phase==Phase.SoftwareTrial)
   {
    softwareMean=mean;
    if(mean<=0.9/fps&&(hardwareMean==0||mean<hardwareMean*.85)){phase=Phase.Complete;return FileDecoderChange.None;}
    phase=Phase.WarmHardwareTrial;return FileDecoderChange.Hardware;
   }
   phase=Phase.Complete;return mean>softwareMean*1.05?FileDecoderChange.Software:FileDecoderChange.None;
  }
  // At 30 fps the threshold is 0.03 s, and three such frames totalling 0.2 s leave hardware early.
  if(pressure&&workSeconds>=0.9/fps)
  {
   slowSeconds+=workSeconds;
   if(++slowFrames>=3&&slowSeconds>=0.200)
   {
    hardwareMean=slowSeconds/slowFrames;phase=Phase.SoftwareTrial;return FileDecoderChange.Software;
   }
  }else{slowFrames=0;slowSeconds=0;}
  initialSeconds+=workSeconds;if(++initialFrames<30)return FileDecoderChange.None;
  hardwareMean=initialSeconds/initialFrames;
  // At 30 fps, a mean above 0.004 s starts a software trial.
  phase=hardwareMean>0.12/fps?Phase.SoftwareTrial:Phase.Complete;
  return phase==Phase.SoftwareTrial?FileDecoderChange.Software:FileDecoderChange.None;
 }
}
