/*
 * Adds face matching between two comparison sources, a side-by-side frame joiner and the source
 * toolbar layout. A timer tick runs ScanSubjects, which captures both source frames off the UI
 * thread and finds faces in each with a provider. It then pairs the selected source-1 face with
 * one in source 2, publishes a SubjectPair and sets a target alignment. AnimateSubjectAlignment,
 * hooked to per-frame rendering, eases the live alignment toward that target. ResetSubjects bumps
 * subjectGeneration so scans still in flight discard their results, and subjectPair is swapped
 * with Volatile and Interlocked calls. comparisonEpoch is bumped whenever the pairing changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope, IScopeResumeRequest, IScopeSelectionPause, IScopeControls
{
    /// <summary>
    /// Builds a frame twice as wide as first. Each row of first goes in the left half, and the
    /// right half takes the nearest row of second. For example, if first is 1080 rows and second is
    /// 720, output row 540 reads second row 540*720/1080 = 360. The aspect ratio doubles (16/9
    /// becomes 32/9), and the output is always tagged Rec709 SDR whatever the inputs are.
    /// </summary>
    internal static ScopeFrame JoinSideBySide(ScopeFrame first, ScopeFrame? second)
    {
        var width = first.Width;
        var height = first.Height;
        var frame = ScopeFrame.Rent(width * 2, height, first.DisplayAspectRatio * 2,
            first.SourceSequence, first.SourceTimestamp, first.HasSignal,
            BroadcastMonitor.Core.VideoColorSpace.Rec709, BroadcastMonitor.Core.VideoTransferFunction.Sdr);
        try
        {
            // Clears the whole buffer first, so the right half stays zeroed when second is null or
            // has shorter rows than first.
            var target = frame.WritableBuffer; target.AsSpan(0, frame.RowBytes * height).Clear();
            for (var row = 0; row < height; row++)
            {
                var left = first.Pixels.Span.Slice(row * first.RowBytes, first.RowBytes);
                left.CopyTo(target.AsSpan(row * frame.RowBytes));
                if (second is not null)
                {
                    var rightSource = second.Pixels.Span;
                    // Min clamps the scaled row to second's last row, and copies only the shorter
                    // of the two row widths, so a wider second frame is cut off on the right.
                    rightSource.Slice(Math.Min(second.Height - 1, row * second.Height / height) * second.RowBytes, Math.Min(first.RowBytes, second.RowBytes))
                        .CopyTo(target.AsSpan(row * frame.RowBytes + first.RowBytes));
                }
            }
            // Trace data is attached only when both frames carry a trace source; otherwise the
            // joined frame has none.
            if (first.TraceSource is not null && second?.TraceSource is not null)
            {
                frame.SetTrace(first.TraceSource, first.TraceSettings);
                frame.SetComparisonTrace(second, ComparisonDisplay.SideBySide);
            }
            return frame;
        }
        catch { frame.Dispose(); throw; }
    }

    /// <summary>
    /// Builds the face list panel in a new auto-width column 3 of the alignment pane, collapsed
    /// until matching is turned on. It also wires the toggle, list, timer and load handlers that
    /// start and stop the scanning.
    /// </summary>
    private void InitializeSubjects()
    {
        var panel = new StackPanel { Width = 150, Margin = new Thickness(4, 0, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "Source 1 faces", Margin = new Thickness(3) });
        panel.Children.Add(subjectList); panel.Children.Add(subjectStatus);
        panel.Visibility = Visibility.Collapsed;
        alignmentPane.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(panel, 3); alignmentPane.Children.Add(panel);
        alignmentOverlay.Children.Add(subjectMasks);
        AutomationProperties.SetName(matchFaces, "Match faces across comparison sources");
        AutomationProperties.SetName(subjectList, "Reference source faces");
        subjectList.SetResourceReference(Control.BackgroundProperty, "ControlBrush");
        subjectList.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        subjectList.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        ScrollViewer.SetHorizontalScrollBarVisibility(subjectList, ScrollBarVisibility.Disabled);
        matchFaces.ToolTip = "Local face matching and live rough alignment. Select a source 1 face to compare face ellipse samples. Also supports still references.";
        matchFaces.Checked += (_, _) =>
        {
            // Face matching takes over alignment, so the manual area and overlap controls are
            // disabled and both source-selection toggles are cleared.
            subjectsEnabled = true; panel.Visibility = Visibility.Visible; areaEnabled.IsEnabled = analyzeFullArea.IsEnabled = analyzeOverlap.IsEnabled = false;
            selectAlignmentFirst.IsChecked = selectAlignmentSecond.IsChecked = false;
            // If the view is not loaded yet, the Loaded handler starts the work later instead.
            ResetSubjects(); if (IsLoaded) StartSubjectWork();
        };
        matchFaces.Unchecked += (_, _) =>
        {
            subjectsEnabled = false; panel.Visibility = Visibility.Collapsed; StopSubjectWork(); ResetSubjects();
            areaEnabled.IsEnabled = analyzeFullArea.IsEnabled = analyzeOverlap.IsEnabled = true;
            // Restores the manual selection toggle that matches selectedSource when matching is
            // turned off.
            selectAlignmentFirst.IsChecked = selectedSource == 0; selectAlignmentSecond.IsChecked = selectedSource == 1;
        };
        subjectList.SelectionChanged += (_, _) =>
        {
            // PublishSubjects and ResetSubjects set updatingSubjects while they edit the list, so
            // their programmatic selection changes don't reset the chosen face.
            if (updatingSubjects) return;
            subjectScopeHold.Clear(); selectedSubject = subjectList.SelectedItem is ListBoxItem item && item.Tag is int id ? id : 0;
            // Dropping the pair and target and clearing subjectHasAlignment makes the next
            // successful scan snap to the new face instead of easing from the old one.
            Volatile.Write(ref subjectPair, null); subjectTarget = null; subjectHasAlignment = false; comparisonEpoch++;
            InvalidateRender();
        };
        // ScanSubjects returns at once if a scan is still running, so overlapping ticks never run
        // two scans.
        subjectTimer.Tick += async (_, _) => await ScanSubjects();
        Loaded += (_, _) => { if (subjectsEnabled) StartSubjectWork(); };
        Unloaded += (_, _) => { StopSubjectWork(); ResetSubjects(); };
        alignmentOverlay.SizeChanged += (_, _) => DrawSubjectMasks();
    }

    /// <summary>
    /// The timer is started on every call, but the render handler is attached only once;
    /// animatingSubjects prevents a double subscription. The stamp is reset so the first eased step
    /// does not span the idle time.
    /// </summary>
    private void StartSubjectWork()
    {
        subjectTimer.Start(); if (animatingSubjects) return;
        animatingSubjects = true; animationStamp = Stopwatch.GetTimestamp(); CompositionTarget.Rendering += AnimateSubjectAlignment;
    }

    private void StopSubjectWork()
    {
        subjectTimer.Stop();
        if (!animatingSubjects) return;
        CompositionTarget.Rendering -= AnimateSubjectAlignment; animatingSubjects = false;
    }

    /// <summary>
    /// Runs once per rendered frame and eases the live alignment toward subjectTarget using the
    /// time elapsed since the last frame.
    /// </summary>
    private void AnimateSubjectAlignment(object? sender, EventArgs args)
    {
        var now = Stopwatch.GetTimestamp();
        // Caps the step at 0.1 s so a stall does not jump the alignment in one frame.
        var step = Math.Min(0.1, Stopwatch.GetElapsedTime(animationStamp, now).TotalSeconds);
        // The stamp updates even when the method returns early, so the next step measures only one
        // frame.
        animationStamp = now;
        if (subjectTarget is not { } target || !subjectsEnabled) return;
        var pair = Volatile.Read(ref subjectPair);
        // Easing stops once the pair is 1.5 s old, matching the freshness limit in
        // CurrentSubjectPair.
        if (pair is null || Stopwatch.GetElapsedTime(pair.Updated).TotalSeconds >= 1.5)
            return;
        // Exponential smoothing with a 0.08 s time constant. At 60 Hz the step is about 0.0167 s,
        // so amount = 1 - e^-0.208 ≈ 0.19. At the 0.1 s cap, amount ≈ 0.71.
        var amount = 1 - Math.Exp(-step / 0.08);
        var first = ComparisonSubjectMatching.Smooth(alignment.First, target.First, amount);
        var second = ComparisonSubjectMatching.Smooth(alignment.Second, target.Second, amount);
        // Skips redrawing once neither bound moves any further.
        if (first == alignment.First && second == alignment.Second) return;
        // Aspect ratios snap straight to the target; only the bounds are eased. The area and
        // overlap modes are forced off.
        alignment = alignment with { First = first, Second = second,
            FirstAspect = target.FirstAspect, SecondAspect = target.SecondAspect, UseArea = false, OverlapOnly = false };
        SubjectTrackingChanged(); DrawSubjectMasks();
    }

    private void ResetSubjects()
    {
        subjectScopeHold.Clear();
        // Bumping the generation makes any scan in flight return without publishing when it
        // resumes.
        subjectGeneration++;
        var previous = subjectProvider; subjectProvider = null;
        // During a scan the provider is still in use; that scan's finally block disposes it
        // because subjectProvider no longer refers to it.
        if (!scanningSubjects && previous is not null) previous.Dispose();
        selectedSubject = 0; subjectTarget = null; displayedSubjects = null; subjectHasAlignment = false;
        // Setting the identities to -1 makes the next captured frames count as new for the rate
        // estimate.
        observationStamp = 0; observationHz = 0; observedFirst = observedSecond = -1; Volatile.Write(ref subjectPair, null);
        updatingSubjects = true;
        try { subjectList.Items.Clear(); }
        finally { updatingSubjects = false; }
        subjectMasks.Children.Clear();
        subjectStatus.Text = subjectsEnabled ? "Finding faces… Select a face from source 1." : "Face matching off.";
        comparisonEpoch++; alignmentPreview?.Refresh(); InvalidateRender();
    }

    /// <summary>
    /// Captures a frame from each source, finds faces in both and matches the selected face. On
    /// success it sets the alignment target and pair; otherwise it reports why pairing paused.
    /// </summary>
    private async Task ScanSubjects()
    {
        // A scan needs both sources and matching enabled. scanningSubjects blocks re-entry across
        // the awaits below.
        if (scanningSubjects || !subjectsEnabled || firstSource is null || secondSource is null) return;
        scanningSubjects = true;
        var generation = subjectGeneration;
        var provider = subjectProvider ?? (subjectProvider = new ComparisonFaceProvider());
        try
        {
            (VideoFrame? first, VideoFrame? second) captured;
            var input = firstSource;
            // If acquiring the second frame throws, the first frame is disposed before the
            // exception propagates.
            captured = await Task.Run(() => { var frame = AcquireSourceFrame(input); try { return (frame, AcquireSecondFrame(frame)); } catch { frame?.Dispose(); throw; } });
            using var first = captured.first;
            using var second = captured.second;
            // A reset during the capture await means these frames belong to a stale selection; the
            // using declarations still dispose them.
            if (generation != subjectGeneration) return;
            if (first is null || second is null) { PublishSubjectLoss("Waiting for both sources."); return; }
            var observed = await Task.Run(() =>
            {
                var now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                // Both frames are observed with the same timestamp in seconds. The flag tells the
                // provider which source each frame came from.
                return (provider.Observe(first, true, now), provider.Observe(second, false, now));
            });
            if (generation != subjectGeneration || !subjectsEnabled) return;
            // The rate is updated only when a frame identity changes, so a still reference never
            // produces a rate and the status reads as static.
            if (first.Identity != observedFirst || second.Identity != observedSecond)
            {
                var now = Stopwatch.GetTimestamp();
                if (observationStamp != 0)
                {
                    var hz = 1 / Math.Max(0.001, Stopwatch.GetElapsedTime(observationStamp, now).TotalSeconds);
                    // Smooths the rate with weight 0.2. From 25 Hz, a 0.05 s interval (20 Hz)
                    // gives 25*0.8 + 20*0.2 = 24 Hz. The 0.001 s floor caps a single sample at
                    // 1000 Hz.
                    observationHz = observationHz == 0 ? hz : observationHz * 0.8 + hz * 0.2;
                }
                observationStamp = now; observedFirst = first.Identity; observedSecond = second.Identity;
            }
            PublishSubjects(observed.Item1);
            var selected = observed.Item1.FirstOrDefault(subject => subject.Id == selectedSubject);
            var matched = ComparisonSubjectMatching.Match(selected, observed.Item1, observed.Item2);
            // Pairing requires both faces to be visible and to carry masks.
            if (matched is null || !selected!.Visible || !matched.Visible
                || !selected.HasMask || !matched.HasMask)
            {
                // A selected face that is visible but has no appearance data gets a more specific
                // message.
                if (selectedSubject != 0 && selected is { Visible: true, Appearance.Length: 0 })
                    PublishSubjectLoss("More facial detail needed. Frame closer or face the camera. Measurements paused.");
                else
                    PublishSubjectLoss(selectedSubject == 0 ? "Select a face from source 1." : "Match lost or uncertain. Paired measurements paused.");
                return;
            }
            var previous = Volatile.Read(ref subjectPair);
            var pair = new SubjectPair(selected, matched, first.Width, first.Height, second.Width, second.Height, Stopwatch.GetTimestamp());
            // Target bounds come from the default alignment geometry for these frame sizes, not
            // from the current alignment.
            var geometry = ComparisonAlignment.Default.WithGeometry(first, second);
            var firstBounds = ComparisonSubjectMatching.Align(selected, first, geometry.ImageBounds(true));
            var secondBounds = ComparisonSubjectMatching.Align(matched, second, geometry.ImageBounds(false));
            subjectTarget = alignment with { First = firstBounds, Second = secondBounds,
                FirstAspect = first.DisplayAspectRatio, SecondAspect = second.DisplayAspectRatio, UseArea = false, OverlapOnly = false };
            // The first match snaps straight to the target; later matches are eased by the render
            // handler.
            if (!subjectHasAlignment) { alignment = subjectTarget; subjectHasAlignment = true; }
            areaEnabled.IsChecked = false; analyzeFullArea.IsChecked = true; analyzeOverlap.IsChecked = false;
            // The epoch is bumped only when the pairing is new or the matched face changed, not on
            // every scan.
            if (previous is null || previous.Second.Id != matched.Id) comparisonEpoch++;
            Volatile.Write(ref subjectPair, pair);
            subjectStatus.Text = "Matched · face ellipse samples\n" +
                (observationHz > 0 ? $"Analysis {observationHz:0.#} Hz · display-rate alignment\n" : "Static reference · display-rate alignment\n") +
                provider.Status;
            SubjectTrackingChanged(); DrawSubjectMasks();
        }
        catch (Exception exception)
        {
            // Errors are reported only if no reset happened during the scan.
            if (generation == subjectGeneration)
                PublishSubjectLoss("Face matching unavailable: " + exception.Message);
        }
        finally
        {
            // Disposes a provider that a reset abandoned while this scan was using it.
            if (!ReferenceEquals(subjectProvider, provider)) provider.Dispose();
            scanningSubjects = false;
        }
    }

    /// <summary>
    /// Syncs the list with the observed faces, skipping the work when the same array is passed
    /// again. It removes items whose ids are gone, adds items for new ids and refreshes every
    /// thumbnail, label and selection. For example, a visible face 3 with no appearance data shows
    /// "Face 3 · needs detail".
    /// </summary>
    private void PublishSubjects(ComparisonSubject[] subjects)
    {
        if (ReferenceEquals(displayedSubjects, subjects)) return;
        displayedSubjects = subjects; updatingSubjects = true;
        try
        {
            var identities = new HashSet<int>(subjects.Select(subject => subject.Id));
            foreach (var item in subjectList.Items.Cast<ListBoxItem>().ToArray())
                if (!identities.Contains((int)item.Tag!)) subjectList.Items.Remove(item);
            foreach (var subject in subjects)
            {
                var item = subjectList.Items.Cast<ListBoxItem>().FirstOrDefault(candidate => (int)candidate.Tag! == subject.Id);
                if (item is null)
                {
                    var panel = new StackPanel();
                    panel.Children.Add(new Image { Width = 92, Height = 66, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center });
                    panel.Children.Add(new TextBlock { HorizontalAlignment = HorizontalAlignment.Center });
                    item = new ListBoxItem { Tag = subject.Id, Content = panel, HorizontalContentAlignment = HorizontalAlignment.Stretch };
                    AutomationProperties.SetName(item, $"Source 1 face {subject.Id}");
                    subjectList.Items.Add(item);
                }
                var content = (StackPanel)item.Content!;
                ((Image)content.Children[0]).Source = subject.Thumbnail;
                ((TextBlock)content.Children[1]).Text = $"Face {subject.Id}" +
                    (subject.Visible ? subject.Appearance.Length == 0 ? " · needs detail" : "" : " · searching");
                item.IsSelected = subject.Id == selectedSubject;
            }
        }
        finally { updatingSubjects = false; }
    }

    private void PublishSubjectLoss(string status)
    {
        subjectTarget = null;
        // The epoch changes only if a pair was actually published before.
        if (Interlocked.Exchange(ref subjectPair, null) is not null) comparisonEpoch++;
        // The extra line is added only while subjectScopeHold reports a held scope is available.
        subjectStatus.Text = status + (subjectScopeHold.IsAvailable(Stopwatch.GetTimestamp())
            ? "\nHolding last scope · up to 3 seconds." : "");
        subjectMasks.Children.Clear();
        SubjectTrackingChanged();
    }

    /// <summary>
    /// Returns the pair only while it is under 1.5 s old and both frames still have the dimensions
    /// it was recorded with. A null second frame always gives null.
    /// </summary>
    private SubjectPair? CurrentSubjectPair(VideoFrame first, VideoFrame? second)
    {
        var pair = Volatile.Read(ref subjectPair);
        return pair is not null && Stopwatch.GetElapsedTime(pair.Updated).TotalSeconds < 1.5
            && first.Width == pair.FirstWidth && first.Height == pair.FirstHeight
            && second is not null && second.Width == pair.SecondWidth && second.Height == pair.SecondHeight ? pair : null;
    }

    /// <summary>
    /// Stores the requested state. It signals a change only when the pair reference, the enabled
    /// flag or the alignment differ. Toggling enabled invalidates the whole render; other changes
    /// go through SubjectTrackingChanged.
    /// </summary>
    private void ApplySubjectOutput(SubjectPair? pair, ComparisonAlignment state, bool enabled)
    {
        var enabledChanged = subjectsEnabled != enabled;
        var requestedChanged = enabledChanged || alignment != state; subjectsEnabled = enabled; alignment = state;
        if (!ReferenceEquals(Interlocked.Exchange(ref subjectPair, pair), pair) || requestedChanged)
        {
            if (enabledChanged) InvalidateRender(); else SubjectTrackingChanged();
            return;
        }
    }

    private void SubjectTrackingChanged()
    {
        // The revision counter is incremented atomically so readers can detect a new tracking
        // state.
        Interlocked.Increment(ref subjectFrameRevision); DrawAlignment();
    }

    /// <summary>
    /// Redraws both faces' mask outlines on the overlay, source 1 in lime and source 2 in magenta,
    /// placed in the current alignment's preview bounds.
    /// </summary>
    private void DrawSubjectMasks()
    {
        subjectMasks.Children.Clear();
        var pair = Volatile.Read(ref subjectPair);
        if (pair is null || !subjectsEnabled) return;
        Draw(pair.First, true, pair.FirstWidth, pair.FirstHeight, Brushes.Lime);
        Draw(pair.Second, false, pair.SecondWidth, pair.SecondHeight, Brushes.Magenta);
        return;

        void Draw(ComparisonSubject subject, bool primary, int width, int height, Brush brush)
        {
            var bounds = AlignmentPreviewBounds(alignment.ImageBounds(primary), primary);
            if (subject.MaskOutline is null) return;
            // Bounds are fractions of the overlay, so this maps source pixels to overlay units. A
            // 0.5 bounds width with a 1920-pixel frame on an 800-unit overlay gives 0.5/1920*800 ≈
            // 0.21.
            var scaleX = bounds.Width / width * alignmentOverlay.ActualWidth;
            var scaleY = bounds.Height / height * alignmentOverlay.ActualHeight;
            subjectMasks.Children.Add(new System.Windows.Shapes.Path
            {
                Data = subject.MaskOutline, Fill = null, Stroke = brush, Opacity = .45,
                Clip = AlignmentCellClip(bounds, primary, width, height),
                StrokeThickness = 1 / Math.Max(.001, Math.Max(scaleX, scaleY)),
                RenderTransform = new MatrixTransform(scaleX, 0, 0, scaleY,
                    bounds.X * alignmentOverlay.ActualWidth, bounds.Y * alignmentOverlay.ActualHeight)
            });
        }
    }

    public void SetScopeControls(FrameworkElement controls) => scopeSettingsControls.Content = controls;

    public void SetSourceControls(FrameworkElement first, FrameworkElement second)
    {
        firstSourceControls.Content = first;
        secondSourceControls.Content = second;
    }

    /// <summary>
    /// Rebuilds freezeFirst's parent grid into three columns. The left column holds source 1
    /// controls with its freeze button, the centre holds freeze-both, and the right holds
    /// freeze-second, the alignment toggle and source 2 controls.
    /// </summary>
    private void InitializeSourceToolbar()
    {
        var toolbar = (Grid)freezeFirst.Parent;
        toolbar.Children.Clear(); toolbar.ColumnDefinitions.Clear();
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AutomationProperties.SetName(toolbar, "Source toolbar");
        toolbar.ToolTip = "Source toolbar";

        var first = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(freezeFirst, Dock.Right);
        first.Children.Add(freezeFirst);
        // With LastChildFill, the controls added last fill the space the docked freeze button
        // leaves.
        first.Children.Add(firstSourceControls);
        toolbar.Children.Add(first);

        freezeBoth.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
        freezeBoth.Margin = new Thickness(8, 0, 8, 0);
        freezeBoth.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(freezeBoth, 1);
        toolbar.Children.Add(freezeBoth);

        var second = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(second, 2);
        DockPanel.SetDock(freezeSecond, Dock.Left);
        DockPanel.SetDock(showAlignment, Dock.Right);
        freezeSecond.Margin = new Thickness(0, 0, 4, 0);
        showAlignment.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
        showAlignment.ToolTip = "Show or hide alignment pane";
        AutomationProperties.SetName(showAlignment, "Alignment");
        var alignmentIcon = new System.Windows.Shapes.Path
        {
            Width = 16, Height = 16, Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            Data = Geometry.Parse("M 1,1 H 11 V 11 H 1 Z M 5,5 H 15 V 15 H 5 Z")
        };
        // The icon stroke is bound to the button's Foreground, so it follows the button's style
        // and state.
        alignmentIcon.SetBinding(System.Windows.Shapes.Path.StrokeProperty,
            new Binding(nameof(Control.Foreground)) { Source = showAlignment });
        showAlignment.Content = alignmentIcon;
        // Order matters: the two docked buttons go in before the controls, which fill what is
        // left.
        second.Children.Add(freezeSecond); second.Children.Add(showAlignment); second.Children.Add(secondSourceControls);
        toolbar.Children.Add(second);

        AutomationProperties.SetName(freezeFirst, "Freeze source 1");
        AutomationProperties.SetName(freezeSecond, "Freeze source 2");
        AutomationProperties.SetName(freezeBoth, "Freeze both sources");
        const string pauseIcon = "M 10,1 V 19 M 2,5 L 18,15 M 2,15 L 18,5 M 7,3 L 10,6 L 13,3 M 7,17 L 10,14 L 13,17";
        ConfigureAlignmentButton(freezeFirst, "Freeze source 1"); freezeFirst.Content = AlignmentButtonIcon(freezeFirst, pauseIcon);
        ConfigureAlignmentButton(freezeSecond, "Freeze source 2"); freezeSecond.Content = AlignmentButtonIcon(freezeSecond, pauseIcon);
        ConfigureAlignmentButton(freezeBoth, "Freeze both sources");
        freezeBoth.Content = AlignmentButtonIcon(freezeBoth, "M 6,1 V 19 M 1,5 L 11,15 M 1,15 L 11,5 M 14,1 V 19 M 9,5 L 19,15 M 9,15 L 19,5");
        // This is set after ConfigureAlignmentButton and AlignmentButtonIcon have run, so the
        // final margin is this value whatever those calls assign.
        freezeBoth.Margin = new Thickness(8, 0, 8, 0);
    }
}
