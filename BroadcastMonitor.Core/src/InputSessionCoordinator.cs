/*
 * Shares one capture source per input id among any number of display routes by reference-counting
 * sessions under a single async gate. AcquireAsync creates or reuses a Session. It applies
 * retained signal overrides, LUTs and property settings before starting the source, then hands out
 * an InputRoute whose release callback decrements the count. The last release removes the session
 * and closes it in the background through BeginClose. Retained per-input state outlives the
 * session, so a reopened input gets it back. Configuration work is serialized per session by its
 * Operations semaphore, and a close waits on that semaphore before stopping the device.
 */
using System;using System.Collections.Concurrent;using System.Collections.Generic;using System.Diagnostics;using System.Linq;using System.Threading;using System.Threading.Tasks;

namespace BroadcastMonitor.Core;

/// <summary>Owns the single capture pipeline behind every display route.</summary>
public sealed class InputSessionCoordinator(InputCatalog catalog,Func<SharedFrameSource,ISourceTranscriptionProvider>?transcriptionFactory=null,TimeProvider?clock=null,IReadOnlyDictionary<string,IReadOnlyDictionary<string,string>>?initialSettings=null):IAsyncDisposable
{
 /// <summary>
 /// Bounds every wait on a close task in acquire, release, failed-start cleanup and dispose. When
 /// it expires, WaitAsync throws a TimeoutException while the close itself keeps running.
 /// </summary>
 private static readonly TimeSpan CloseTimeout=TimeSpan.FromSeconds(5);
 /// <summary>Descriptors of the inputs that currently have an open source.</summary>
 public IReadOnlyList<VideoInputDescriptor>OpenInputs=>[..openSources.Values.Select(session=>session.Source.Descriptor)];
 /// <summary>A live source frame, or null when the source is not open.
 /// Preview probes call this: they inspect frames but transfer ownership
 /// only to the display route that explicitly keeps the reference.</summary>
 public VideoFrame?AcquireOpenFrame(string inputId)
  => openSources.TryGetValue(inputId,out Session?s)?s.Frames.AcquireUnprocessed():null;

 /// <summary>Idle age of an open input: video idle time for video sources,
 /// media idle time otherwise; null when the input is not open.</summary>
 public TimeSpan?GetOpenInputIdleTime(string inputId)
  => openSources.TryGetValue(inputId,out Session?session)
      ?(session.Source.Descriptor.HasVideo?session.Health.VideoIdleTime:session.Health.MediaIdleTime)
      :null;

