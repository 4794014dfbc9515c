/*
 * Runs all native switcher calls on one dedicated worker thread and publishes the switcher's state
 * to callers. Public operations validate their arguments against the current State and are queued
 * as actions in a bounded collection; the worker runs them one at a time. Between actions, the
 * worker re-reads state whenever the connection's change callback has flagged a change. Every
 * state read goes through Publish, which drops unchanged snapshots, bumps Revision and pushes the
 * snapshot into a one-slot channel; a separate task drains that channel and raises StateChanged.
 * DisposeAsync completes only after the worker has drained the queue, disposed the connection and
 * closed the channel.
 */
using System.Collections.Concurrent;using System.Runtime.InteropServices;using System.Threading.Channels;
namespace BroadcastMonitor.Atem;
using Core=BroadcastMonitor.Core.Switching;
/// <summary>
/// signalClosed is guarded by signalGate; it becomes true just before the worker disposes wake, and
/// from then on Signal does nothing.
/// </summary>
public sealed class AtemSession:Core.ISwitcherSession,IAsyncDisposable,Core.ISwitcherOutputRouting{bool signalClosed;
 /// <summary>
 /// Receives the change callback, whose argument is true on disconnect, and returns the connection;
 /// it is invoked only on the worker, inside ConnectAsync's queued action.
 /// </summary>
 readonly Func<Action<bool>,IAtemConnection> factory;
 /// <summary>
 /// At most 256 pending commands. wake is auto-reset, so several Signal calls made before the
 /// worker waits collapse into one wake-up, which is enough because the worker keeps taking
 /// commands until the queue is empty.
 /// </summary>
 readonly BlockingCollection<Action> commands=new(256);readonly AutoResetEvent wake=new(false);
 readonly object signalGate=new();
 /// <summary>
 /// With one slot and DropOldest, a slow subscriber skips intermediate snapshots but always gets
 /// the newest; for example, revisions 5, 6 and 7 published while a handler runs reach it next as a
 /// single 7.
 /// </summary>
 readonly Channel<Core.SwitcherState> notifications=Channel.CreateBounded<Core.SwitcherState>(new BoundedChannelOptions(1){FullMode=BoundedChannelFullMode.DropOldest,SingleReader=true,SingleWriter=true});
 /// <summary>
 /// connectionId is stamped on every published state, so a selection built from another session's
 /// state fails the check in SelectOutputSourceAsync.
 /// </summary>
 readonly Thread worker;readonly TaskCompletionSource stopped=new(TaskCreationOptions.RunContinuationsAsynchronously);readonly Guid connectionId=Guid.NewGuid();
 /// <summary>
 /// The three ints are 0/1 flags set through Interlocked. In the code shown, disconnected is never
 /// reset, so once it is set every later command is rejected. connection is touched only on the
 /// worker.
 /// </summary>
 IAtemConnection? connection;Core.SwitcherState state;int dirty,disconnected,disposed;
 /// <summary>
 /// state is written only by Publish on the worker; other threads read the latest snapshot through
 /// this volatile read.
 /// </summary>
 public Core.SwitcherState State=>Volatile.Read(ref state);public event EventHandler<Core.SwitcherStateChangedEventArgs>? StateChanged;
/// <summary>
/// The notifier task starts with the empty initial state as its first "previous", before the worker
/// starts and before any connection exists.
/// </summary>
AtemSession(string address,Func<Action<bool>,IAtemConnection> factory){state=Core.SwitcherState.Empty(address);this.factory=factory;
// The worker is a background MTA thread, so it never keeps the process alive and the native
// interfaces are used from a multithreaded apartment. Apartments exist only on Windows.
worker=new Thread(Run){IsBackground=true,Name="ATEM SDK control"};if(OperatingSystem.IsWindows())worker.SetApartmentState(ApartmentState.MTA);Core.SwitcherState initial=state;_=Task.Run(()=>NotifySubscribersAsync(initial));worker.Start();}
public static Task<AtemSession> ConnectAsync(string address,CancellationToken cancellationToken=default)
=>ConnectAsync(address,changed=>AtemConnection.Connect(address,changed),cancellationToken);
/// <summary>
/// The connection is created and first read on the worker, so native objects never leave that
/// thread. If the factory or the first read throws, or cancellation wins before the action runs,
/// the session is disposed and the exception is rethrown.
/// </summary>
internal static async Task<AtemSession> ConnectAsync(string address,Func<Action<bool>,IAtemConnection> factory,CancellationToken cancellationToken=default)
{ArgumentException.ThrowIfNullOrWhiteSpace(address);cancellationToken.ThrowIfCancellationRequested();var session=new AtemSession(address,factory);
 try{await session.Enqueue(()=>{session.connection=session.factory(session.OnNativeChange);session.ReadState();},cancellationToken).ConfigureAwait(false);return session;}
 catch{await session.DisposeAsync().ConfigureAwait(false);throw;}}
/// <summary>
/// Queues an empty action, so the command checks the connection and then re-reads and publishes
/// state.
/// </summary>
public Task RefreshAsync(CancellationToken cancellationToken=default)=>Command(_=>{},cancellationToken);
/// <summary>
/// Validation runs on the worker against the current State: an unknown ID gives
/// ArgumentOutOfRangeException and a null name gives ArgumentNullException, each returned as a
/// faulted task.
/// </summary>
public Task SetShortNameAsync(long inputId,string name,CancellationToken cancellationToken=default)=>Command(c=>{Input(inputId);ArgumentNullException.ThrowIfNull(name);c.SetShortName(inputId,name);},cancellationToken);
public Task SetLongNameAsync(long inputId,string name,CancellationToken cancellationToken=default)=>Command(c=>{Input(inputId);ArgumentNullException.ThrowIfNull(name);c.SetLongName(inputId,name);},cancellationToken);
public Task ResetNamesAsync(long inputId,CancellationToken cancellationToken=default)=>Command(c=>{Input(inputId);c.ResetNames(inputId);},cancellationToken);
public Task SetInputConnectorAsync(long inputId,Core.SwitcherConnector connector,CancellationToken cancellationToken=default)=>Command(c=>
{var input=Input(inputId);int value=(int)connector;
 // value&(value-1) is zero only for a single set bit; for example, 4&3 is 0 and is accepted, while
 // 6&5 is 4 and is rejected. The connector must also be within the input's AvailableConnectors,
 // and the input must be External.
 if(input.PortType!=Core.SwitcherPortType.External||value<=0||(value&(value-1))!=0||(input.AvailableConnectors&connector)!=connector)
  throw new ArgumentException("Select one supported external connector.",nameof(connector));
 c.SetInputConnector(inputId,connector);},cancellationToken);
public Task SetAuxSourceAsync(long outputId,long sourceId,CancellationToken cancellationToken=default)=>Command(c=>
{var output=State.AuxOutputs.FirstOrDefault(output=>output.Id==outputId)??throw new ArgumentOutOfRangeException(nameof(outputId));
 ValidateSource(sourceId,output.AvailabilityMask);c.SetAuxSource(outputId,sourceId);},cancellationToken);
public Task SetProgramSourceAsync(int mixEffectIndex,long sourceId,CancellationToken cancellationToken=default)=>Command(c=>
{ValidateSource(sourceId,MixEffect(mixEffectIndex).AvailabilityMask);c.SetProgramSource(mixEffectIndex,sourceId);},cancellationToken);
/// <summary>
/// Optimistic check: state is re-read first, then the request is refused if it was built against
/// another session or if the output's source no longer matches ExpectedSourceId. Cancellation is
/// checked again after the read, just before the native call.
/// </summary>
public Task SelectOutputSourceAsync(Core.SwitcherOutputSelection selection,CancellationToken cancellationToken=default)=>Command(c=>
{ReadState();
 if(selection.ConnectionId!=State.ConnectionId)throw new InvalidOperationException("The switcher connection changed. Select the source again.");
 var output=State.AuxOutputs.FirstOrDefault(output=>output.Id==selection.OutputId)??throw new ArgumentOutOfRangeException(nameof(selection.OutputId));
 if(output.SourceId!=selection.ExpectedSourceId)throw new InvalidOperationException("The output source changed. Select the source again.");
 ValidateSource(selection.SourceId,output.AvailabilityMask);cancellationToken.ThrowIfCancellationRequested();
 c.SetAuxSource(selection.OutputId,selection.SourceId);},cancellationToken);
public Task SetPreviewSourceAsync(int mixEffectIndex,long sourceId,CancellationToken cancellationToken=default)=>Command(c=>
{ValidateSource(sourceId,MixEffect(mixEffectIndex).AvailabilityMask);c.SetPreviewSource(mixEffectIndex,sourceId);},cancellationToken);
public Task CutAsync(int mixEffectIndex,CancellationToken cancellationToken=default)=>Command(c=>{MixEffect(mixEffectIndex);c.Cut(mixEffectIndex);},cancellationToken);
public Task AutoTransitionAsync(int mixEffectIndex,CancellationToken cancellationToken=default)=>Command(c=>{MixEffect(mixEffectIndex);c.AutoTransition(mixEffectIndex);},cancellationToken);
Core.SwitcherInput Input(long id)=>State.Inputs.FirstOrDefault(input=>input.Id==id)??throw new ArgumentOutOfRangeException(nameof(id),id,"Unknown switcher source ID.");
Core.SwitcherMixEffect MixEffect(int index)=>State.MixEffects.FirstOrDefault(me=>me.Index==index)??throw new ArgumentOutOfRangeException(nameof(index));
/// <summary>
/// The source's availability bits must overlap the destination mask; for example, availability
/// 0b010 with mask 0b110 passes, while with mask 0b100 it is rejected. Input also throws for an
/// unknown source ID.
/// </summary>
void ValidateSource(long id,Core.SwitcherAvailability mask)
{if((Input(id).Availability&mask)==0)throw new ArgumentException("The source is unavailable on this destination.",nameof(id));}
/// <summary>
/// The disconnected check guards the connection! dereference, because Disconnect sets the flag
/// before it nulls the connection. The state is re-read after the action, so the change is
/// published before the returned task completes.
/// </summary>
Task Command(Action<IAtemConnection> action,CancellationToken cancellationToken)=>Enqueue(()=>
{if(!State.Connected||Volatile.Read(ref disconnected)!=0)throw new InvalidOperationException("The ATEM is disconnected. Connect a new session.");
 action(connection!);ReadState();},cancellationToken);
/// <summary>
/// The returned task is completed on the worker; continuations run asynchronously so awaiters never
/// execute on the worker thread. Inside the command, disposal and cancellation are re-checked
/// before the action runs, and any OperationCanceledException, including one thrown by the action,
/// marks the task canceled.
/// </summary>
Task Enqueue(Action action,CancellationToken cancellationToken)
{var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
 if(Volatile.Read(ref disposed)!=0)return Task.FromException(new ObjectDisposedException(nameof(AtemSession)));
 Action command=()=>{try{if(Volatile.Read(ref disposed)!=0)throw new ObjectDisposedException(nameof(AtemSession));cancellationToken.ThrowIfCancellationRequested();action();completion.TrySetResult();}catch(OperationCanceledException){completion.TrySetCanceled(cancellationToken);}catch(Exception error){completion.TrySetException(error);}};
 // TryAdd returns false when all 256 slots are taken. It throws InvalidOperationException once
 // CompleteAdding has run, and that case is reported as ObjectDisposedException.
 try{if(!commands.TryAdd(command))return Task.FromException(new InvalidOperationException("The ATEM command queue is full."));Signal();}catch(InvalidOperationException){completion.TrySetException(new ObjectDisposedException(nameof(AtemSession)));}
 return completion.Task;}
/// <summary>
/// disconnected is set before dirty, so when the worker sees dirty it also sees the disconnect.
/// </summary>
void OnNativeChange(bool isDisconnected){if(isDisconnected)Interlocked.Exchange(ref disconnected,1);Interlocked.Exchange(ref dirty,1);Signal();}
/// <summary>
/// The lock keeps Set from touching wake after the worker's finally block has disposed it.
/// </summary>
void Signal(){lock(signalGate){if(!signalClosed)wake.Set();}}
void Run()
{try
  {while(Volatile.Read(ref disposed)==0)
    {if(Interlocked.Exchange(ref dirty,0)!=0&&connection is not null)
      {try{if(Volatile.Read(ref disconnected)!=0)Disconnect("The switcher disconnected.");else ReadState();}catch(Exception error){Disconnect(error.Message);}}
    // Only one command runs per iteration, so pending change notifications are handled between
    // commands. A Signal that arrives between TryTake and WaitOne leaves the event set, so no
    // wake-up is lost.
    if(commands.TryTake(out var command))command();
    else wake.WaitOne();}
  }
 catch(Exception error)
 {Interlocked.Exchange(ref disposed,1);Publish(State with{Connected=false,Error=error.Message});}
 finally
 {commands.CompleteAdding();while(commands.TryTake(out var command))command();
  try{connection?.Dispose();}catch(Exception error){System.Diagnostics.Trace.TraceError("ATEM cleanup: {0}",error);}
  // Order matters: the final state is written before the channel is completed, signalClosed is set
  // before wake is disposed, and stopped is completed last, so DisposeAsync finishes only after
  // cleanup is done.
  Publish(State with{Connected=false});notifications.Writer.TryComplete();lock(signalGate)
 {signalClosed=true;wake.Dispose();}stopped.TrySetResult();}}
 void ReadState()
 {try
  {var value=connection!.ReadState() with{Address=State.Address};
   // A disconnect callback can arrive mid-read; the snapshot is then discarded instead of being
   // published as connected.
   if(Volatile.Read(ref disconnected)!=0)throw new InvalidOperationException("The switcher disconnected while reading state.");
   Publish(value);
    }
 catch(Exception error){Disconnect(error.Message);throw;}}
 void Disconnect(string error)
 {Interlocked.Exchange(ref disconnected,1);Publish(State with{Connected=false,Error=error});
  try{connection?.Dispose();}catch(Exception cleanupError){System.Diagnostics.Trace.TraceError("ATEM cleanup: {0}",cleanupError);}connection=null;}
void Publish(Core.SwitcherState next)
{var previous=State;if(previous.ProductName==next.ProductName&&previous.Connected==next.Connected&&previous.Error==next.Error
 &&previous.OutputsConfigurable==next.OutputsConfigurable&&previous.Inputs.SequenceEqual(next.Inputs)
 &&previous.AuxOutputs.SequenceEqual(next.AuxOutputs)&&previous.MixEffects.SequenceEqual(next.MixEffects)
 &&previous.SourceRoutes.SequenceEqual(next.SourceRoutes))return;
next=next with{Revision=previous.Revision+1,ConnectionId=connectionId};Volatile.Write(ref state,next);notifications.Writer.TryWrite(next);}
/// <summary>
/// The invocation list is copied for each snapshot. A throwing handler is traced and the remaining
/// handlers still run. previous advances only after a snapshot has been delivered, and delivery
/// stops once disposal starts.
/// </summary>
async Task NotifySubscribersAsync(Core.SwitcherState previous)
{await foreach(var state in notifications.Reader.ReadAllAsync().ConfigureAwait(false))
 {if(Volatile.Read(ref disposed)!=0)break;
  foreach(EventHandler<Core.SwitcherStateChangedEventArgs> subscriber in StateChanged?.GetInvocationList()??Array.Empty<Delegate>())
  {if(Volatile.Read(ref disposed)!=0)break;
   try{subscriber(this,new Core.SwitcherStateChangedEventArgs(previous,state));}
   catch(Exception error){System.Diagnostics.Trace.TraceError("ATEM state subscriber: {0}",error);}}
  previous=state;}}
/// <summary>
/// Repeated calls are harmless and return the same task; the task does not wait for the notifier
/// task.
/// </summary>
public ValueTask DisposeAsync(){Interlocked.Exchange(ref disposed,1);Signal();return new(stopped.Task);}}
