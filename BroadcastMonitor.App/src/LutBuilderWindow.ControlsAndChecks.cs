/*
 * Part of the LUT builder window that connects the global grade controls to the current `grade`,
 * runs the look toolbar's file and dialog actions, builds exports, and holds the probes a
 * self-test uses to inspect rendered output. Control changes go through `Edit` with a rebuilt
 * grade, and refresh methods push the grade back into the controls. The `refreshing` flag lets
 * handlers ignore values set during a refresh. Every asynchronous file action checks `closing`
 * after its awaited work and does nothing further when it is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using Microsoft.Win32;

namespace BroadcastMonitor.App;

internal sealed partial class LutBuilderWindow : Window
{
    // Global grade controls: tone wheels, sliders and toggles.
    private void EditGlobal<T>(Func<LutGlobalGrade, T, LutGlobalGrade> write, T value) =>
        Edit(grade.WithGlobal(write(grade.Global, value)), true);

    /// <summary>
    /// Only a double click resets the wheel. Marking the event handled stops later handlers of the
    /// routed event from also acting on it.
    /// </summary>
    private static void ResetWheelOnDoubleClick(LutToneWheel wheel, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
            return;
        wheel.Reset();
        e.Handled = true;
    }

    private void RefreshToneWheel(LutToneWheel wheel, TextBlock amount, Func<LutGlobalGrade, Vector2> read)
    {
        Vector2 point = read(grade.Global);
        wheel.SetPoint(point);
        // `Atan2` returns radians in -π..π, so the degrees land in -180..180; adding 360 and
        // taking the remainder maps them to 0..360. For example, the point (0, -1) gives -90,
        // which becomes 270.
        double hue = (Math.Atan2(point.Y, point.X) * 180d / Math.PI + 360d) % 360d;
        // Rounding can turn 359.6 into 360, so the remainder folds that case to 0. The length is
        // shown as a percentage, so 0.5 reads "50 %". Only an exact zero vector reads "Neutral".
        amount.Text = point == Vector2.Zero ? "Neutral" : $"{Math.Round(hue) % 360d:0}° · {point.Length():P0}";
    }

    private void RefreshGlobalSlider(Slider slider, TextBlock label, Func<LutGlobalGrade, double> read,
        string? caption, string name, string suffix)
    {
        slider.Value = read(grade.Global);
        // A null caption falls back to `name`. For example, name "Lift", value 0.5 and an empty
        // suffix give "Lift  0.50".
        label.Text = $"{caption ?? name}  {slider.Value:0.00}{suffix}";
    }

    /// <summary>
    /// Calls `set` only while `refreshing` is false, so a handler can drop value changes raised
    /// while the controls are being refreshed.
    /// </summary>
    private void SetUnlessRefreshing<T>(Action<T> set, T value)
    {
        if (!refreshing)
            set(value);
    }

    private static void RefreshEnabled(CheckBox enabled, Func<bool> readEnabled) =>
        enabled.IsChecked = readEnabled();

    private void BeginSliderEdit(object sender, MouseButtonEventArgs e) => BeginEdit();

    /// <summary>
    /// Only the left button's release ends the edit begun on mouse down.
    /// </summary>
    private void EndSliderEdit(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            EndEdit();
    }

    /// <summary>
    /// While the slider or one of its parts still holds mouse capture, a drag is in progress, so
    /// the edit stays open until it is released.
    /// </summary>
    private void EndSliderEditIfReleased(Slider slider)
    {
        if (!slider.IsMouseCaptureWithin)
            EndEdit();
    }

    private static void ResetSliderOnDoubleClick(Slider slider, double defaultValue, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
            return;
        // `SetCurrentValue` changes the effective value without replacing a binding on `Value`,
        // and it raises the slider's value change like a user edit.
        slider.SetCurrentValue(RangeBase.ValueProperty, defaultValue);
        e.Handled = true;
    }

    // Export of the baked grade, optionally composed over a camera base LUT.
    private static CubeLut ComposeExport(CubeLut? ready, LutBuilderGrade requested, CubeLut? cameraBase) =>
        LutBuilderGrade.ComposeExport(ready ?? requested.Bake(), cameraBase);

    private void UploadExport(LutBuilderExportDialog export, CubeLut? ready, LutBuilderGrade requested)
    {
        // The base LUT is copied to a local now, so the deferred composer uses this selection even
        // if the dialog's property later changes.
        CubeLut? cameraBase = export.BaseLut;
        // Composition is wrapped in a delegate, so baking happens only when the upload dialog
        // invokes it.
        new SonyLutUploadDialog(sessions, () => ComposeExport(ready, requested, cameraBase),
            export.LibraryName, sonyCameras) { Owner = export }.ShowDialog();
    }

    private static string WriteExport(CubeLut? ready, LutBuilderGrade requested, CubeLut? baseLut,
        string? destination, string libraryName)
    {
        CubeLut lut = ComposeExport(ready, requested, baseLut);
        // A null destination saves into the LUT library and returns the library's name. Otherwise
        // the cube text is written to the chosen path and its file name is returned.
        if (destination is null)
            return LutLibrary.Save(lut, libraryName).Name;
        File.WriteAllText(destination, lut.CubeText);
        return Path.GetFileName(destination);
    }

    private static LutCurveHistogram MeasureCurveHistogram(VideoFrame original, LutGlobalGrade global,
        LutCurveHistogram.Selection selection, CubeLut? originalLut, LutBuilderGrade requested) =>
        LutCurveHistogram.Measure(original, global, selection, originalLut, requested);

    // Look toolbar.
    private void RemoveOriginalLut(object sender, RoutedEventArgs e) =>
        Edit(grade.WithOriginalLut(null), true);

    private void RefreshRemoveOriginal(Button removeOriginal)
    {
        // The remove button is hidden whenever the grade carries no original LUT.
        removeOriginal.Visibility = grade.OriginalLut is null ? Visibility.Collapsed : Visibility.Visible;
        removeOriginal.ToolTip = grade.OriginalLut is { } original
            ? "Remove " + original.Name + " and keep the adjustments"
            : null;
    }

    private Task OpenLookCatalog()
    {
        LutBuilderLookCatalogDialog catalog = new(LutBuilderLookStore.Local, grade, lookName) { Owner = this };
        // Accepting the catalog applies the recalled look. When the catalog is dismissed, a look
        // saved inside it is still reported.
        if (catalog.ShowDialog() == true)
            ApplyLook(catalog.Recalled);
        else if (catalog.SavedName is { } saved)
            ShowLookStatus(saved, "Saved look");
        // The work is synchronous, and the completed task lets this method serve as a toolbar
        // action.
        return Task.CompletedTask;
    }

    private void AddLookButton(StackPanel buttons, double height, string title, string icon, string tooltip, Func<Task> run)
    {
        Button button = new()
        {
            Height = height,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 3, 10, 3),
        };
        ScopeToolbarIcons.SetResourceIcon(button, icon, title, tooltip);
        // The button is disabled for the whole run so repeated clicks cannot start overlapping
        // runs. The `finally` block re-enables it even when `run` throws.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                await run();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                or InvalidDataException or JsonException)
            {
                // Only the listed I/O, access, argument, data and JSON failures are shown, and
                // only while the window is not closing. Other exceptions propagate. A trailing
                // ellipsis is trimmed from the title, so "Open…" becomes "Open".
                if (!closing)
                    MessageBox.Show(this, ex.Message, title.TrimEnd('…'), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                button.IsEnabled = true;
            }
        };
        buttons.Children.Add(button);
    }

    private async Task LoadOriginalLut()
    {
        var open = new OpenFileDialog
        {
            Title = "Edit or Fit a 3D Cube LUT",
            Filter = "3D Cube LUT (*.cube)|*.cube",
            CheckFileExists = true,
        };
        bool? result = open.ShowDialog(this);
        if (result != true)
            return;

        // The cube is parsed on the thread pool. The window may close during the await, hence the
        // check that follows.
        CubeLut lut = await Task.Run(() => LutGradeFitDialog.ReadCube(open.FileName));
        if (closing)
            return;
        // The fit dialog receives the library, the camera base LUT if one exists, and a callback
        // that returns null when no route is active.
        var fit = new LutGradeFitDialog(
            lut, LutLibrary.Loaded, presentation?.CameraBaseLut?.Lut,
            () => activeRoute?.Frames.AcquireInterpretedInput())
            { Owner = this };
        bool? saved = fit.ShowDialog();
        if (saved != true)
            return;
        // "Use original" starts a fresh grade that carries only the loaded LUT. Otherwise the
        // fitted grade is applied.
        ApplyLook(new(lut.Name, fit.UseOriginal
            ? new LutBuilderGrade().WithOriginalLut(lut) : fit.Result.Grade));
        ShowLookStatus(lut.Name,
            fit.UseOriginal ? "Original LUT" : "Fitted grade");
    }

    private async Task OpenFullLook()
    {
        OpenFileDialog open = new()
        {
            Title = "Open Color Grade Look",
            Filter = "Broadcast Monitor Look (*.bmlook)|*.bmlook",
            CheckFileExists = true,
        };
        bool? result = open.ShowDialog(this);
        if (result != true)
            return;
        LutBuilderLook look = await Task.Run(() =>
            LutBuilderLookStore.Load(open.FileName));
        if (!closing)
            ApplyLook(look);
    }

    /// <summary>
    /// The default file name falls back to "Broadcast Monitor Look" when `lookName` is empty or
    /// contains characters not valid in file names. The saved look is named after the chosen file,
    /// without its extension.
    /// </summary>
    private async Task SaveFullLook() { SaveFileDialog save = new() { Title = "Save Color Grade Look", Filter = "Broadcast Monitor Look (*.bmlook)|*.bmlook", DefaultExt = ".bmlook", AddExtension = true, FileName = string.IsNullOrEmpty(lookName) || lookName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? "Broadcast Monitor Look" : lookName }; bool? result = save.ShowDialog(this); if (result != true) return; LutBuilderLook current = new(Path.GetFileNameWithoutExtension(save.FileName), grade); await Task.Run(() => LutBuilderLookStore.Save(save.FileName, current, true)); if (!closing) ShowLookStatus(current.Name, "Saved look"); }

    // Self-test checks against the rendered output.
    private bool GradeIsBaked() => ReferenceEquals(bakedGrade, grade);

    /// <summary>
    /// True only on the portrait practice chart route while a LUT is active.
    /// </summary>
    private bool ShowsGradedPracticeChart() =>
        activeRoute?.Descriptor.Id == "test:scene-practice-chart-portrait" && presentation?.Lut is not null;

    private bool ShowsColorBarsTest() =>
        activeRoute?.Descriptor.Id == "test:bars" && ShowsColorBars(SampleBars());

    /// <summary>
    /// When nothing could be captured the samples are empty, so this returns false.
    /// </summary>
    private bool ShowsChangedBars() =>
        SampleBars().Length != 0 && !ShowsColorBars(SampleBars());

    /// <summary>
    /// Reads one BGRA pixel from each of four points inside the content viewport: (0.22, 0.28),
    /// (0.68, 0.28), (0.22, 0.68) and (0.68, 0.68). Each pixel goes into its own 4-byte slot,
    /// giving 16 bytes, or an empty array when there is no output.
    /// </summary>
    private byte[] SampleQuadrants()
    {
        BitmapSource? output = ScopeSnapshot.Capture(Viewer.OutputView);
        if (output is null)
            return [];
        Int32Rect viewport = GpuBitmapPresenter.Viewport(output.PixelWidth, output.PixelHeight, Viewer.ContentAspectRatio);
        byte[] samples = new byte[16];
        for (int i = 0; i < 4; i++)
        {
            int x = viewport.X + (int)(viewport.Width * (i % 2 == 0 ? 0.22 : 0.68));
            int y = viewport.Y + (int)(viewport.Height * (i < 2 ? 0.28 : 0.68));
            output.CopyPixels(new Int32Rect(x, y, 1, 1), samples, 4, i * 4);
        }
        return samples;
    }

    private void SaveScreenshot(string directory, string name, FrameworkElement? surface = null)
    {
        FrameworkElement target = surface ?? (FrameworkElement)Content;
        // The size is rounded up so a fractional layout size is not clipped. Rendering uses 96
        // DPI, so one pixel equals one device-independent unit.
        RenderTargetBitmap bitmap = new((int)Math.Ceiling(target.ActualWidth), (int)Math.Ceiling(target.ActualHeight),
            96d, 96d, PixelFormats.Pbgra32);
        bitmap.Render(target);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream file = File.Create(Path.Combine(directory, name));
        encoder.Save(file);
    }

    private byte[] SampleBars()
    {
        BitmapSource? output = ScopeSnapshot.Capture(Viewer.OutputView);
        if (output is null)
            return [];
        byte[] samples = new byte[24];
        for (int i = 0; i < 6; i++)
            output.CopyPixels(new Int32Rect(output.PixelWidth * (i + 1) / 7, output.PixelHeight / 3, 1, 1), samples, 4, i * 4);
        return samples;
    }

    private bool ShowsBarsWithScope(ScopePane waveform) =>
        presentation is not null && ShowsColorBars(SampleBars()) && ScopeSnapshot.Capture(waveform.OutputView) is not null;

    /// <summary>
    /// True only when a LUT is active, the original is not being shown, and the captured waveform
    /// bytes differ from the original capture.
    /// </summary>
    private bool WaveformChangedByLut(ScopePane waveform, byte[] originalWaveform, bool showsOriginal) =>
        presentation.Lut is not null && !showsOriginal &&
        !CaptureVisual(waveform).AsSpan().SequenceEqual(originalWaveform);

    private string DescribeBarsChange(byte[] original) =>
        $" Original {Convert.ToHexString(original)}; current {Convert.ToHexString(SampleBars())}.";

    /// <summary>
    /// The sample must be exactly 32 bytes, and each paired byte may differ by at most 3.
    /// </summary>
    private static bool MatchesCroppedPair(byte[]? sample, byte[] croppedPair) =>
        sample is { Length: 32 } && sample.Zip(croppedPair).All(pair => Math.Abs(pair.First - pair.Second) <= 3);

    /// <summary>
    /// True only when the curve has risen above 0.3 at input 0.1 while black stays exactly 0.
    /// </summary>
    private static bool ChannelCurveLifted(LutCurveEditor channelGraph) =>
        CurveValueAt(channelGraph, 0.1) > 0.3 && CurveValueAt(channelGraph, 0d) == 0f;

    private static bool HighlightMaskMarksTop(VideoPreviewView picture)
    {
        BitmapSource? mask = picture.CurveHighlightMask;
        // The mask must be almost fully opaque at 0.9375 and fully transparent at 0.8125.
        return mask is not null && LiveAlpha(mask, 0.9375) > 240 && LiveAlpha(mask, 0.8125) == 0;
    }

    /// <summary>
    /// The curve must be above 0.6 at one third, exactly 0 at one quarter, and above 0.6 at both
    /// ends with equal values there.
    /// </summary>
    private static bool GraphHasMidPoint(LutCurveEditor graph) =>
        CurveValueAt(graph, 1d / 3d) > 0.6 && CurveValueAt(graph, 0.25) == 0f &&
        CurveValueAt(graph, 0d) > 0.6 && CurveValueAt(graph, 0d) == CurveValueAt(graph, 1d);

    /// <summary>
    /// The curve must exceed 0.9 at one third while staying exactly 0 at black.
    /// </summary>
    private static bool GraphLiftedFromBlack(LutCurveEditor graph) =>
        CurveValueAt(graph, 1d / 3d) > 0.9 && CurveValueAt(graph, 0d) == 0f;
}