 /// <summary>
 /// Serializes access to sessions, closing, inputSettings and disposed. It is released around every
 /// wait on a close task because that task's own finally reacquires it to remove its closing entry,
 /// so holding it across the wait would deadlock.
 /// </summary>
 private readonly SemaphoreSlim gate=new(1,1);
 /// <summary>
 /// Written only under gate. openSources mirrors it so OpenInputs, AcquireOpenFrame and
 /// GetOpenInputIdleTime can read without taking the gate.
 /// </summary>
 private readonly Dictionary<string,Session>sessions=[];
 private readonly ConcurrentDictionary<string,Session>openSources=new();
 /// <summary>
 /// Each initial inner dictionary is copied, so later edits to the caller's dictionaries do not
 /// reach the values applied when an input opens.
 /// </summary>
 private readonly Dictionary<string,IReadOnlyDictionary<string,string>>inputSettings=initialSettings?.ToDictionary(pair=>pair.Key,pair=>(IReadOnlyDictionary<string,string>)new Dictionary<string,string>(pair.Value))??[];
 /// <summary>
 /// Holds only non-Auto values; a missing key means Auto.
 /// </summary>
 private readonly ConcurrentDictionary<string,InputSignalOverrides>sourceSignalOverrides=new();
 private bool disposed;
 /// <summary>
 /// Maps an input id to its in-flight close. AcquireAsync waits on it so a reopened input does not
 /// start while the previous device is still being released.
 /// </summary>
 private readonly Dictionary<string,Task>closing=[];
 /// <summary>
 /// Assigned by the first DisposeAsync and read only after disposed is set.
 /// </summary>
 private Task shutdown=null!;
 /// <summary>Signal overrides retained per input. Every call returns a new
 /// value, so copying is always explicit.</summary>
 public IReadOnlyDictionary<string,InputSignalOverrides> SourceSignalOverrides
  => new Dictionary<string,InputSignalOverrides>(sourceSignalOverrides);
 /// <summary>Replaces all retained overrides and applies them to the open
 /// sources that support signal interpretation.</summary>
 public async Task RestoreSignalOverridesAsync(IReadOnlyDictionary<string,InputSignalOverrides>overrides)
 {
  ArgumentNullException.ThrowIfNull(overrides);
  // Rejects blank keys and null or invalid values before any state changes, so a bad map leaves
  // the previous overrides in place.
  if(overrides.Any(pair=>string.IsNullOrWhiteSpace(pair.Key)||pair.Value?.IsValid()!=true))
   throw new ArgumentException("Invalid input signal overrides.",nameof(overrides));
  await gate.WaitAsync().ConfigureAwait(false);
  try
  {
   ObjectDisposedException.ThrowIf(disposed,this);
   // Clearing first and dropping Auto values makes the retained map match the new map exactly.
   sourceSignalOverrides.Clear();
   foreach(KeyValuePair<string,InputSignalOverrides>pair in overrides)
   {
    if(pair.Value!=InputSignalOverrides.Auto)sourceSignalOverrides[pair.Key]=pair.Value;
   }
   // An open session whose id is absent from the new map is reset to Auto rather than keeping its
   // old override.
   foreach(KeyValuePair<string,Session>session in sessions)
   {
    if(InputSignalOverrides.Supports(session.Value.Source.Descriptor))
     session.Value.Frames.SetSignalOverrides(sourceSignalOverrides.GetValueOrDefault(session.Key)??InputSignalOverrides.Auto);
   }
  }
  finally{gate.Release();}
 }
 /// <summary>Camera base LUT settings retained per input.</summary>
 public IReadOnlyDictionary<string,CameraBaseLutSettings> CameraBaseLuts
  => cameraBaseLuts.ToDictionary(pair=>pair.Key,pair=>pair.Value.Settings);
 /// <summary>
 /// Replaces every retained camera base LUT and pushes the new one to each open session. Entries
 /// for inputs without signal-interpretation support are still retained, but those sessions receive
 /// null.
 /// </summary>
 public async Task RestoreCameraBaseLutsAsync(IReadOnlyDictionary<string,CameraBaseLutSettings>settings,
  Func<VideoFrame,CubeLut,VideoFrame>process,bool deferPixels=false)
 {
  await gate.WaitAsync().ConfigureAwait(false);
  try
  {
   ObjectDisposedException.ThrowIf(disposed,this);cameraBaseLuts.Clear();
   foreach(KeyValuePair<string,CameraBaseLutSettings>item in settings)
    cameraBaseLuts[item.Key]=new(item.Value,process,deferPixels);
   foreach(KeyValuePair<string,Session>session in sessions)
    session.Value.Frames.SetCameraBaseLut(
     InputSignalOverrides.Supports(session.Value.Source.Descriptor)
      ?settings.GetValueOrDefault(session.Key):null,process,deferPixels);
  }finally{gate.Release();}
 }
 /// <summary>Source LUTs retained per input.</summary>
 public IReadOnlyDictionary<string,CubeLut>SourceLuts=>sourceLuts.ToDictionary(pair=>pair.Key,pair=>pair.Value.Lut);
 /// <summary>
 /// Works like RestoreCameraBaseLutsAsync, except the LUT is applied whatever the descriptor
 /// supports. Open inputs missing from the map receive null.
 /// </summary>
 public async Task RestoreLutsAsync(IReadOnlyDictionary<string,CubeLut>luts,
  Func<VideoFrame,CubeLut,VideoFrame>process,bool deferPixels=false)
 {
  await gate.WaitAsync().ConfigureAwait(false);
  try
  {
   ObjectDisposedException.ThrowIf(disposed,this);sourceLuts.Clear();
   foreach(KeyValuePair<string,CubeLut>item in luts) sourceLuts[item.Key]=new(item.Value,process,deferPixels);
   foreach(KeyValuePair<string,Session>session in sessions)
    session.Value.Frames.SetLut(luts.GetValueOrDefault(session.Key),process,deferPixels);
  }finally{gate.Release();}
 }

