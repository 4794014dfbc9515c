/*
 * Abstracts one native switcher connection: a state snapshot plus one method per control action.
 * AtemSession calls it only on its worker thread and disposes it on disconnect or shutdown.
 */
namespace BroadcastMonitor.Atem;
using Core=BroadcastMonitor.Core.Switching;
internal interface IAtemConnection:IDisposable{
 Core.SwitcherState ReadState();
 void SetShortName(long id,string name);
 void SetLongName(long id,string name);
 void ResetNames(long id);
 void SetInputConnector(long id,Core.SwitcherConnector connector);
 void SetAuxSource(long id,long source);
 void SetProgramSource(int index,long source);
 void SetPreviewSource(int index,long source);
 void Cut(int index);
 void AutoTransition(int index);}
