/*
 * Handles the UI events, drawing helpers and automation controls for an audio scope view that is
 * itself a WPF Grid. Most handlers end in one of three actions: rebuild the phase drawing state
 * with PreparePhase and then invalidate the phase element, push settings to the worker with
 * RefreshWorkerSettings, or redraw the meters. Changes that alter routing increment
 * routingRevision, a value that MeterDrawingKey also carries. The fields soloChannel and
 * externalSolo are shared by the mouse handlers, window deactivation and unloading, and only
 * EndChannelSolo clears them. Loading hooks the owning window and starts the worker only when
 * state exists, and unloading undoes these steps.
 */
using BroadcastMonitor.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes
{
public sealed partial class AudioScopeView:Grid,IScopeColorInspection,IScopeView,IScopeFrameSource,IScopeRegionInspection,IAudioPlaybackScope,IScopeReferences,IScopeControls
    {
 /// <summary>
 /// These brushes and pens are static, so they are built once and shared by every instance of the
 /// view.
 /// </summary>
 private static readonly System.Windows.Media.Brush BackgroundBrush=FrozenBrush(11,16,20);
 private static readonly System.Windows.Media.Brush GridBrush=FrozenBrush(43,58,65);
 private static readonly System.Windows.Media.Brush Green=FrozenBrush(65,218,139);
 private static readonly System.Windows.Media.Brush Yellow=FrozenBrush(246,200,70);
        private static readonly System.Windows.Media.Brush Red=FrozenBrush(244,80,85);
 private static readonly System.Windows.Media.Brush LabelBrush=FrozenBrush(178,197,206);
 private static readonly System.Windows.Media.Brush RouteOneBrush=FrozenBrush(67,156,220);
 private static readonly System.Windows.Media.Brush RouteTwoBrush=FrozenBrush(183,112,214);
 private static readonly Pen CellBorderPen=ScopeDrawingResources.FrozenPen(LabelBrush,0.7);
 private static readonly Pen CellDividerPen=ScopeDrawingResources.FrozenPen(BackgroundBrush,0.7);
 private static readonly Pen MarkerOutlinePen=ScopeDrawingResources.FrozenPen(BackgroundBrush);
 private static readonly Pen PianoLinePen=ScopeDrawingResources.FrozenPen(LabelBrush,0.5);
 private static readonly Pen PeakOverloadPen=ScopeDrawingResources.FrozenPen(Red);
 private static readonly Pen PeakHoldPen=ScopeDrawingResources.FrozenPen(Yellow);
 private static readonly int[] HistoryTickAges={300,120,60,30,20,10,0};
 private static readonly Brush HistoryMomentary=FrozenBrush(255,170,60),
 HistoryShortTerm=FrozenBrush(255,95,165),
 HistoryIntegrated=FrozenBrush(235,235,245);
 /// <summary>
 /// The values ascend, and DrawWaterfallTimeTicks relies on this order when it spaces labels
 /// against the previously drawn one.
 /// </summary>
 private static readonly int[] WaterfallTickSeconds=
 {0,1,2,3,5,10,15,20,30,45,60};
 private void MeterMouseDown(object sender,System.Windows.Input.MouseButtonEventArgs args)
=>MeterClicked(args);
 private void MeterMouseUp(object sender,System.Windows.Input.MouseButtonEventArgs args)
{
 // Only a solo started by the mouse ends on release, and an external solo stays active; setting
 // Handled stops the event from bubbling further.
 if(soloChannel<0||externalSolo)return;
 EndChannelSolo();args.Handled=true;
}
 private void MeterMouseLeave(object sender,System.Windows.Input.MouseEventArgs e){
 // Leaving the meters with the button still held would otherwise leave a mouse-started solo
 // running.
 if(!externalSolo)EndChannelSolo();
 }
 private void SplitCompleted(object sender,
 System.Windows.Controls.Primitives.DragCompletedEventArgs e)=>
 SaveMeterSplit();
 private void SplitterKeyDown(object sender,
 System.Windows.Input.KeyEventArgs args)
{
 // Left and Right move the splitter from the keyboard, so the split is saved after each press;
 // other keys save nothing.
 switch(args.Key){
 case System.Windows.Input.Key.Left:
 case System.Windows.Input.Key.Right:SaveMeterSplit();break;
 }
}
 private void ResetMeterSplit(object sender,
 System.Windows.Input.MouseButtonEventArgs args)
{
 // NaN clears the stored fraction before FitMeters lays the meters out again.
 meterFraction=double.NaN;FitMeters();args.Handled=true;
}
 private void UpdateRegions(object sender,
 System.Windows.SizeChangedEventArgs e)=>UpdateRegionTransform();
 private void ChannelsChanged()=>phase.InvalidateVisual();
 private void ChannelCountChanged(object sender,
 System.Windows.Controls.SelectionChangedEventArgs e)
{
 // Selection changes are ignored while refreshingChannelCount is set.
 if(refreshingChannelCount)return;
 pendingChannelCount=null;
 // Solo ends first because the soloed channel index may not survive the new channel count.
 EndChannelSolo();
 // Both revisions are bumped with Interlocked so the increments are atomic; ResetAnalysis receives
 // null when no state is loaded.
 Interlocked.Increment(ref routingRevision);
 Interlocked.Increment(ref programRoutingRevision);
 RefreshWorkerSettings();ResetAnalysis(state?.Source);
}
 private void ListenChecked(object sender,RoutedEventArgs e)
{
 // The tooltip and automation name describe what the next click does, and they change together
 // with the enabled state of monitor output.
 listen.ToolTip="Stop listening to the program audio buses";
 AutomationProperties.SetName(listen,"Stop listening to the program audio buses");
 monitorOutput.SetEnabled(true);
}
 private void ListenUnchecked(object sender,RoutedEventArgs e)
{
 listen.ToolTip="Listen to PGM L/R";
 AutomationProperties.SetName(listen,"Listen to the program audio buses");
 monitorOutput.SetEnabled(false);
}
 private void NumericValueChanged(object sender,
 System.Windows.Controls.SelectionChangedEventArgs e)
=>RefreshWorkerSettings();
 private void DisplayChanged()
{
 PreparePhase();phase.InvalidateVisual();
}
 private void TraceContrastChanged()
{
 PreparePhase();phase.InvalidateVisual();
}
 private void PhaseGeometryChanged()
{
 PreparePhase();phase.InvalidateVisual();
}
 private void ZoomWheel(double factor,System.Windows.Point origin)
{
 // Wheel zoom applies only in region 0. In other displays the wheel scales through WheelShortcuts,
 // while history, RTA, waveform and surround zoom the graph around the pointer origin.
 if(scopeRegion!=0)return;
 if(!IsHistory&&!IsRta&&!IsWaveform&&!IsSurround){
 WheelShortcuts.ZoomScale(factor);return;
 }
 ZoomGraph(factor,origin);
}
 private bool IsGraphZoomed()=>scopeRegion==0&&graphNavigation.Zoom>1;
 /// <summary>
 /// Each step moves persistence by 5 points, clamped to 0–95; for example, 92 with 2 steps gives
 /// 102, which clamps to 95.
 /// </summary>
 private void AdjustPersistence(int steps)=>
 phasePersistence.Value=Math.Clamp(phasePersistence.Value+steps*5.0,0,95);
 /// <summary>
 /// The patterns match exact modifier sets: Shift or Ctrl+Shift is blocked in history, RTA and
 /// surround, Ctrl alone is blocked only in surround, and any other combination, including none, is
 /// allowed.
 /// </summary>
 private bool WheelShortcutEnabled(ModifierKeys modifiers)=>modifiers switch{
 ModifierKeys.Shift or (ModifierKeys.Control|ModifierKeys.Shift)=>
 !IsHistory&&!IsRta&&!IsSurround,
 ModifierKeys.Control=>!IsSurround,
 _=>true,
 };
 private bool IsOverScope(MouseWheelEventArgs args)=>
 new Rect(phase.RenderSize).Contains(args.GetPosition(phase));
 private void PhaseIntensityChanged(object sender,
 RoutedPropertyChangedEventArgs<double> e)
{
 // Math.Round uses banker's rounding by default, so 42.6 shows as 43% and 42.5 shows as 42%.
 phaseIntensityReadout.Text=$"{(int)Math.Round(phaseIntensity.Value)}%";
 PreparePhase();phase.InvalidateVisual();
}
 private void PhaseXyChanged(object sender,RoutedEventArgs e)
{
 PreparePhase();phase.InvalidateVisual();
}
 private void PhasePersistenceChanged(object sender,
 RoutedPropertyChangedEventArgs<double> e)
{
 int percent=(int)Math.Round(phasePersistence.Value);
 // Any value that rounds to 0, such as 0.4, shows as Off.
 phasePersistenceReadout.Text=percent==0?"Off":$"{percent}%";
 PreparePhase();phase.InvalidateVisual();
}
 private void PhaseOptionChanged(object sender,RoutedEventArgs e)
{
 PreparePhase();phase.InvalidateVisual();
}
 private void InspectionChanged(object sender,
 System.Windows.Controls.SelectionChangedEventArgs e)
{
 // Cached waveform and phase readings are emptied before the worker is refreshed, so readings from
 // the previous inspection are never drawn with the new one.
 UpdateInspectionEffect();
 Interlocked.Increment(ref routingRevision);
 ResetSoftwareRendering();
 waveformReading=Array.Empty<double[]>();
 phaseReading=new(Array.Empty<AudioPhasePoint>(),double.NaN);
 RefreshWorkerSettings();UpdateSchedule();PreparePhase();PrepareWaterfall();
 phase.InvalidateVisual();
}
 private void MeterLayoutChanged(object sender,
 System.Windows.Controls.SelectionChangedEventArgs e)
=>FitMeters();
 private void GridIntensityChanged()
{
 // Alpha scales the capped percent to a byte; for example, 60 gives 255*60/100 = 153. The RGB base
 // matches GridBrush and is passed through Brightness.
 gridPen=ScopeDrawingResources.FrozenPen(new SolidColorBrush(
 System.Windows.Media.Color.FromArgb((byte)(255*Math.Min(100,
 gridIntensity.Percent)/100),
 gridIntensity.Brightness(43),gridIntensity.Brightness(58),
 gridIntensity.Brightness(65))));
    phase.InvalidateVisual();
 }
 private void HistoryChanged(object sender,RoutedEventArgs e)=>phase.InvalidateVisual();
 private void WaveformChanged(object sender,RoutedEventArgs e)=>phase.InvalidateVisual();
 private void TruePeakChanged(object sender,RoutedEventArgs e)=>UpdateQualityCard();
 private void ShowQualityChanged(object sender,RoutedEventArgs e)=>UpdateQualityCard();
 /// <summary>
 /// Both loudness handlers redraw the meters and present the current readings against the selected
 /// target.
 /// </summary>
 private void LoudnessChanged()
{meters.InvalidateVisual();
 levelCard.Present(qualityReadings,SelectedLoudnessTarget);}
 private void LoudnessTargetChanged(object sender,
 SelectionChangedEventArgs e)
{meters.InvalidateVisual();
 levelCard.Present(qualityReadings,SelectedLoudnessTarget);}
 private void ViewLoaded(object sender,RoutedEventArgs e)
{
 // Quality analysis runs only when it is enabled and not suspended, and when the view is visible,
 // output is on or FrameReady has a subscriber.
 qualityActive=qualityEnabled&&!displaySuspended&&(IsVisible||outputEnabled
 ||FrameReady!=null);HookSoloWindow();
 // The window hook happens before the state check so solo can end on deactivation even without
 // state, while the worker and schedule start only once state exists.
 if(state==null)return;StartWorker();UpdateSchedule();}
 private void ViewUnloaded(object sender,RoutedEventArgs e)
{
 // Unloading clears quality and solo before stopping the schedule and worker, then resets
 // rendering and monitor output.
 qualityActive=false;EndChannelSolo();UnhookSoloWindow();
 StopSchedule();StopWorker();ResetSoftwareRendering();monitorOutput.Reset();
}
 private void ViewVisibilityChanged(object sender,
 DependencyPropertyChangedEventArgs e)=>UpdateSchedule();
 private void MetersSizeChanged(object sender,SizeChangedEventArgs e)=>FitMeters();
 private void SourceSizeChanged(object sender,SizeChangedEventArgs e)
{
 PreparePhase();PrepareWaterfall();phase.InvalidateVisual();}
 private void ResetInputPeaks(object sender,RoutedEventArgs e)=>ResetPeakHolds();

 private void EndChannelSolo()
{
 // This is a no-op when nothing is soloed. Otherwise it clears both solo flags, sends -1 to
 // monitor output, releases any mouse capture held by the meters and redraws them.
 if(soloChannel<0)return;
 soloChannel=-1;externalSolo=false;monitorOutput.SetSoloChannel(-1);
 if(meters.IsMouseCaptured)meters.ReleaseMouseCapture();
 meters.InvalidateVisual();
}
 private void HookSoloWindow()
{
 // Unhooking first keeps repeated Loaded events from attaching the handler twice, and GetWindow
 // can return null.
 UnhookSoloWindow();
 soloWindow=System.Windows.Window.GetWindow(this);
 if(soloWindow!=null)soloWindow.Deactivated+=SoloWindowDeactivated;
}
 private void UnhookSoloWindow()
{
 if(soloWindow!=null)soloWindow.Deactivated-=SoloWindowDeactivated;
 soloWindow=null;
}
 private void SoloWindowDeactivated(object sender,EventArgs args)
{
 if(!externalSolo)EndChannelSolo();
}
 private void DrawWaterfallTimeTicks(DrawingContext dc,Rect plot)
{
 // With a 48000 Hz rate this gives 2*1600/48000, about 0.0667 s per row; Math.Max keeps the factor
 // at least 1 for low rates.
 double secondsPerRow=2.0*Math.Max(1,spectrumReading.SampleRate/30)
 /spectrumReading.SampleRate;
 var tickPen=new Pen(LabelBrush,0.75);
 double lastLabel=double.NegativeInfinity;
 foreach(int seconds in WaterfallTickSeconds){
 double y=plot.Top+AudioWaterfallTimeScale.PixelForRow(seconds/secondsPerRow,
 plot.Height);
 dc.DrawLine(tickPen,new System.Windows.Point(plot.Left-4,y),
 new System.Windows.Point(plot.Left,y));
 // Every tick is drawn, but a label is skipped when it is within 13 px of the last label, and
 // labels are clamped above plot.Bottom-10.
 if(y-lastLabel<13)continue;
 Text(dc,seconds.ToString(CultureInfo.InvariantCulture)+"s",8,
 Math.Min(plot.Bottom-10,y-5),9,null);
 lastLabel=y;
 }
}
 private void SurroundMatrixChanged()
{
 Interlocked.Increment(ref routingRevision);
 // The surround reading is reset to Empty so the old matrix is not drawn while the worker
 // recomputes.
 surroundReading=AudioSurroundReading.Empty;RefreshWorkerSettings();
 phase.InvalidateVisual();
}
/// <summary>
/// Record structs compare by value. PixelsPerDip is part of the key because formatted text depends
/// on DPI.
/// </summary>
private readonly record struct TextCacheKey(string Value,double Size,
 System.Windows.Media.Brush Brush,double PixelsPerDip);
 private readonly partial record struct MeterDrawingKey(int Width,int Height,int Channels,
 long RoutingRevision,bool Hold,int Alignment,double LoudnessTarget,
 double DpiX,double DpiY);
 IEnumerable<ScopeControl> IScopeControls.GetControls()
{
 // Ids are lowercase; for example, "RTA + waterfall" maps to "rta" and any other mode is simply
 // lowercased.
 yield return ScopeControl.Choice<string>("display","Display",displayMode,
 mode=>mode switch{
 "RTA + waterfall"=>"rta",
 "Level history"=>"history",
 _=>mode.ToLowerInvariant(),
 },mode=>mode);
 yield return ScopeControl.Choice<string>("channel-count","Channels to analyze",
 channelCount,
 count=>count=="All"?"all":count,count=>count);
 yield return ScopeControl.IndexedChoice("panel-layout","Panels",
 panelLayout,"both","meters","scope");
 yield return ScopeControl.IndexedChoice("ballistics",
 "Meter ballistics",ballistics,"digital","din","bbc");
 yield return ScopeControl.IndexedChoice("alignment","Meter alignment",
 alignment,"ebu","smpte");
 yield return ScopeControl.Toggle("peak-hold","Peak hold",hold);
 yield return ScopeControl.Action("reset-peaks","Reset peaks",ResetPeakHolds);
 yield return ScopeControl.Toggle("true-peak","True peak",
 truePeakMeter);
 yield return ScopeControl.Toggle("quality-cards","Audio quality cards",
 showQualityCard);
 yield return ScopeControl.Toggle("listen",
 "Listen to program audio",listen);
 yield return ScopeControl.Toggle("phase-xy","Phase X/Y",phaseXy,
 ()=>!IsRta&&!IsWaveform&&!IsHistory&&!IsSurround);
 yield return ScopeControl.Number("intensity","Trace intensity",
 phaseIntensity,unit:"%",available:()=>!IsSurround); yield return
 traceContrast.AutomationControl(); yield return
 ScopeControl.Number("persistence","Trace persistence",phasePersistence,
 unit:"%",available:()=>!IsSurround);
 yield return loudnessTargets.LufsControl();
 yield return loudnessTargets.LkfsControl();
 // Without RTA support the RTA-only controls are left out entirely instead of being listed as
 // unavailable.
 if(!allowsRta)yield break;
 yield return ScopeControl.Toggle("piano-guide","Piano note guide",
 pianoNotes,available:()=>IsRta);yield return
 ScopeControl.Choice<object>("fft-size","FFT size",fftSize,option=>option is
 int frequencyBins?frequencyBins.ToString(CultureInfo
 .InvariantCulture):"enhanced-bass",option=>option.ToString(),
 available:()=>IsRta);yield return ScopeControl.Choice<ComboBoxItem>("spectrum-signal",
 "Spectrum signal",spectrumSignal,option=>option.Tag.ToString()!,
 option=>option.Content.ToString()!,available:()=>IsRta);yield return
 ScopeControl.Choice<string>("waterfall","Waterfall",waterfallMode,
 option=>option=="Multi-channel"?"multi-channel":"signal",
 option=>option,available:()=>IsRta);
 yield return ScopeControl.Choice<string>("matrix-rows","Matrix rows",matrixRows,
 MatrixKey,option=>option,
 available:()=>IsSurround);
 yield return ScopeControl.Choice<string>("matrix-columns",
 "Matrix columns",matrixColumns,MatrixKey,
 option=>option,available:()=>IsSurround);
}
 /// <summary>
 /// An en dash becomes a hyphen in the key; for example, "L–R" maps to "L-R".
 /// </summary>
 private static string MatrixKey(string option)=>
 option.Replace('–','-');
}
}