 /// <summary>
 /// Returns a route sharing the input's single session, opening and starting the source only for
 /// the first user of that id.
 /// </summary>
 public async Task<InputRoute>AcquireAsync(VideoInputDescriptor descriptor,CancellationToken cancellationToken=default)
 {
  if(!descriptor.IsCompatible) throw new NotSupportedException(descriptor.CompatibilityReason);
  await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
  // Loops because, after the gate is reacquired, a newer close for the same id may have been
  // registered. A timeout or cancellation in here escapes before the try, so the gate is not
  // released twice.
  while(!disposed && closing.TryGetValue(descriptor.Id,out Task? closeTask) && !closeTask.IsCompleted)
  {gate.Release();await closeTask.WaitAsync(CloseTimeout,clock??TimeProvider.System,cancellationToken).ConfigureAwait(false);
   await gate.WaitAsync(cancellationToken).ConfigureAwait(false);}
  try
  {
   // The loop ends either on dispose or because the close finished; the stale entry is dropped so
   // later acquires skip the wait.
   ObjectDisposedException.ThrowIf(disposed,this);closing.Remove(descriptor.Id);
   if(!sessions.TryGetValue(descriptor.Id,out Session? existing))
   {
    // The source is created while the gate is held, so a concurrent acquire of the same id waits
    // and then reuses this session instead of opening the device twice.
    IVideoInputSource source=await catalog.ProviderFor(descriptor).CreateAsync(descriptor,cancellationToken).ConfigureAwait(false);
    Session session=new(source,transcriptionFactory,clock??TimeProvider.System);
    // Retained overrides and LUTs are set before the frame handlers are attached and the source
    // starts, so the first frame already uses them.
    if(InputSignalOverrides.Supports(source.Descriptor)
     && sourceSignalOverrides.TryGetValue(descriptor.Id,out InputSignalOverrides? value))session.Frames.SetSignalOverrides(value);
    if(sourceLuts.TryGetValue(descriptor.Id,out SavedLut? savedLut))
     session.Frames.SetLut(savedLut.Lut,savedLut.Process,savedLut.DeferPixels);
    if(InputSignalOverrides.Supports(source.Descriptor)
     && cameraBaseLuts.TryGetValue(descriptor.Id,out SavedCameraBase? savedCameraBase))
     session.Frames.SetCameraBaseLut(savedCameraBase.Settings,savedCameraBase.Process,savedCameraBase.DeferPixels);
    // These handlers write changes made through the route back into the retained maps with the
    // session's current processor and deferral flag, so a reopened input restores them.
    SharedFrameSource sharedFrames=session.Frames;
    // Keep the retained LUTs in step with this source's frame path; a LUT
    // that becomes null is forgotten.
    sharedFrames.CameraBaseLutChanged+=()=>{if(sharedFrames.CameraBaseLut is CameraBaseLutSettings current)
     cameraBaseLuts[descriptor.Id]=new(current,sharedFrames.CameraBaseLutProcessor,sharedFrames.DefersCameraBaseLutPixels);
     else cameraBaseLuts.TryRemove(descriptor.Id,out _);};
    sharedFrames.LutChanged+=()=>{if(sharedFrames.Lut is CubeLut current)
     sourceLuts[descriptor.Id]=new(current,sharedFrames.LutProcessor,sharedFrames.DefersCreativeLutPixels);
     else sourceLuts.TryRemove(descriptor.Id,out _);};
    // Subscribing before StartAsync ensures no early frame or audio packet is missed.
    source.FrameArrived+=session.Publish;if(source is IAudioInputSource audio)audio.AudioArrived+=session.PublishAudio;
    // Saved property settings reach the device before it starts streaming.
    try{if(source is IVideoInputConfiguration configurable && inputSettings.TryGetValue(descriptor.Id,out IReadOnlyDictionary<string,string>? saved))
      await configurable.ApplySettingsAsync(saved).ConfigureAwait(false);
     await source.StartAsync(cancellationToken).ConfigureAwait(false);}
    catch(Exception startError)
    {
     DiagnosticLog.Write("Input",$"Session {session.DiagnosticId}: start failed",startError);
     // The session was never added to sessions, so it is closed directly. The gate is released
     // during the wait because the close's finally needs it. The finally below reacquires it to
     // keep the outer release balanced. The start error is rethrown unless cleanup also fails or
     // times out, in which case both are wrapped.
     Task failedClose=BeginClose(session);gate.Release();
     try {await failedClose.WaitAsync(CloseTimeout,clock??TimeProvider.System).ConfigureAwait(false);}
     catch(Exception cleanupError)
     {throw new AggregateException($"Could not start input '{descriptor.DisplayName}': {startError.Message}. Cleanup also failed.",startError,cleanupError);}
     finally{await gate.WaitAsync().ConfigureAwait(false);}
     throw;
    }
    // The session is registered only after a successful start, so a failed start leaves no entry
    // behind.
    sessions.Add(descriptor.Id,session);openSources[descriptor.Id]=session;existing=session;
   }
   Session active=existing;
   // Each route adds one user; the route's release callback, ReleaseAsync, removes it.
   active.Users++;
   string id=descriptor.Id;
   // The delegates capture this session, so ConfigureAsync rejects them once the id is closed or
   // maps to a newer session.
   return new(active.Frames,active.Source,()=>ReleaseAsync(id))
   {DiagnosticId=active.DiagnosticId,
    ReadStatus=()=>active.Health.Status,
    SyncCameraParameter=(parameter,value,ct)=>SyncCameraParameterAsync(active.Source as ICameraControl,parameter,value,ct),
    CopyWhiteBalance=(result,ct)=>ApplyToOtherCamerasAsync(active.Source as ICameraControl,
     (control,token)=>CameraWhiteBalanceTrial.CopyAsync(control,result,token),ct,true),
    ApplyConfiguration=settings=>ConfigureAsync(active,settings),
    ShowPropertyPages=windowHandle=>ConfigureAsync(active,null,windowHandle),
    DiagnoseFormats=(options,progress,token)=>DiagnoseFormatsAsync(active,options,progress,token)};
  }finally{gate.Release();}
 }
/// <summary>
/// Mirrors a manual camera setting to other connected cameras that support the
/// same parameter. Each other camera's monitoring route is borrowed under the
/// gate and released once the setting has been applied to all of them.
/// </summary>
 private Task<IReadOnlyList<CameraControlResult>>SyncCameraParameterAsync(
  ICameraControl? origin,string parameterId,ulong value,CancellationToken cancellationToken)
  => ApplyToOtherCamerasAsync(origin,
   (control,token)=>control.SetParameterAsync(parameterId,value,token),
   cancellationToken);

