/*
 * Bakes the current grade into a cube LUT off the UI thread for the live preview, and holds the
 * self-test helpers that check the builder window and its dialogs. The predicates read curve
 * graphs, picture masks, dialog trees and sampled screen pixels, and the tests poll them with
 * WaitFor or assert them with Check. The dialog-driving handlers find buttons by their content and
 * raise Click events. Their failures are stored in fields or rethrown after the modal loop ends,
 * so the waiting test can report them.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal sealed partial class LutBuilderWindow : Window, IComponentConnector
{
    /// <summary>
    /// The early exit compares grades by reference, so only a different grade instance from the one
    /// last baked triggers a new bake.
    /// </summary>
    private async Task QueuePreviewBakeAsync()
    {
        bakeTimer.Stop();
        if (closing || grade.IsIdentity || ReferenceEquals(grade, bakedGrade))
        {
            return;
        }
        LutBuilderGrade scheduled = grade;
        baking = true;
        // A documentation view switch waits for this bake (SetDocumentationGradeAsync).
        TaskCompletionSource state = statePromise = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Bakes the captured instance on the thread pool, so edits made to grade meanwhile
            // don't change what this bake produces.
            CubeLut baked = await Task.Run(scheduled.Bake);
            // A finished bake is kept only if no newer grade replaced it, or while an edit is in
            // progress (editStart set). That lets a drag show an older bake rather than nothing.
            if (!closing && (ReferenceEquals(scheduled, grade) || editStart is not null))
            {
                cube = baked;
                bakedGrade = scheduled;
                ApplyPreview();
            }
        }
        catch (Exception ex)
        {
            // bakedGrade is left unchanged here, so a later request for the same grade bakes it
            // again.
            status.Text = $"Could not prepare preview: {ex.Message}";
        }
        finally
        {
            baking = false;
            // Completes the promise even after a failure, so anything waiting on statePromise is
            // never left hanging.
            state.TrySetResult();
            // If the grade changed while baking, another preview is requested so the newest grade
            // is eventually baked.
            if (!ReferenceEquals(grade, scheduled))
            {
                QueuePreview();
            }
        }
    }

    /// <summary>
    /// A value above 0.6 at input 0 means the curve's black point has been raised.
    /// </summary>
    private bool TestGraphLifted() => CurveValueAt(graph, 0d) > 0.6;

    /// <summary>
    /// Expects a high point around 0.4 that falls to exactly zero at the top end.
    /// </summary>
    private bool TestSaturationCurveShaped() =>
        CurveValueAt(saturationGraph, 0.4) > 0.75 && CurveValueAt(saturationGraph, 1d) == 0;

    private bool TestLumaHistogramCurveShaped() =>
        CurveValueAt(lumaHistogramGraph, 0d) > 0.5 && CurveValueAt(lumaHistogramGraph, 1d) == 0;

    private bool TestCurveHighlight()
    {
        // The mask must be nearly opaque at 0.44 (alpha above 240) and fully transparent at 0.31,
        // as sampled by LiveAlpha.
        BitmapSource? mask = picture.CurveHighlightMask;
        return mask is not null && LiveAlpha(mask, 0.44) > 240 && LiveAlpha(mask, 0.31) == 0;
    }

    private void TestOpenEmptyPicker(LutBuilderExportDialog options)
    {
        // The bake/upload callback throws, so the test fails if the empty picker ever tries to
        // bake or upload.
        picker = new SonyLutUploadDialog(emptyCameras,
            () => throw new InvalidOperationException("An empty picker must not bake or upload a LUT."),
            options.LibraryName, null)
        { Owner = options };
        picker.Show();
    }

    private bool TestPickerEmpty() =>
        picker is not null && Descendants(picker).OfType<TextBlock>()
            .Any(block => block.Text.StartsWith("No Sony cameras are connected."));

    private bool TestFacesDetected() => picture.DetectedFaceAreas.Count > 0;

    // A preview change during a fit belongs to the newer request: it must
    // neither rerun the fit nor switch away from the snapshot being compared.
    private async void TestFitDialogPreview(object sender, RoutedEventArgs e)
    {
        try
        {
            // Switches preview images before, during and after a fit, and checks that the fit
            // result and the active input stay unchanged.
            await WaitFor(TestFitPreviewShown,
                "The fit dialog did not preview the input before fitting.");
            ComboBox comparisonPreview = Descendants(fitting).OfType<ComboBox>().Single(
                box => AutomationProperties.GetName(box) == "Preview image");
            Image[] comparison = Descendants(fitting).OfType<Image>()
                .Where(image => image.Source is BitmapSource).ToArray();
            ImageSource initialPreview = comparison[0].Source;
            // Index 3 is the portrait entry, going by the label text checked below.
            comparisonPreview.SelectedIndex = 3;
            await WaitFor(() => !ReferenceEquals(comparison[0].Source,
                    initialPreview) && Descendants(fitting).OfType<TextBlock>().Any(label =>
                    label.Text.StartsWith("Portrait pair · digital chip chart · Original LUT",
                        StringComparison.Ordinal)),
                "Selecting a preview image before fitting did not refresh the previews.");
            // Before fitting there is no result, and the accept button must stay disabled.
            Check(fitting.Result is null && !Descendants(fitting).OfType<Button>().Single(button =>
                    Equals(button.Content, "Use Fitted Grade")).IsEnabled,
                "Previewing an unfitted grade enabled accepting a fit.");

            comparisonPreview.SelectedIndex = 0;
            // Not awaited yet, so the candidate shown mid-search can be observed first.
            Task fit = fitting.FitAsync();
            await WaitFor(TestFitCandidateShown,
                "The fit dialog did not show a candidate while the search was running.");
            await fit;
            Check(fitting.Result is not null && fitting.Result.Rms < 0.025 &&
                Descendants(fitting).OfType<Image>().Count(image => image.Source is BitmapSource) == 2 &&
                Descendants(fitting).OfType<TextBlock>().Any(label =>
                    label.Text.StartsWith("Input snapshot", StringComparison.Ordinal)),
                "The fit dialog did not compare both LUTs on the generated-bars input.");
            LutGradeFit accepted = fitting.Result;

            ImageSource bars = comparison[0].Source;
            comparisonPreview.SelectedIndex = 3;
            await WaitFor(() => !ReferenceEquals(comparison[0].Source, bars) &&
                    Descendants(fitting).OfType<TextBlock>().Any(label =>
                        label.Text.StartsWith("Portrait pair · digital chip chart · Preview error:",
                            StringComparison.Ordinal)),
                "The built-in portrait did not replace the input snapshot on both sides.");
            // Reference equality shows the fit was not rerun, and the route id shows the input
            // source was not switched.
            Check(fitting.Result == accepted && Hub.activeRoute.Descriptor.Id == "test:bars",
                "Changing preview images reran the fit or switched the input.");
            fitting.UpdateLayout();
            CaptureTestImage("lut-builder-fit-grade.png", fitting);

            ImageSource portrait = comparison[0].Source;
            comparisonPreview.SelectedIndex = 0;
            await WaitFor(() => !ReferenceEquals(comparison[0].Source,
                    portrait) && Descendants(fitting).OfType<TextBlock>().Any(label =>
                        label.Text.StartsWith("Input snapshot · Preview error:",
                            StringComparison.Ordinal)),
                "The fit dialog did not restore the input snapshot.");
            Check(fitting.Result == accepted,
                "Returning to the input snapshot changed the fit.");
            // Accepting the fit ends the dialog; the caller reads the outcome from there.
            Descendants(fitting).OfType<Button>().Single(button =>
                    Equals(button.Content, "Use Fitted Grade"))
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        catch (Exception ex)
        {
            // As an async void handler it cannot pass exceptions to its caller. The failure is
            // stored and the dialog closed so the waiting test resumes and rethrows it.
            fitFailure = ex;
            fitting.Close();
        }
    }

    private bool TestFitPreviewShown() =>
        Descendants(fitting).OfType<Image>().Count(image => image.Source is BitmapSource) == 2 &&
        Descendants(fitting).OfType<TextBlock>().Any(label =>
            label.Text.StartsWith("Input snapshot · Original LUT", StringComparison.Ordinal));

    private bool TestFitCandidateShown() =>
        fitting.Result is null &&
        Descendants(fitting).OfType<Image>().Count(image => image.Source is BitmapSource) == 2 &&
        Descendants(fitting).OfType<TextBlock>().Any(label =>
            label.Text.StartsWith("Candidate", StringComparison.Ordinal));

    private void TestKeepOriginal(object sender, RoutedEventArgs e)
    {
        Descendants(keep).OfType<Button>().Single(button =>
                Equals(button.Content, "Keep Original & Edit"))
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Shows the export dialog modally and answers the base-choice prompt with the given button
    /// label. It then checks both the dialog result and which base LUT was accepted.
    /// </summary>
    private void TestAnswer(string answer, CubeLut expectedBase)
    {
        LutBuilderExportDialog exportToLibrary = new(
            sampleLibrary.Loaded, sampleLibrary.Import, cameraBase, null) { Owner = Hub };
        Exception? failure = null;
        exportToLibrary.Loaded += (_, _) =>
        {
            // Queued before the Save click is raised, so it runs when the dispatcher next
            // processes its queue, by which point the choice dialog should exist.
            exportToLibrary.Dispatcher.BeginInvoke(() =>
            {
                LutBaseChoiceDialog? choice = exportToLibrary.OwnedWindows.OfType<LutBaseChoiceDialog>().SingleOrDefault();
                try
                {
                    Check(choice is not null,
                        "Saving a library LUT with a selected base did not ask for confirmation.");
                    Button save = Descendants(choice!).OfType<Button>()
                        .Single(button => Equals(button.Content, answer));
                    if (answer == "Save grade only")
                    {
                        Check(save.IsDefault,
                            "Save grade only is not the default library choice.");
                        CaptureTestImage("lut-builder-library-base-confirmation.png",
                            (FrameworkElement)choice!.Content!);
                    }
                    if (answer == "Cancel")
                    {
                        choice!.Close();
                    }
                    else
                    {
                        save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                    choice?.Close();
                }
            });
            Descendants(exportToLibrary).OfType<Button>().Single(button =>
                    Equals(button.Content, "Save to Library"))
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // On Cancel or a failure nothing else closes the export dialog, so it is closed here
            // to let ShowDialog return.
            if (answer == "Cancel" || failure is not null)
            {
                exportToLibrary.Close();
            }
        };
        bool result = exportToLibrary.ShowDialog() == true;
        if (failure is not null)
        {
            // Rethrown only after the modal loop ends, so the failure surfaces on the test's own
            // call stack.
            throw failure;
        }
        // Success is expected for every answer but Cancel, and AcceptedBaseLut must be the exact
        // expectedBase instance.
        Check(result == (answer != "Cancel") &&
            ReferenceEquals(exportToLibrary.AcceptedBaseLut, expectedBase),
            $"The library export did not honor {answer}.");
    }

    private Thumb TestGuide(string name) =>
        picture.Children.OfType<Canvas>()
            .SelectMany(canvas => canvas.Children.OfType<Thumb>())
            .Single(thumb => AutomationProperties.GetName(thumb) == name);

    /// <summary>
    /// Maps the point from guide coordinates into the picture and hit-tests it. True means the
    /// guide, or one of its children, is the topmost element there, so a drag at that point would
    /// reach it.
    /// </summary>
    private bool TestDrag(Thumb guide, Point local) =>
        picture.InputHitTest(guide.TranslatePoint(local, picture)) is DependencyObject view &&
        (ReferenceEquals(view, guide) || guide.IsAncestorOf(view));

    /// <summary>
    /// Expects 16 bytes, which is 4 samples of 4 bytes each. Each flag in originals chooses whether
    /// its sample should match the before or the after reference.
    /// </summary>
    private bool TestPreviewQuadrants(params bool[] originals)
    {
        byte[] actual = SampleQuadrants();
        if (actual.Length != 16)
        {
            return false;
        }
        for (int index = 0; index < 16; index++)
        {
            // For example, index 5 belongs to sample 1, so originals[1] picks the reference.
            byte[] expected = originals[index / 4] ? beforeQuadrants : afterQuadrants;
            // Allows a difference of up to 3 per byte, to absorb rendering and rounding noise.
            if (Math.Abs(actual[index] - expected[index]) > 3)
            {
                return false;
            }
        }
        return true;
    }

    private bool TestQuadrantSupport()
    {
        const int colours = 4;
        byte[] support = TestQuadrants(PictureViewport.Fit.Crop);
        // 4 colours × 2 sides × 4 bytes = 32 bytes, compared in order against beforeQuadrants
        // followed by afterQuadrants.
        return support.Length == colours * 2 * 4 &&
            support.Zip(beforeQuadrants.Concat(afterQuadrants))
                .All(pair => Math.Abs(pair.First - pair.Second) <= 3);
    }

    private byte[] TestQuadrants(Rect crop)
    {
        BitmapSource? snapshot = ScopeSnapshot.Capture(Hub.Viewer.OutputView);
        if (snapshot is null)
        {
            // An empty array fails the callers' length checks instead of throwing.
            return [];
        }
        // The region of the snapshot where the picture is drawn at its display aspect ratio.
        Int32Rect viewport = GpuBitmapPresenter.Viewport(snapshot.PixelWidth,
            snapshot.PixelHeight, picture.DisplayAspectRatio);
        byte[] pixels = new byte[(2 * 4) * sizeof(uint)];
        for (int side = 0; side < 2; side++)
        {
            for (int colour = 0; colour < 4; colour++)
            {
                // Each side takes half the viewport width. Even colours sit at 0.22 of the crop
                // width and odd ones at 0.68. For example, side 1, colour 1 with a full crop gives
                // X + W × 1.68 / 2 = X + 0.84W.
                int x = viewport.X + (int)(viewport.Width * (side +
                    crop.X + crop.Width * (colour % 2 == 0 ? 0.22 : 0.68)) / 2d);
                // Colours 0 and 1 sample the upper row at 0.28 of the crop height, and colours 2
                // and 3 the lower row at 0.68.
                int y = viewport.Y + (int)(viewport.Height * (crop.Y +
                    crop.Height * (colour < 2 ? 0.28 : 0.68)));
                // Copies one pixel, with a 4-byte stride, to offset (side × 4 + colour) × 4 in the
                // result.
                snapshot.CopyPixels(new Int32Rect(x, y, 1, 1), pixels,
                    sizeof(uint), (side * 4 + colour) * sizeof(uint));
            }
        }
        return pixels;
    }

    private bool TestOriginalPicture()
    {
        byte[] current = SampleQuadrants();
        // A tighter tolerance of 2 per byte than the quadrant checks use.
        return current.Length == original.Length && current
            .Zip(original).All(pair => Math.Abs(pair.First - pair.Second) <= 2);
    }

    private static bool TestHistogramShown(LutCurveEditor editor) => !editor.Histogram.IsEmpty;

    /// <summary>
    /// Needs both the exact cameraBase instance on the presentation and an enabled Apply button.
    /// </summary>
    private bool TestCameraBaseApplied(Button apply) =>
        ReferenceEquals(Hub.presentation.CameraBaseLut?.Lut, cameraBase) && apply.IsEnabled;

    private static bool TestSingleEntry(ListBox list) => list.Items.Count == 1;

    /// <summary>
    /// Looks up sliders by automation name in the second child panel of the window's root
    /// DockPanel.
    /// </summary>
    private Slider TestSlider(string name) =>
        ((Panel)((DockPanel)Content).Children[1]).Children.OfType<Slider>()
            .Single(slider => AutomationProperties.GetName(slider) == name);

    // Older sequences may belong to a still frame, an image, or the previous frame.
    private static bool TestMetadataStale(ScopePane pane, long readySequence)
    {
        VideoMetadataSample? sample = ScopeSnapshot.GetPresentedMetadata(pane.OutputView);
        // A missing sample or one without signal counts as stale, as does any sequence lower than
        // readySequence.
        return sample is null || !sample.HasSignal || sample.Sequence < readySequence;
    }
}
