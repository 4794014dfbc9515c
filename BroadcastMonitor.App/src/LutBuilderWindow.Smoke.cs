using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal sealed partial class LutBuilderWindow
{
    /// <summary>
    /// The --lut-builder-smoke-test run over this window's own checks, in the order the window
    /// allows: colour bars and the starter waveform, a baked grade, bypass, the Before, split and
    /// Side by Side views, the Global controls, the curve editors with their histogram and
    /// highlight, fitting and keeping a .cube, the library base choice, the look catalog, the
    /// practice chart and an empty Send to Sony Cameras picker. Screenshots and the test's library
    /// and looks go to <paramref name="directory"/>; the first failed check throws.
    /// </summary>
    internal async Task RunSmokeTestAsync(string directory, IReadOnlyList<VideoInputDescriptor> inputs)
    {
        testDirectory = directory;
        Directory.CreateDirectory(directory);
        Viewer.RestoreConfiguration("test:bars", null);
        Viewer.SetInputs(inputs);
        await WaitFor(ShowsColorBarsTest, "The LUT Builder did not show the colour bars.");
        ScopePane waveform = scopes[0].Scope;
        await WaitFor(() => ShowsBarsWithScope(waveform), "The starter waveform did not measure the colour bars.");
        original = SampleQuadrants();
        byte[] bars = SampleBars(), originalWaveform = CaptureVisual(waveform);
        CaptureTestImage("lut-builder-original.png", (FrameworkElement)Content);

        EditGlobal((global, value) => global with { Saturation = value }, 0.2);
        EndEdit();
        await WaitFor(GradeIsBaked, "The grade was not baked into a preview LUT.");
        long baked = waveform.LastDrawnSequence + 1;
        await WaitFor(() => !TestMetadataStale(waveform, baked), "The waveform presented no live frame after the grade was baked.");
        await WaitFor(() => WaveformChangedByLut(waveform, originalWaveform, bypass.IsChecked == true), "The grade did not change the waveform.");
        await WaitFor(ShowsChangedBars, "The graded preview still shows the original colour bars.", () => DescribeBarsChange(bars));
        CaptureTestImage("lut-builder-graded.png", (FrameworkElement)Content);

        bypass.IsChecked = true;
        ApplyPreview();
        await WaitFor(TestOriginalPicture, "Bypass did not show the original picture.");
        bypass.IsChecked = false;
        ApplyPreview();
        await WaitFor(ShowsChangedBars, "Turning bypass off did not bring the grade back.");

        // Viewing: Before and After give the quadrants each split and Side by Side must show.
        afterQuadrants = SampleQuadrants();
        VisualToggle(beforeButton, true);
        await WaitFor(TestOriginalPicture, "Before did not show the original picture.");
        beforeQuadrants = SampleQuadrants();
        VisualToggle(beforeButton, false);
        VisualToggle(horizontalButton, true);
        await WaitFor(() => TestPreviewQuadrants(true, true, false, false), "The horizontal split did not show Before above After.");
        VisualToggle(verticalButton, true);
        await WaitFor(() => TestPreviewQuadrants(true, false, false, true), "Both splits did not show Before at top left and bottom right.");
        Thumb horizontalGuide = TestGuide("Horizontal Picture split guide"), verticalGuide = TestGuide("Vertical Picture split guide");
        Check(TestDrag(horizontalGuide, new(horizontalGuide.ActualWidth / 4, horizontalGuide.ActualHeight / 2)) &&
            TestDrag(verticalGuide, new(verticalGuide.ActualWidth / 2, verticalGuide.ActualHeight / 4)), "A split guide cannot be dragged where it is drawn.");
        verticalGuide.RaiseEvent(new DragDeltaEventArgs(picture.ActualWidth / 4, 0));
        await WaitFor(() => TestPreviewQuadrants(true, true, false, false), "Dragging the vertical guide did not move the split.");
        DoubleClick(verticalGuide);
        await WaitFor(() => TestPreviewQuadrants(true, false, false, true), "Double-clicking the vertical guide did not centre it.");
        VisualToggle(horizontalButton, false);
        await WaitFor(() => TestPreviewQuadrants(true, false, true, false), "The vertical split did not show Before left of After.");
        VisualToggle(verticalButton, false);
        VisualToggle(sideBySideButton, true);
        await WaitFor(TestQuadrantSupport, "Side by Side did not show the original beside the grade.");
        VisualToggle(sideBySideButton, false);

        // Global: a tone wheel drag changes the grade and a double-click's reset takes it back;
        // the tab's checkbox turns Global off and back on.
        LutToneWheel shadows = Descendants(wheels).OfType<LutToneWheel>().First();
        VisualDrag(shadows, new Vector2(.3f, .2f));
        Check(grade.Global.Shadows != Vector2.Zero, "Dragging the Shadows wheel did not change the grade.");
        shadows.Reset();
        CheckBox globalEnabled = TabCheckBox((TabItem)tabs.Items[0]);
        globalEnabled.IsChecked = false;
        await WaitFor(TestOriginalPicture, "Turning Global off did not remove its adjustments.");
        globalEnabled.IsChecked = true;
        await WaitFor(ShowsChangedBars, "Turning Global back on did not bring its adjustments back.");

        // Curves, each on its tab with the range raised to ±1. Hue vs Hue: both ends lifted; clicks
        // on the raised curve add points at 0.2, 0.3 and a third, and resetting the first two
        // leaves it flat at zero around a quarter; then the ends are reset.
        graph = OpenCurve(LutCurveKind.HueVsHue);
        Drag(graph, 0, 0, 1);
        Check(TestGraphLifted(), "Dragging the Hue vs Hue end point up did not lift the curve.");
        foreach (double x in (double[])[.2, .3, 1d / 3]) Drag(graph, x, 1, 1);
        graph.ResetAt(graph.PlotPoint(.2, 1));
        graph.ResetAt(graph.PlotPoint(.3, 1));
        Check(GraphHasMidPoint(graph), "The Hue vs Hue curve did not keep its raised point beside a flat stretch.");
        graph.ResetAt(graph.PlotPoint(0, 1));
        Check(GraphLiftedFromBlack(graph), "Resetting the Hue vs Hue end points moved the raised point.");
        // A picture hover over the green bar marks its hue on the curve; hovering that mark
        // highlights the green bar alone.
        UpdateCurvePictureHover(new Point(.44, .33));
        graph.ReportInputHover(graph.PictureCrosshair ?? default);
        await WaitFor(TestCurveHighlight, "Hovering the green bar's hue did not highlight the green bar alone.");

        saturationGraph = OpenCurve(LutCurveKind.SaturationVsSaturation);
        Drag(saturationGraph, .4, 0, 1);
        Check(TestSaturationCurveShaped(), "Dragging a new Saturation vs Saturation point up did not shape the curve.");

        lumaHistogramGraph = OpenCurve(LutCurveKind.LumaVsSaturation);
        Drag(lumaHistogramGraph, 0, 0, 1);
        Check(TestLumaHistogramCurveShaped(), "Dragging the Luma vs Saturation black end up did not shape the curve.");
        await WaitFor(() => TestHistogramShown(lumaHistogramGraph), "No curve editor showed the picture's histogram.");
        await WaitFor(() => LiveHistogram(lumaHistogramGraph, 0) > 0, "The luma histogram did not count the black bar.");
        Check(HasChromaticHistogram(CaptureCurveHistogram(lumaHistogramGraph)), "The Luma vs Saturation histogram was not drawn over its colours.");
        UpdateCurvePictureHover(new Point(.9375, .33));
        lumaHistogramGraph.ReportInputHover(lumaHistogramGraph.PictureCrosshair ?? default);
        await WaitFor(() => HighlightMaskMarksTop(picture), "Hovering the black bar's luma did not highlight the black bar alone.");

        tabs.Items.OfType<TabItem>().Single(tab => AutomationProperties.GetName(tab) == "Channel").IsSelected = true;
        LutCurveEditor red = OpenCurve(LutCurveKind.RedVsRed);
        Drag(red, .1, 0, .5);
        Check(ChannelCurveLifted(red), "Dragging a new Red point up did not lift the channel curve.");

        // Fit a LUT baked from a grade on the bars input, then keep it as the original, each
        // applied as LoadOriginalLut applies it.
        CubeLut lut = new LutBuilderGrade().WithGlobal(new LutGlobalGrade { Saturation = .5 }).Bake().WithName("Smoke test grade");
        LutGradeFitDialog FitDialog() => new(lut, [], presentation?.CameraBaseLut?.Lut, () => activeRoute?.Frames.AcquireInterpretedInput()) { Owner = this };
        fitting = FitDialog();
        fitting.Loaded += TestFitDialogPreview;
        if (fitting.ShowDialog() != true) throw fitFailure ?? new InvalidOperationException("The fit dialog closed without a fitted grade.");
        ApplyLook(new(lut.Name, fitting.Result!.Grade));
        ShowLookStatus(lut.Name, "Fitted grade");
        keep = FitDialog();
        keep.Loaded += TestKeepOriginal;
        Check(keep.ShowDialog() == true && keep.UseOriginal, "Keep Original & Edit did not keep the LUT.");
        ApplyLook(new(lut.Name, new LutBuilderGrade().WithOriginalLut(lut)));
        ShowLookStatus(lut.Name, "Original LUT");

        // Save to Library over a named camera base, on a library in the test folder.
        sampleLibrary = new LutLibraryStore(Path.Combine(directory, "Luts.json"), Path.Combine(directory, "Luts"));
        cameraBase = lut.WithName("Smoke test camera base");
        TestAnswer("Save grade only", null!);
        TestAnswer("Include base", cameraBase);
        TestAnswer("Cancel", null!);

        // The look catalog saves the current grade to a looks folder of its own in the test folder.
        string looks = Path.Combine(directory, "Looks");
        if (Directory.Exists(looks)) Directory.Delete(looks, true);
        var catalog = new LutBuilderLookCatalogDialog(new LutBuilderLookStore(looks), grade, lookName) { Owner = this };
        try
        {
            catalog.Show();
            Descendants(catalog).OfType<Button>().Single(button => Equals(button.Content, "Save current")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(TestSingleEntry(Descendants(catalog).OfType<ListBox>().Single()), "Save current did not list the saved look.");
        }
        finally
        {
            catalog.Close();
        }

        Viewer.SelectInput("test:scene-practice-chart-portrait");
        await WaitFor(ShowsGradedPracticeChart, "The grade did not follow the viewer to the portrait practice chart.");

        emptyCameras = new InputSessionCoordinator(new InputCatalog([]));
        var export = new LutBuilderExportDialog(LutLibrary.Loaded, path => CubeLut.Parse(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path)), null, null) { Owner = this };
        try
        {
            export.Show();
            TestOpenEmptyPicker(export);
            await WaitFor(TestPickerEmpty, "Send to Sony Cameras did not say that no camera is connected.");
        }
        finally
        {
            picker?.Close();
            export.Close();
            await emptyCameras.DisposeAsync();
        }

        // A curve tab is opened as a user opens it, so it is laid out and measured, and its range
        // raised so values past the default ±0.25 can be dragged.
        LutCurveEditor OpenCurve(LutCurveKind kind)
        {
            TabItem tab = tabs.Items.OfType<TabItem>().Concat(channelTabs.Items.OfType<TabItem>()).Single(item => (item.Tag as LutCurveEditor)?.Kind == kind);
            tab.IsSelected = true;
            Descendants(tab).OfType<Slider>().Single(slider => AutomationProperties.GetName(slider).EndsWith(" range", StringComparison.Ordinal)).Value = 1;
            UpdateLayout();
            return (LutCurveEditor)tab.Tag;
        }

        // Presses at (x, from) on the plot, which picks a point or adds one on the curve, and
        // drags it to (x, to).
        static void Drag(LutCurveEditor editor, double x, double from, double to)
        {
            editor.BeginDrag(editor.PlotPoint(x, from));
            editor.DragTo(editor.PlotPoint(x, to));
            editor.EndDrag();
        }
    }
}
