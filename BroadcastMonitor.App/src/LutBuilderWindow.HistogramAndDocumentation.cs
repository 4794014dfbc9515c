/*
 * Measures the curve-editor histogram off the UI thread from the frame as it was before the
 * creative LUT, and caches it per frame, grade and selection. It also applies a fixed
 * documentation grade and waits until every scope pane has drawn well past it, and it tears the
 * window down for a scripted close. A busy flag lets only one measurement run at a time, and a
 * generation counter drops stale results. The closing flag stops a late result from being stored.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App
{
    partial class LutBuilderWindow
    {
        async void MeasureCurveHistogramAsync()
        {
            LutCurveEditor curveEditor;
            // Stops early when the histogram timer is off, there is no presentation, or no curve
            // editor is active.
            if (!curveHistogramTimer.IsEnabled || presentation == null || (curveEditor = ActiveCurveEditor) == null) return;
            VideoFrame? frame = BroadcastMonitor.Scopes.ScopeSnapshot.AcquirePresentedFrame(Viewer.OutputView);
            try
            {
                VideoFrame? original = frame?.BeforeCreativeLut;
                // Without a signalled pre-LUT frame, the guide is cleared so no stale histogram
                // stays on screen.
                if (original?.HasSignal != true) { ClearCurveHistogram(); return; }
                LutGlobalGrade global = EffectiveGlobal;
                LutCurveHistogram.Selection selection = ((BroadcastMonitor.Scopes.VideoPreviewView)Viewer.OutputView).CurveHistogramSelection(frame);
                CubeLut originalLut = grade.OriginalLut!;
                LutBuilderGrade requested = grade;
                var key = (original.Identity, global, selection, originalLut, requested);
                // Frame identity, global grade and selection are compared by value. The LUT and
                // grade are compared by reference, so each new grade object forces a fresh
                // measurement.
                if (curveHistogram != null && curveHistogramKey.Item1 == key.Item1 && curveHistogramKey.Item2 == key.Item2 && curveHistogramKey.Item3 == key.Item3
                    && ReferenceEquals(curveHistogramKey.Item4, key.Item4) && ReferenceEquals(curveHistogramKey.Item5, key.Item5)) { curveEditor.SetHistogram(curveHistogram.ForCurve(curveEditor.Kind)); return; }
                // Timer ticks that arrive while a measurement is running are skipped.
                if (measuringCurveHistogram) return;
                int generation = curveHistogramGeneration; measuringCurveHistogram = true;
                try
                {
                    LutCurveHistogram histogram = await Task.Run(() => MeasureCurveHistogram(original, global, selection, originalLut, requested));
                    // The result is dropped if closing began, the generation moved on, or the
                    // grade changed during the await.
                    if (closing || generation != curveHistogramGeneration || EffectiveGlobal != global || !ReferenceEquals(requested, grade)) return;
                    curveHistogram = histogram; curveHistogramKey = key;
                    if (curveHistogramTimer.IsEnabled && ActiveCurveEditor is { } active) active.SetHistogram(histogram.ForCurve(active.Kind));
                }
                catch (Exception) { /* Histogram guides are advisory; keep adjusting. */ }
                finally { measuringCurveHistogram = false; }
            }
            finally
            {
                // Runs on every path, including the early returns above.
                frame?.Dispose();
            }
        }

        async Task DocumentThroughPictureZeroAsync(string directory, bool comparison, CancellationToken token)
        {
            BeginEdit();
            Edit(grade.WithGlobal(grade.Global with { Gamma = .8, Saturation = .85 }), true);
            EndEdit();
            await QueuePreviewBakeAsync();
            if (!ReferenceEquals(bakedGrade, grade)) throw new InvalidOperationException("Documentation grade preview did not finish baking.");
            if (comparison) PictureView.SetGradeComparison(true, false, true, false);
            // If the presented sequence is 1000, every pane must reach 1060. The check polls every
            // 50 ms until the token cancels.
            ScopePane[] scopes = [Viewer, .. this.scopes.Select(scope => scope.Item1)]; long need=ScopeSnapshot.GetPresentedMetadata(Viewer.OutputView).Sequence + 60;
            while (scopes.Any(scope => scope.LastDrawnSequence < need) || !ScopeVisualSnapshot.IsReady((FrameworkElement)Content)) await Task.Delay(50, token);
        }

        internal async Task CloseAfterDocumentationAsync()
        {
            closing = true;
            IsEnabled = false;
            bakeTimer.Stop();
            curveHistogramTimer.Stop();
            PictureView.PicturePixelHovered -= UpdateCurvePictureHover;
            UpdateCurvePictureHover(null);
            if (transportHost.Child is FileTransportControl transport) transport.StopDisplaying();
            Viewer.LutPresentationChanged -= PresentationChanged;
            foreach ((ScopePane pane, _) in scopes) retiringScopes.Add(ReleasePaneAsync(pane));
            await Task.WhenAll(retiringScopes);
            // The viewer is released only after all scope panes have finished releasing.
            await ReleasePaneAsync(Viewer);
            await Dispatcher.Yield(DispatcherPriority.Normal);
            // Set just before Close so the close is let through.
            allowClose = true;
            Close();
        }
    }
}
