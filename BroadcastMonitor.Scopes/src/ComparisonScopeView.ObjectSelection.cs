/*
 * Manages local object selection for a two-source comparison view. A segmenter from
 * ObjectSelectionServices backs a FrozenObjectSelection, which is frozen on the currently
 * presented pair. Its per-source masks are applied to retained images and published as analysis
 * frames, swapped under freezeSync. Overlay clicks become per-source pixel prompts that replace,
 * add or remove objects, or start a brush stroke. Resuming bumps comparisonSelectionEpoch so
 * pending async results and queued LUT callbacks are dropped, then releases frames, leases and
 * mask caches. The same class also tracks a paired pointer for side-by-side view and joins scope
 * graphs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope, IScopeResumeRequest, IScopeSelectionPause, IScopeControls
{
	/// <summary>
	/// Picking up the same segmenter only re-hooks the sources, because firstSource or secondSource
	/// may have changed. A new segmenter first resumes, so frames built from the old one are
	/// released before it is disposed. The timer starts only once the view is loaded.
	/// </summary>
	private void UpdateComparisonSegmenter()
	{
		var segmenter = ObjectSelectionServices.Segmenter;
		if (segmenter == comparisonSegmenter)
		{
			ObserveComparisonSelectionSources();
			return;
		}
		ResumeSelection();
		comparisonSelection?.Dispose();
		comparisonSelection = segmenter is null ? null : new FrozenObjectSelection(segmenter);
		comparisonSegmenter = segmenter;
		ObserveComparisonSelectionSources();
		RefreshComparisonToolVisibility();
		if (segmenter is null) { selectObjects.IsChecked = false; comparisonSelectionTimer.Stop(); }
		else if (IsLoaded) comparisonSelectionTimer.Start();
		alignmentPreview.ClearSelectionPresentation();
		alignmentPreview.Refresh();
		RefreshComparisonSelection();
	}

	private void ObserveComparisonSelectionSources()
	{
		// The ReferenceEquals check keeps the handler from being removed twice, or added twice,
		// when both slots hold the same source object.
		if (observedComparisonFirst is not null) observedComparisonFirst.LutChanged -= ComparisonSelectionLutChanged;
		if (observedComparisonSecond is not null && !ReferenceEquals(observedComparisonFirst, observedComparisonSecond)) observedComparisonSecond.LutChanged -= ComparisonSelectionLutChanged;
		// Sources are watched only while a segmenter exists or auto selection is allowed;
		// otherwise both observed fields become null.
		var monitor = comparisonSegmenter is not null || comparisonAutoAllowed;
		observedComparisonFirst = monitor ? firstSource : null;
		observedComparisonSecond = monitor ? secondSource : null;
		if (observedComparisonFirst is not null) observedComparisonFirst.LutChanged += ComparisonSelectionLutChanged;
		if (observedComparisonSecond is not null && !ReferenceEquals(observedComparisonFirst, observedComparisonSecond))
			observedComparisonSecond.LutChanged += ComparisonSelectionLutChanged;
	}

	/// <summary>
	/// The epoch is read when the event fires, not when the dispatcher runs the callback. If a
	/// resume happens in between, the queued callback does nothing instead of resuming a second
	/// time.
	/// </summary>
	private void ComparisonSelectionLutChanged()
	{
		var epoch = comparisonSelectionEpoch;
		Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
		{
			if (epoch == comparisonSelectionEpoch)
			{
				ResumeSelection();
				alignmentPreview.ClearSelectionPresentation();
				alignmentPreview.Refresh();
			}
		}));
	}

	/// <summary>
	/// Canvas is in normalized overlay coordinates, 0 to 1 on each axis. Each target slot's
	/// normalized image rectangle turns it into a pixel. Example: canvas.X 0.3, area.X 0.2,
	/// area.Width 0.4 give x 0.25, and a 1920-wide image gives pixel 480. If any target misses, the
	/// whole call fails and edits stays null.
	/// </summary>
	private bool TryComparisonObjectPoints(Point canvas, int[] targets, out ObjectSelectionEdit[]? edits)
	{
		edits = null;
		using var pair = alignmentPreview.AcquireSelectionPresentation();
		if (pair is null || canvas.X < 0 || canvas.Y < 0 || canvas.X >= 1 || canvas.Y >= 1) return false;
		var next = new ObjectSelectionEdit[targets.Length];
		for (var index = 0; index < targets.Length; index++)
		{
			var slot = targets[index];
			var area = pair.Alignment.ImageBounds(slot == 0);
			var image = slot == 0 ? pair.First : pair.Second;
			var x = (canvas.X - area.X) / area.Width;
			var y = (canvas.Y - area.Y) / area.Height;
			// The finiteness test rejects a zero-width or zero-height image area, where the
			// division yields infinity or NaN.
			if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || y < 0 || x >= 1 || y >= 1) return false;
			// Every prompt starts as Replace; SelectComparisonObjectsAsync rewrites the operation
			// from the modifier keys.
			next[index] = new ObjectSelectionEdit(slot, new ObjectSelectionPrompt(
				(int)(x * image.Width), (int)(y * image.Height), ObjectSelectionOperation.Replace));
		}
		edits = next;
		return true;
	}

	/// <summary>
	/// An existing selection is kept as is. Otherwise face matching is switched off and the
	/// presented pair is frozen. The pause preference is captured at that moment. The result is
	/// re-read because freezing may still leave no selection.
	/// </summary>
	private bool FreezeComparisonSelection()
	{
		if (HasComparisonSelection) return true;
		using var pair = alignmentPreview.AcquireSelectionPresentation();
		if (pair is null) return false;
		matchFaces.IsChecked = false;
		comparisonSelection.Freeze([pair.NativeFirst, pair.NativeSecond], [pair.First, pair.Second]);
		comparisonAutoPause = ObjectSelectionServices.PauseOnSelection;
		RetainComparisonSelectionPair(pair);
		PublishComparisonSelection();
		return HasComparisonSelection;
	}

	/// <summary>
	/// The leases taken here are released in ResumeComparisonSelectionCore. During an auto freeze
	/// the recorded freeze-checkbox states are left alone, so a resume restores what the user had
	/// before. The native pixel formats feed the mismatch check in RefreshComparisonSelection.
	/// </summary>
	private void RetainComparisonSelectionPair(PresentedComparisonPair pair)
	{
		comparisonInferenceImages = [pair.First.Acquire(), pair.Second.Acquire()];
		if (!comparisonAutoFrozen)
		{
			selectionFirstWasFrozen = freezeFirst.IsChecked ?? false;
			selectionSecondWasFrozen = freezeSecond.IsChecked ?? false;
		}
		comparisonNativeFormats = [pair.NativeFirst.PixelFormat, pair.NativeSecond.PixelFormat];
	}

	private void PublishComparisonSelection()
	{
		var snapshots = comparisonSelection.AcquireSnapshots();
		var next = new VideoFrame[2];
		// Revisions count up from just above long.MinValue; the first publish gets long.MinValue +
		// 1.
		var revision = long.MinValue + Interlocked.Increment(ref nextLocalSelectionRevision);
		try
		{
			for (var index = 0; index < next.Length; index++)
			{
				// When paused, both slots use the retained inference images. Otherwise a slot uses
				// its frozen frame if there is one and falls back to the inference image.
				var image = comparisonAutoPause
					? comparisonInferenceImages![index]
					: index == 0 ? frozenFirst ?? comparisonInferenceImages![0] : frozenSecond ?? comparisonInferenceImages![1];
				using var filtered = new VideoAnalysisSnapshot(image, snapshots[index].Mask);
				// The frame is flagged as held when the pair is paused, or when that source was
				// already frozen as selection began.
				next[index] = filtered.AcquireAnalysisFrame(revision,
					comparisonAutoPause || (index == 0 ? selectionFirstWasFrozen : selectionSecondWasFrozen));
			}
		}
		catch
		{
			// On failure the frames built so far are released before the exception continues. The
			// finally block releases the mask snapshots on both paths.
			ReleaseComparisonLeases(next);
			throw;
		}
		finally
		{
			ReleaseComparisonLeases(snapshots);
		}
		PublishComparisonFrames(next);
	}

	/// <summary>
	/// The frame array is swapped under freezeSync, and the previous array is released only after
	/// the lock is left. localSelectionRevision follows slot 0's revision. The epoch bump and hold
	/// clear make the next render use the new frames.
	/// </summary>
	private void PublishComparisonFrames(VideoFrame[] next)
	{
		VideoFrame[]? obsolete;
		using (freezeSync.EnterScope())
		{
			obsolete = comparisonSelectionFrames;
			comparisonSelectionFrames = next;
			localSelectionRevision = next[0].AnalysisRevision;
		}
		if (obsolete is not null) ReleaseComparisonLeases(obsolete);
		comparisonEpoch++;
		subjectScopeHold.Clear();
		UpdateObjectFreezeControls(comparisonAutoPause);
		InvalidateRender();
		alignmentPreview.Refresh();
		SelectionPauseChanged?.Invoke();
		RefreshComparisonSelection();
	}

	/// <summary>
	/// Public entry point. After the core reset, the auto-freeze prompt is shown again if the auto
	/// tool is still active.
	/// </summary>
	public void ResumeSelection()
	{
		ResumeComparisonSelectionCore();
		if (comparisonAutoToolActive) ShowComparisonAutoFreezePrompt();
	}

	private void ResumeComparisonSelectionCore()
	{
		// Returns early when there is no selection, auto session, auto freeze, pending auto work
		// or active auto tool, so an idle view skips the redraws.
		if (comparisonSelection is null && !comparisonAutoSession && !comparisonAutoFrozen && autoSelectWork is null && !comparisonAutoToolActive) return;
		// Bumping the epoch makes any awaited SelectAsync result and any queued LUT callback
		// discard itself.
		comparisonSelectionEpoch++;
		EndComparisonBrush(false);
		comparisonSelection?.Resume();
		comparisonAutoSession = false;
		var hadAutoFreeze = comparisonAutoFrozen;
		comparisonAutoFrozen = false;
		autoSelectTimer?.Stop();
		ResetComparisonAutoLabels();
		comparisonSelectionHint = null;
		comparisonNativeFormats = null;
		VideoFrame[]? selectionFrames;
		VideoFrame[]? inferenceImages;
		// Both arrays are taken out under the lock and released afterwards, mirroring
		// PublishComparisonFrames.
		using (freezeSync.EnterScope())
		{
			selectionFrames = comparisonSelectionFrames;
			comparisonSelectionFrames = null;
			inferenceImages = comparisonInferenceImages;
			comparisonInferenceImages = null;
			localSelectionRevision = 0;
		}
		foreach (var cache in comparisonLiveSelection) cache.Clear();
		// Freeze controls are restored only if frames had been published or an auto freeze was
		// active.
		if (selectionFrames is not null || hadAutoFreeze) UpdateObjectFreezeControls(false);
		if (selectionFrames is not null) ReleaseComparisonLeases(selectionFrames);
		if (inferenceImages is not null) ReleaseComparisonLeases(inferenceImages);
		ReleaseComparisonAutoPlayback();
		comparisonObjectMasks.Children.Clear();
		foreach (var image in comparisonMaskImages) image.Source = null;
		// Clearing the drawn-mask and bitmap caches forces DrawComparisonObjectMasks to rebuild
		// overlays for the next selection.
		Array.Clear(drawnComparisonMasks);
		Array.Clear(comparisonMaskBitmaps);
		comparisonEpoch++;
		InvalidateRender();
		alignmentPreview?.Refresh();
		SelectionPauseChanged?.Invoke();
		RefreshComparisonSelection();
	}

	/// <summary>
	/// updatingFreezeControls stays true only while the checkboxes change, and the finally block
	/// resets it even if a setter throws. With enabled true, all boxes are checked and locked,
	/// except the auto-frozen source slot and freezeBoth during an auto freeze. With enabled false,
	/// they unlock and return to the recorded states.
	/// </summary>
	private void UpdateObjectFreezeControls(bool enabled)
	{
		updatingFreezeControls = true;
		try
		{
			freezeFirst.IsEnabled = !enabled || comparisonAutoFrozen && autoSelectSourceFreezeSlot == 0;
			freezeSecond.IsEnabled = !enabled || comparisonAutoFrozen && autoSelectSourceFreezeSlot == 1;
			freezeBoth.IsEnabled = !enabled || comparisonAutoFrozen;
			freezeFirst.IsChecked = enabled || selectionFirstWasFrozen;
			freezeSecond.IsChecked = enabled || selectionSecondWasFrozen;
			freezeBoth.IsChecked = (freezeFirst.IsChecked ?? false) && (freezeSecond.IsChecked ?? false);
		}
		finally { updatingFreezeControls = false; }
	}

	/// <summary>
	/// Alt, Windows, and Ctrl together with Shift are rejected. Target index 1 selects source 1,
	/// index 2 selects source 2, and any other value selects both.
	/// </summary>
	internal async Task<bool> SelectComparisonObjectsAsync(Point canvas, ModifierKeys modifiers)
	{
		if (comparisonSelection is null || selectObjects.IsChecked != true ||
			(modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) != 0 ||
			modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) return false;
		var targets = objectTargets.SelectedIndex == 1 ? [0] : objectTargets.SelectedIndex == 2 ? new[] { 1 } : new[] { 0, 1 };
		if (!TryComparisonObjectPoints(canvas, targets, out var edits))
		{
			comparisonSelectionHint = "Point must be inside every targeted source; choose one source to correct it.";
			RefreshComparisonSelection();
			return false;
		}
		comparisonSelectionHint = null;
		if (!FreezeComparisonSelection()) return false;
		// On a plain click, if any target already has a mask, no new segmentation runs. A click
		// inside every targeted mask keeps the selection, while a click outside any of them, or on
		// a target without a mask, clears those targets. Both cases return true.
		if (modifiers == ModifierKeys.None)
		{
			var snapshots = comparisonSelection.AcquireSnapshots();
			try
			{
				if (targets.Any(slot => snapshots[slot].Mask is not null))
				{
					if (edits!.Any(edit => !snapshots[edit.Slot].Mask?.Includes(edit.Prompt.X, edit.Prompt.Y) ?? true))
					{
						comparisonSelection.Clear(targets);
						PublishComparisonSelection();
						RefreshComparisonSelection();
					}
					return true;
				}
			}
			finally { ReleaseComparisonLeases(snapshots); }
		}
		// Control adds and Shift removes. Because Control with Shift was rejected above, only one
		// can be set here.
		var operation = modifiers.HasFlag(ModifierKeys.Control) ? ObjectSelectionOperation.Add :
			modifiers.HasFlag(ModifierKeys.Shift) ? ObjectSelectionOperation.Remove : ObjectSelectionOperation.Replace;
		edits = edits!.Select(edit => edit with { Prompt = edit.Prompt with { Operation = operation } }).ToArray();
		var epoch = comparisonSelectionEpoch;
		var result = comparisonSelection.SelectAsync(edits);
		// Refreshing before the await lets the status show the pending request.
		RefreshComparisonSelection();
		var changed = await result;
		// If a resume happened during the await, the epoch differs and the late result is dropped.
		if (epoch != comparisonSelectionEpoch || !HasComparisonSelection) return false;
		if (changed) PublishComparisonSelection();
		RefreshComparisonSelection();
		return changed && HasComparisonSelection;
	}

	/// <summary>
	/// Holding Space leaves the event unhandled, so the overlay can be used for something other
	/// than selection. This async void handler catches every exception itself and shows the message
	/// in the status text.
	/// </summary>
	private async void ComparisonObjectMouseDown(object sender, MouseButtonEventArgs args)
	{
		if (selectObjects.IsChecked != true || Keyboard.IsKeyDown(Key.Space)) return;
		args.Handled = true;
		var point = AlignmentPoint(args.GetPosition(alignmentOverlay));
		var modifiers = Keyboard.Modifiers;
		if ((modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) != 0 || modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) return;
		try
		{
			if (comparisonObjectMode.SelectedIndex == 1)
			{
				// Brush mode needs a single source. Target index 1 or 2 becomes brush slot 0 or 1,
				// the first point is stored in that source's pixels, and Control switches to
				// erasing.
				if (objectTargets.SelectedIndex == 0)
				{
					comparisonSelectionHint = "Choose Source 1 or Source 2 for brush correction.";
					RefreshComparisonSelection();
					return;
				}
				comparisonBrushSlot = objectTargets.SelectedIndex - 1;
				if (!TryComparisonObjectPoints(point, [comparisonBrushSlot], out var edits)
				    || !FreezeComparisonSelection()) return;
				comparisonBrushPath.Clear();
				comparisonBrushPath.Add(new(edits![0].Prompt.X, edits[0].Prompt.Y));
				comparisonBrushErase = modifiers.HasFlag(ModifierKeys.Control);
				// Brushing counts as started only if mouse capture succeeds.
				comparisonBrushing = alignmentOverlay.CaptureMouse();
				return;
			}
			await SelectComparisonObjectsAsync(point, modifiers);
		}
		catch (Exception exception) { comparisonSelectionStatus.Text = "Selection failed • " + exception.Message; }
	}

	/// <summary>
	/// Ending without apply, as a resume does, throws the stroke away. With apply, the stroke is
	/// painted into the chosen slot and republished.
	/// </summary>
	private void EndComparisonBrush(bool apply)
	{
		if (!comparisonBrushing) return;
		comparisonBrushing = false;
		if (alignmentOverlay.IsMouseCaptured) alignmentOverlay.ReleaseMouseCapture();
		if (apply && HasComparisonSelection)
		{
			comparisonSelection.PaintStroke(comparisonBrushSlot, comparisonBrushPath, (int)comparisonBrushRadius.Value, comparisonBrushErase);
			PublishComparisonSelection();
		}
		comparisonBrushPath.Clear();
	}

	private void RefreshComparisonSelection()
	{
		if (comparisonSelection is null || comparisonAutoToolActive)
		{
			if (comparisonClearToolbar is not null) comparisonClearToolbar.Visibility = Visibility.Collapsed;
			return;
		}
		if (HasComparisonSelection && comparisonInferenceImages is not null)
		{
			// The selection is dropped when a live source's size or pixel format no longer matches
			// the retained images, because the masks would no longer line up.
			using var first = firstSource?.AcquireUnprocessed();
			using var second = secondSource?.AcquireUnprocessed();
			if (first is not null && (first.Width != comparisonInferenceImages[0].Width || first.Height != comparisonInferenceImages[0].Height
			                          || first.PixelFormat != comparisonNativeFormats![0])
			    || second is not null && (second.Width != comparisonInferenceImages[1].Width || second.Height != comparisonInferenceImages[1].Height
			                              || second.PixelFormat != comparisonNativeFormats![1]))
			{
				ResumeSelection();
				return;
			}
		}
		var hasSelection = HasComparisonSelection;
		RefreshComparisonToolVisibility();
		comparisonUndo.IsEnabled = hasSelection && comparisonSelection.UndoCount > 0;
		comparisonClear.IsEnabled = comparisonResume.IsEnabled = hasSelection;
		if (!hasSelection)
		{
			comparisonClearToolbar.Visibility = Visibility.Collapsed;
			comparisonSelectionStatus.Text = comparisonSelectionHint ?? "No local object selection • select corresponding objects in the source preview";
			comparisonObjectMasks.Children.Clear();
			return;
		}
		var snapshots = comparisonSelection.AcquireSnapshots();
		try
		{
			// The clear toolbar appears only when at least one source has a mask. A slot without a
			// mask is reported as "all" pixels.
			comparisonClearToolbar.Visibility = snapshots.Any(snapshot => snapshot.Mask is not null) ? Visibility.Visible : Visibility.Collapsed;
			comparisonSelectionStatus.Text =
				$"{(comparisonAutoPause ? "Pair frozen" : "Live • fixed masks • no tracking")} • {comparisonSelection.Status}\n" +
				$"Source 1: {snapshots[0].Mask?.IncludedPixels.ToString() ?? "all"} pixels\nSource 2: {snapshots[1].Mask?.IncludedPixels.ToString() ?? "all"} pixels" +
				(comparisonSelection.Error is { } error ? "\n" + error : "");
			if (comparisonSelectionHint is not null) comparisonSelectionStatus.Text += "\n" + comparisonSelectionHint;
		}
		finally { ReleaseComparisonLeases(snapshots); }
		DrawComparisonObjectMasks();
	}

	/// <summary>
	/// Image elements are added to the canvas on the first draw after a clear. A mask bitmap is
	/// rebuilt only when the snapshot's mask reference changes, in lime for source 1 and magenta
	/// for source 2. Normalized bounds are scaled by the overlay's actual size.
	/// </summary>
	private void DrawComparisonObjectMasks()
	{
		if (comparisonAutoToolActive || comparisonSelection is null || !HasComparisonSelection || alignmentPreview is null) return;
		using var pair = alignmentPreview.AcquireSelectionPresentation();
		if (pair is null) return;
		if (comparisonObjectMasks.Children.Count == 0)
			foreach (var image in comparisonMaskImages) comparisonObjectMasks.Children.Add(image);
		var snapshots = comparisonSelection.AcquireSnapshots();
		try
		{
			for (var index = 0; index < snapshots.Length; index++)
			{
				if (!ReferenceEquals(snapshots[index].Mask, drawnComparisonMasks[index]))
				{
					drawnComparisonMasks[index] = snapshots[index].Mask;
					comparisonMaskBitmaps[index] = VideoPreviewView.MaskOverlay(snapshots[index].Mask,
						index == 0 ? Colors.Lime : Colors.Magenta);
				}
				var bounds = AlignmentPreviewBounds(pair.Alignment.ImageBounds(index == 0), index == 0);
				var image = comparisonMaskImages[index];
				image.Source = comparisonMaskBitmaps[index];
				image.Width = Math.Max(0, bounds.Width * alignmentOverlay.ActualWidth);
				image.Height = Math.Max(0, bounds.Height * alignmentOverlay.ActualHeight);
				Canvas.SetLeft(image, bounds.X * alignmentOverlay.ActualWidth);
				Canvas.SetTop(image, bounds.Y * alignmentOverlay.ActualHeight);
				image.Clip = AlignmentCellClip(bounds, index == 0, image.Width, image.Height);
			}
		}
		finally { ReleaseComparisonLeases(snapshots); }
	}

	/// <summary>
	/// Settings are written only while a segmenter exists, using invariant culture so they parse
	/// the same on any locale.
	/// </summary>
	private void CaptureObjectComparisonSettings(Dictionary<string,string> settings)
	{
		if (comparisonSegmenter is null) return;
		settings["objects.tool"] = (selectObjects.IsChecked ?? false).ToString();
		settings["objects.target"] = objectTargets.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
		settings["objects.mode"] = comparisonObjectMode.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
		settings["objects.radius"] = ((int)comparisonBrushRadius.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	private void RestoreObjectComparisonSettings(IReadOnlyDictionary<string,string> settings)
	{
		if (comparisonSegmenter is null) return;
		// Restored values are clamped: target 0–2, mode 0–1, brush radius 1–128. Entries that are
		// missing or fail to parse are skipped.
		if (settings.TryGetValue("objects.target", out var target) && int.TryParse(target, out var targetValue)) objectTargets.SelectedIndex = Math.Clamp(targetValue, 0, 2);
		if (settings.TryGetValue("objects.mode", out var mode) && int.TryParse(mode, out var modeValue)) comparisonObjectMode.SelectedIndex = Math.Clamp(modeValue, 0, 1);
		if (settings.TryGetValue("objects.radius", out var radius) && int.TryParse(radius, out var radiusValue)) comparisonBrushRadius.Value = Math.Clamp(radiusValue, 1, 128);
		if (settings.TryGetValue("objects.tool", out var tool) && bool.TryParse(tool, out var toolValue)) selectObjects.IsChecked = toolValue;
	}

	private void InitializeSideBySidePointer()
	{
		// The pointer overlay shares the presenter's grid cell and ignores hit testing.
		pairedPointer = new PairedPointer(this) { IsHitTestVisible = false, ClipToBounds = true };
		Grid.SetRow(pairedPointer, Grid.GetRow(presenter)); Grid.SetColumn(pairedPointer, Grid.GetColumn(presenter));
		Children.Add(pairedPointer);
		// Passing true for handledEventsToo keeps pointer tracking working even when child
		// elements handle the mouse move.
		presenter.AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler((_, e) => UpdateSideBySidePointer(e.GetPosition(presenter))), true);
		presenter.MouseLeave += (_, _) => HideSideBySidePointer();
		presenter.SizeChanged += (_,_) => HideSideBySidePointer();
		Unloaded += (_,_) => HideSideBySidePointer();
	}

	private void HideSideBySidePointer()
	{
		if (pairedPointer is null) return;
		pairedPointer.Position = null;
		pairedPointer.InvalidateVisual();
	}

	/// <summary>
	/// The position is normalized to the picture bounds. It is null when side-by-side is off, the
	/// bounds are empty or the point lies outside them.
	/// </summary>
	internal void UpdateSideBySidePointer(Point point)
	{
		var bounds = PictureImageBounds();
		pairedPointer.Position = SideBySideActive && bounds.Width > 0 && bounds.Height > 0 && bounds.Contains(point)
			? new Point((point.X - bounds.X) / bounds.Width, (point.Y - bounds.Y) / bounds.Height) : null;
		pairedPointer.InvalidateVisual();
	}

	/// <summary>
	/// Maps a pointer to the matching point in both halves. Example with no crop: X 0.3 and X 0.8
	/// both give 0.3 and 0.8. In combined mode the width is split at 0.64: X 0.8 falls in the right
	/// region with scale 0.36 and gives 0.8 and 0.98.
	/// </summary>
	internal static Point[] PairedPositions(Point position, Rect crop, bool combined = false)
	{
		var sourceX = crop.X + position.X * crop.Width;
		var sourceY = crop.Y + position.Y * crop.Height;
		var left = combined && sourceX >= 0.64 ? 0.64 : 0;
		var scale = combined ? left == 0 ? 0.64 : 0.36 : 1;
		var relative = (sourceX - left) / scale;
		// Within a region, x is the pointer's fraction inside its own half: relative 0.8 gives 1.6
		// − 1 = 0.6.
		var x = relative * 2 - (relative >= 0.5 ? 1 : 0);
		return
		[
			new Point((left + x / 2 * scale - crop.X) / crop.Width, (sourceY - crop.Y) / crop.Height),
			new Point((left + (x + 1) / 2 * scale - crop.X) / crop.Width, (sourceY - crop.Y) / crop.Height),
		];
	}

	protected override void OnPresentationViewportChanged() => pairedPointer?.InvalidateVisual();

	/// <summary>
	/// Rents a frame with the other half's size, sequence and timestamp, marked without signal, and
	/// zeroes its pixel bytes.
	/// </summary>
	private static ScopeFrame EmptySideBySideHalf(ScopeFrame other)
	{
		var half = ScopeFrame.Rent(other.Width, other.Height, other.DisplayAspectRatio, other.SourceSequence, other.SourceTimestamp,
			false, VideoColorSpace.Rec709);
		var bytes = half.WritableBuffer.AsSpan(0, half.RowBytes * half.Height);
		bytes.Clear();
		return half;
	}

	/// <summary>
	/// Copies each waveform row and puts the matching vector row right after it, giving a frame as
	/// wide as both. Row count and metadata come from the waveform. GPU graphs are attached when
	/// either input has them, and the rented frame is disposed if copying fails.
	/// </summary>
	private static ScopeFrame JoinScopeGraphs(ScopeFrame waveform, ScopeFrame vector, double aspectRatio)
	{
		var joined = ScopeFrame.Rent(waveform.Width + vector.Width, waveform.Height, aspectRatio,
			waveform.SourceSequence, waveform.SourceTimestamp, waveform.HasSignal, VideoColorSpace.Rec709);
		try
		{
			for (var row = 0; row < joined.Height; row++)
			{
				waveform.Pixels.Span.Slice(row * waveform.RowBytes, waveform.RowBytes)
					.CopyTo(joined.WritableBuffer.AsSpan(row * joined.RowBytes));
				vector.Pixels.Span.Slice(row * vector.RowBytes, vector.RowBytes)
					.CopyTo(joined.WritableBuffer.AsSpan(row * joined.RowBytes + waveform.RowBytes));
			}
			if (waveform.HasGpuContent || vector.HasGpuContent) joined.SetGraphs(waveform, vector);
			return joined;
		}
		catch { joined.Dispose(); throw; }
	}
}