 /// <summary>
 /// Borrows a reference to every other camera under the gate, then applies the change to them one
 /// at a time outside it. It returns one result per target: a null message on success, or the error
 /// message. Every borrowed route is disposed at the end, which may close a session whose other
 /// users left meanwhile.
 /// </summary>
 private async Task<IReadOnlyList<CameraControlResult>>ApplyToOtherCamerasAsync(
  ICameraControl? origin,Func<ICameraControl,CancellationToken,Task>apply,
  CancellationToken cancellationToken,bool sonyOnly=false)
 {
  List<(string Name,InputRoute Route)>targets=[];
  await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
  try
  {
   foreach(Session session in sessions.Values)
   {
    // The originating camera is excluded by reference, so it is not set twice.
    if(session.Source is not ICameraControl control || ReferenceEquals(control,origin))continue;
    // With the flag set, only sessions whose provider id equals this literal and whose source is
    // Running are targeted.
    if(sonyOnly&&(session.Source.Descriptor.ProviderId!="sony"
     ||session.Source.Status.State!=VideoInputState.Running))continue;
    session.Users++;string id=session.Source.Descriptor.Id;
    targets.Add((session.Source.Descriptor.DisplayName,new(session.Frames,session.Source,()=>ReleaseAsync(id))));
   }
  }finally{gate.Release();}
  List<CameraControlResult>results=[];
  try
  {
   foreach((string name,InputRoute route)in targets)
   {
    cancellationToken.ThrowIfCancellationRequested();
    try{await apply(route.CameraControl!,cancellationToken).ConfigureAwait(false);
     results.Add(new(name,null));}
    catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){throw;}
    catch(Exception error){results.Add(new(name,error.Message));}
   }
  }
  finally{await Task.WhenAll(targets.Select(target=>target.Route.DisposeAsync().AsTask())).ConfigureAwait(false);}
  return results;
 }
 /// <summary>Closes a session in the background and tracks it until done, so
 /// device stop and release cannot block an unrelated input.</summary>
 private Task BeginClose(Session session)
 {
  // Declared before assignment so the lambda can compare the closing entry with itself and never
  // remove a newer close registered for the same id.
  string id=session.Source.Descriptor.Id;Task cleanup=null!;
  // Task.Run keeps device stop and release off the caller. Every caller holds the gate here, so
  // this finally cannot remove the entry before it is stored below.
  cleanup=Task.Run(async()=>{try{await CloseSessionAsync(session).ConfigureAwait(false);}
   finally{await gate.WaitAsync().ConfigureAwait(false);try{if(closing.TryGetValue(id,out Task? active) && ReferenceEquals(active,cleanup))closing.Remove(id);}finally{gate.Release();}}});
  // Reads the exception of a faulted close so it is not reported as unobserved when no caller
  // awaits the task, as in DisposeAsync.
  _=cleanup.ContinueWith(task=>{_=task.Exception;},CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
  closing[id]=cleanup;
  return cleanup;
 }

 /// <summary>
 /// Returns silently for an id that is no longer registered, such as after dispose. The close is
 /// awaited outside the gate, so its errors or a timeout reach whoever disposed the route.
 /// </summary>
 private async ValueTask ReleaseAsync(string id)
 {
  await gate.WaitAsync().ConfigureAwait(false);Task close;try
  {
   // Example: with two routes Users is 2; the first release leaves 1 and returns, the second
   // reaches 0 and closes.
   if(!sessions.TryGetValue(id,out Session? session) || --session.Users>0)return;
   sessions.Remove(id);openSources.TryRemove(id,out _);close=BeginClose(session);
  }finally{gate.Release();}
  await close.WaitAsync(CloseTimeout,clock??TimeProvider.System).ConfigureAwait(false);
 }
/// <summary>Persists property settings. For an input that is not open the
/// values are stored and applied when its route next opens; an open input
/// applies them immediately.</summary>
 public async Task RestoreInputSettingsAsync(string inputId,IReadOnlyDictionary<string,string>settings)
 {
  // An open input applies the settings directly. A closed input only updates retained state, which
  // AcquireAsync applies on the next open.
  ArgumentNullException.ThrowIfNull(settings);
  await gate.WaitAsync().ConfigureAwait(false);Session? liveSource;
  try
  {
   ObjectDisposedException.ThrowIf(disposed,this);
   if(!sessions.TryGetValue(inputId,out liveSource))
   {
    // Signal keys are folded into the retained overrides and the rest are stored. When only signal
    // keys are given, previously stored settings are kept because entries is empty.
    if(settings.Keys.Any(InputSignalOverrides.IsSignalSetting))
    {
     InputSignalOverrides next=(sourceSignalOverrides.GetValueOrDefault(inputId)
      ??InputSignalOverrides.Auto).Apply(settings);
     if(next==InputSignalOverrides.Auto)sourceSignalOverrides.TryRemove(inputId,out _);
     else sourceSignalOverrides[inputId]=next;
     Dictionary<string,string> entries=settings
      .Where(pair=>!InputSignalOverrides.IsSignalSetting(pair.Key))
      .ToDictionary(pair=>pair.Key,pair=>pair.Value);
     if(entries.Count>0)inputSettings[inputId]=entries;
    }
    else inputSettings[inputId]=new Dictionary<string,string>(settings);
   }
  }finally{gate.Release();}
  // Runs after the gate is released because ConfigureAsync takes the gate itself.
  if(liveSource!=null) await ConfigureAsync(liveSource,settings).ConfigureAwait(false);
 }
 /// <summary>Hold the input's configuration operation for the whole format
 /// probe so property edits and applies cannot interleave with it.</summary>
 private async Task<InputFormatDiagnosticReport>DiagnoseFormatsAsync(
  Session session,InputFormatDiagnosticOptions options,
  IProgress<InputFormatDiagnosticProgress>?progress,CancellationToken cancellationToken)
 {
  // Assigned inside the operation; if the operation throws, ConfigureAsync propagates it and the
  // return is not reached.
  InputFormatDiagnosticReport? report=null;
  await ConfigureAsync(session,null,operation:async()=>{
   if(session.Source is not IVideoInputFormatDiagnostics diagnostics
    ||!diagnostics.CanDiagnoseFormats) throw new NotSupportedException();
   report=await diagnostics.DiagnoseFormatsAsync(options,progress,cancellationToken).ConfigureAwait(false);
  }).ConfigureAwait(false);
  return report!;
 }
 /// <summary>Runs a settings apply, a property page or another operation
 /// exclusively for a connected input, holding a route reference meanwhile.</summary>
 private async Task ConfigureAsync(Session session,IReadOnlyDictionary<string,string>?settings,
  nint ownerWindow=default,Func<Task>? operation=null)
 {
  // A user reference is taken under the gate so the session cannot close mid-operation. The
  // ReleaseAsync in the finally may then close it if all routes left meanwhile.
  string id=session.Source.Descriptor.Id;await gate.WaitAsync().ConfigureAwait(false);Task operations;try
  {
   ObjectDisposedException.ThrowIf(disposed,this);
   if(!sessions.TryGetValue(id,out Session? current) || !ReferenceEquals(current,session)) throw new InvalidOperationException("This input is no longer connected.");
   // The Operations wait starts under the gate but is awaited outside it, so earlier operations on
   // this input do not block the gate.
   session.Users++;operations=session.Operations.WaitAsync();
  }finally{gate.Release();}
  await operations.ConfigureAwait(false);
  try
  {
   // Dispatch order is an explicit operation, then settings, then property pages with the owner
   // window handle; anything else is unsupported.
   if(operation!=null) {await operation().ConfigureAwait(false);return;}
   if(settings!=null) {await ApplySettingsAsync(session,id,settings).ConfigureAwait(false);return;}
   if(settings==null && session.Source is IVideoInputPropertyPages pagesSource && pagesSource.HasPropertyPages)
   {await pagesSource.ShowPropertyPagesAsync(ownerWindow).ConfigureAwait(false);return;}
   throw new NotSupportedException("This source does not expose these settings.");
  }finally{session.Operations.Release();await ReleaseAsync(id).ConfigureAwait(false);}
 }
 private async Task ApplySettingsAsync(Session session,string id,IReadOnlyDictionary<string,string>settings)
 {
  // Signal keys go to the frame path, and the remaining keys go to the device.
  bool hasSignalSettings=settings.Keys.Any(InputSignalOverrides.IsSignalSetting);
  if(hasSignalSettings&&!InputSignalOverrides.Supports(session.Source.Descriptor))
   throw new NotSupportedException("This source does not expose signal interpretation.");
  InputSignalOverrides current=session.Frames.SignalOverrides;
  InputSignalOverrides next=hasSignalSettings?current.Apply(settings):current;
  // Stable source properties remain in the source; pixel interpretation is
  // exposed through SharedFrameSource to its display route.
  IReadOnlyDictionary<string,string>ordinary=hasSignalSettings
   ?settings.Where(pair=>!InputSignalOverrides.IsSignalSetting(pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value)
   :settings;
  Dictionary<string,string>?saved=null;
  if(ordinary.Count>0 || !hasSignalSettings)
  {
   IVideoInputSource videoSource=session.Source;
   if(videoSource is not IVideoInputConfiguration configuration) throw new NotSupportedException("This source does not expose these settings.");
   // The device is read only when the overrides change, to learn whether the ordinary values
   // already hold.
   IReadOnlyList<InputSetting>deviceCurrent=next==current
    ?Array.Empty<InputSetting>():configuration.GetSettings();
   // Example: a changed signal key with Gain=5 on a device already reporting Gain=5 skips the
   // device apply, so only the override is persisted.
   if(next==current || !ordinary.All(pair=>deviceCurrent.Any(setting=>
    setting.Id==pair.Key && setting.Value==pair.Value)))
   {
    await configuration.ApplySettingsAsync(ordinary).ConfigureAwait(false);
    // The stored settings are the device's full reported set after the apply, not only the
    // requested keys.
    saved=configuration.GetSettings().ToDictionary(setting=>setting.Id,setting=>setting.Value);
   }
  }
  // Nothing is persisted when the device was not touched and no signal keys were given.
  if(saved==null && !hasSignalSettings)return;
  await gate.WaitAsync().ConfigureAwait(false);
  try
  {
   // After dispose, retained state is no longer updated, but the device change already happened.
   if(disposed)return;
   if(saved!=null)inputSettings[id]=saved;
   if(!hasSignalSettings)return;
   if(next==InputSignalOverrides.Auto)sourceSignalOverrides.TryRemove(id,out _);
   else sourceSignalOverrides[id]=next;
   // The frame path is updated under the gate, after the retained map, matching the order in
   // RestoreSignalOverridesAsync.
   session.Frames.SetSignalOverrides(next);
  }finally{gate.Release();}
 }
 /// <summary>Waits for queued application work, then stops further delivery.
 /// Device release and diagnostics never wait for the route gate.</summary>
 private static async Task CloseSessionAsync(Session session)
 {
  // Waiting for Operations lets an in-flight apply, property page or format probe finish before
  // the device is stopped.
  await session.Operations.WaitAsync().ConfigureAwait(false);
  try{await CloseSessionCoreAsync(session).ConfigureAwait(false);}
  finally{session.Operations.Release();}
 }

 /// <summary>
 /// Detaches delivery first so no frame reaches a store being disposed. Each later step runs even
 /// if an earlier one fails, and all failures are logged and thrown as one AggregateException.
 /// </summary>
 private static async Task CloseSessionCoreAsync(Session session)
 {
  var errors=new List<Exception>();
  // StatusChanged was attached in the Session constructor.
  session.Source.FrameArrived-=session.Publish;session.Source.StatusChanged-=session.ObserveStatus;
  if(session.Source is IAudioInputSource audioSource)audioSource.AudioArrived-=session.PublishAudio;
  // Await the source's stop before releasing it and the frame store.
  try{await session.Source.StopAsync().ConfigureAwait(false);}
  catch(Exception error){errors.Add(new InvalidOperationException($"Could not stop input '{session.Source.Descriptor.DisplayName}': {error.Message}",error));}
  try{await session.Source.DisposeAsync().ConfigureAwait(false);}
  catch(Exception error){errors.Add(new InvalidOperationException($"Could not release input '{session.Source.Descriptor.DisplayName}': {error.Message}",error));}
  try{await session.Frames.Diagnostics.DisposeAsync().ConfigureAwait(false);}
  catch(Exception error){errors.Add(error);}
  try{session.Frames.Dispose();}catch(Exception error){errors.Add(error);}
  try{session.Hub.Dispose();}catch(Exception error){errors.Add(error);}
  DiagnosticLog.Write("Input",$"Session {session.DiagnosticId}: closed; cleanupErrors={errors.Count}");
  if(errors.Count>0)
  {var aggregate=new AggregateException("Input cleanup failed: "+string.Join("; ",errors.Select(error=>error.Message)),errors);
   DiagnosticLog.Write("Input",$"Session {session.DiagnosticId}: cleanup failed",aggregate);
   throw aggregate;}
 }

 /// <summary>
 /// Bundles the source with its frame hub, shared frame store, health tracker and Operations
 /// semaphore. Users counts route references and changes only under the coordinator's gate.
 /// </summary>
 private sealed class Session
 {
  public Session(IVideoInputSource source,Func<SharedFrameSource,ISourceTranscriptionProvider>?transcriptionFactory,TimeProvider clock)
  {
   Source=source;Source.StatusChanged+=ObserveStatus;
   DiagnosticLog.Write("Input",$"Session {DiagnosticId}: created; provider={source.Descriptor.ProviderId}");
   // Property initializers run before this body, so Hub and DiagnosticId already exist here and in
   // the log line above.
   Frames=new(Hub,transcriptionFactory);
   Health=new(source,clock);
   Frames.DeferPlaybackStartup=()=>(source as IVideoPlayback)?.DeferStartup();
   Frames.ReadDecodeHeadroom=()=>source is IVideoPlayback playback&&playback.NeedsDecodeHeadroom;
   Frames.ReadBuffering=()=>source is IVideoPlayback&&source.Status.State==VideoInputState.Buffering;
   // Publish uses Diagnostics, so it must exist before the source starts delivering frames.
   Frames.Diagnostics=new ReceptionDiagnostics(()=>Health.Status,null,Frames.AcquireProcessed,false);
  }
  /// <summary>
  /// Twelve hex characters of a new GUID, used to correlate log lines for one session.
  /// </summary>
  public string DiagnosticId{get;}=Guid.NewGuid().ToString("N")[..12];
  public IVideoInputSource Source{get;}
  /// <summary>
  /// Throttles status logging. An identical status is skipped, and the same state with a new
  /// message is logged at most once per 30 seconds. A changed state is always logged, with Faulted
  /// at error level.
  /// </summary>
  public void ObserveStatus(VideoInputStatus status)
  {
   if(!DiagnosticLog.Enabled)return;
   using(statusLogGate.EnterScope())
   {
    if(status==loggedStatus)return;
    var snapshot=Stopwatch.GetTimestamp();
    if(loggedStatus?.State==status.State&&
     Stopwatch.GetElapsedTime(lastStatusLog,snapshot).TotalSeconds<30)return;
    loggedStatus=status;lastStatusLog=snapshot;
    DiagnosticLog.Write("Input",
     $"Session {DiagnosticId}: {status.State}; {status.Message}",
     level:status.State==VideoInputState.Faulted?"Error":"Info");
   }
  }
  public VideoFrameHub Hub{get;}=new();
  public SharedFrameSource Frames{get;}
  /// <summary>Ensures sessions serialize property dialogs, diagnostics and applies.</summary>
  public SemaphoreSlim Operations{get;}=new(1,1);public int Users{get;set;}
  public InputSignalHealth Health{get;}
  private VideoInputStatus?loggedStatus;
  private long lastStatusLog;
  private readonly Lock statusLogGate=new();
  /// <summary>
  /// Health and diagnostics see each frame before the hub hands it to display routes.
  /// </summary>
  public void Publish(VideoFrame frame){Health.Observe(frame);Frames.Diagnostics.Observe(frame);Hub.Publish(frame);}
  public void PublishAudio(AudioPacket packet)
  {
   Health.ObserveAudio();Frames.Diagnostics.Observe(packet);Frames.Audio.Publish(packet);
  }
 }

 /// <summary>A retained LUT together with the processor and pixel deferral
 /// it was registered with, restored when the input reopens.</summary>
 private sealed record SavedLut(CubeLut Lut,
  Func<VideoFrame,CubeLut,VideoFrame>Process,bool DeferPixels);
 /// <summary>
 /// The camera base counterpart of SavedLut.
 /// </summary>
 private sealed record SavedCameraBase(CameraBaseLutSettings Settings,
  Func<VideoFrame,CubeLut,VideoFrame>Process,bool DeferPixels);
 /// <summary>
 /// Concurrent because the LutChanged and CameraBaseLutChanged handlers write to these maps without
 /// the gate.
 /// </summary>
 private readonly ConcurrentDictionary<string,SavedLut>sourceLuts=new();
 private readonly ConcurrentDictionary<string,SavedCameraBase>cameraBaseLuts=new();

 public async ValueTask DisposeAsync()
 {
  // Dispose is idempotent public API. The first caller owns the shutdown
  // task and later callers join it, preserving device/diagnostic completion.
  await gate.WaitAsync().ConfigureAwait(false);
  Task shutdown;
  try
  {
   // A later call returns at once after shutdown has completed, or joins the running shutdown
   // otherwise.
   if(disposed && this.shutdown.IsCompleted)return;
   if(!disposed)
   {
    disposed=true;
    // These closes begin under the gate, so each is in closing before the snapshot below, together
    // with closes started earlier by releases.
    foreach(Session session in sessions.Values)_=BeginClose(session);
    sessions.Clear();openSources.Clear();
    shutdown=CompleteShutdownAsync(closing.Values.ToArray());
    this.shutdown=shutdown;
    _=shutdown.ContinueWith(task=>{_=task.Exception;},CancellationToken.None,
     TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|
     TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
   } else shutdown=this.shutdown;
  }finally{gate.Release();}
  // The wait is bounded. On timeout a TimeoutException is thrown while the closes continue in the
  // background.
  await shutdown.WaitAsync(CloseTimeout,clock??TimeProvider.System)
   .ConfigureAwait(false);
 }
 /// <summary>
 /// Collects the inner exceptions of every faulted close into one AggregateException with their
 /// messages joined.
 /// </summary>
 private static async Task CompleteShutdownAsync(Task[] tasks)
 {
  // Disposal must not abandon detached closes, but it remains bounded.
  try{await Task.WhenAll(tasks).ConfigureAwait(false);}
  catch
  {
   Exception[]errors=tasks.Where(task=>task.IsFaulted)
    .SelectMany(task=>task.Exception!.InnerExceptions).ToArray();
   throw new AggregateException(
    "Some inputs could not be shut down: "+string.Join("; ",errors.Select(error=>error.Message)),
    errors);
  }
 }
}
