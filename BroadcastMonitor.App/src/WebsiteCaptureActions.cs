/*
 * Puts monitor panes into states named by scripted actions, choosing behaviour from the action's
 * Kind string and reading Pane, X, Y, Width, Height, Value and Control as that kind needs.
 * Controls are found by walking the visual tree and matching automation names. When a pane's view
 * lacks the requested feature or a target control cannot be found, the action fails with an
 * exception rather than being skipped.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using System.Windows;
using System.Windows.Media;
using System.Text.Json.Serialization;

namespace BroadcastMonitor.App;

internal static class WebsiteCaptureActions
{
 /// <summary>
 /// Depth-first, root first. Nodes that are not FrameworkElements are still descended into, but
 /// they are not yielded.
 /// </summary>
 internal static IEnumerable<FrameworkElement> Elements(DependencyObject root)
 {
  if(root is FrameworkElement element) yield return element;
  for(var index=0;index<VisualTreeHelper.GetChildrenCount(root);index++)
   foreach(var child in Elements(VisualTreeHelper.GetChild(root,index))) yield return child;
 }
 /// <summary>
 /// Only the two asynchronous kinds are handled here; every other kind goes to Apply. A pane whose
 /// view has a different type fails the cast.
 /// </summary>
 internal static async Task ApplyAsync(WebsiteCaptureAction action,IReadOnlyList<ScopePane> panes)
 {
  if(action.Kind=="object-select")await((VideoPreviewView)panes[action.Pane].OutputView).SelectDocumentationObjectAsync(action.Value=="result");
  else if(action.Kind=="metadata-history")((AncillarySnapshotView)panes[action.Pane].OutputView).InspectDocumentationHistory(action.Value=="key");else Apply(action,panes);
 }
 internal static void Apply(WebsiteCaptureAction action,IReadOnlyList<ScopePane> panes)
 {
  var pane=panes[action.Pane];var view=pane.OutputView;
  switch(action.Kind)
  {
   case "region":
    // The frame is held only to read its size, which turns the fractional region into pixels, and
    // it is released when the block ends.
    using(var frame=pane.OutputSource.AcquireForViewing())
    {
     // x and width are rounded down to even values, and the width is at least 2. For example, at a
     // width of 1910, X = 0.3 gives 573, which becomes 572.
     var x=(int)(action.X*frame.Width)&~1;var y=(int)(action.Y*frame.Height);
     var width=Math.Max(2,((int)(action.Width*frame.Width))&~1);var height=Math.Max(1,(int)(action.Height*frame.Height));
     pane.OutputSource.SetAnalysisRegion(new(new(x,y,width,height){Shape=action.Value=="ellipse"?AnalysisRegionShape.Ellipse:AnalysisRegionShape.Rectangle},frame.Width,frame.Height,AnalysisRegionDisplayMode.Highlight));
    }break;
   case "lut-side-by-side":
    // Fails instead of capturing a comparison when no LUT is active.
    var preview=(VideoPreviewView)view;if(!preview.CanCompareLut)throw new InvalidOperationException("The installed LUT did not become active.");
    preview.SetGradeComparison(false,false,false,true);break;
   case "grid-zoom":((IPictureInspection)view).SetPictureGridZoom(int.Parse(action.Value,System.Globalization.CultureInfo.InvariantCulture));break;
   case "scope-region":((IScopeRegionInspection)view).SetScopeRegion(int.Parse(action.Value,System.Globalization.CultureInfo.InvariantCulture));break;
   case "inspect":((RealtimeScopeView)view).InspectDocumentationPoint(new(action.X,action.Y));break;
   case "freeze":pane.SetFrozenForControl(true);break;
   case "scope-control":
    // Single throws if no control, or more than one, has the given Id.
    var control=((IScopeControls)view).GetControls().Single(item=>item.Read().Id==action.Control);
    // Value is converted by the control's kind: none for an action, a bool or an invariant-culture
    // double for those kinds, and the raw string otherwise.
    var state=control.Read();var value=state.Kind=="action"?null:(object?)(state.Kind=="boolean"?bool.Parse(action.Value):state.Kind=="number"?double.Parse(action.Value,System.Globalization.CultureInfo.InvariantCulture):action.Value);
    if(control.Execute(state.Kind=="action",value)!="ok")throw new InvalidOperationException("Capture action unavailable: "+action.Control);break;
   case "open-menu":Elements(pane).OfType<System.Windows.Controls.ComboBox>().Single(item=>System.Windows.Automation.AutomationProperties.GetName(item)==action.Control).IsDropDownOpen=true;break;
   case "audio-solo":if(!((AudioScopeView)view).BeginExternalSolo(int.Parse(action.Value,System.Globalization.CultureInfo.InvariantCulture)))throw new InvalidOperationException("Audio solo fixture has no matching channel.");break;
   case "click":
    // The button must be the only one with this automation name. Clicking it raises ClickEvent
    // directly, so the disabled check above is the only guard.
    var button=Elements(pane).OfType<System.Windows.Controls.Primitives.ButtonBase>().Single(item=>System.Windows.Automation.AutomationProperties.GetName(item)==action.Control);
    if(!button.IsEnabled)throw new InvalidOperationException("Capture button disabled: "+action.Control);button.RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));break;
   case "select-row":
    var grid=Elements(view.Element).OfType<System.Windows.Controls.DataGrid>().First();var row=int.Parse(action.Value,System.Globalization.CultureInfo.InvariantCulture);
    // Rejects indexes past the end of the first grid under the view, so that SelectedIndex is not
    // set to a row that does not exist.
    if(grid.Items.Count<=row)throw new InvalidOperationException("Capture table has insufficient rows.");
    grid.SelectedIndex=row;grid.ScrollIntoView(grid.SelectedItem);break;
   default:throw new InvalidOperationException("Unknown capture action: "+action.Kind);
  };
 }
}
