using System.IO;
using System.Windows;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal sealed partial class LutBuilderWindow
{
    /// <summary>
    /// The --lut-builder-smoke-test run over this window's own checks: colour bars shown, a grade
    /// baked and seen, bypass showing the original, curve editors fed, and an empty Send to Sony
    /// Cameras picker. Screenshots go to <paramref name="directory"/>; the first failed check throws.
    /// </summary>
    internal async Task RunSmokeTestAsync(string directory, IReadOnlyList<VideoInputDescriptor> inputs)
    {
        testDirectory = directory;
        Directory.CreateDirectory(directory);
        Viewer.RestoreConfiguration("test:bars", null);
        Viewer.SetInputs(inputs);
        await WaitFor(ShowsColorBarsTest, "The LUT Builder did not show the colour bars.");
        original = SampleQuadrants();
        CaptureTestImage("lut-builder-original.png", (FrameworkElement)Content);

        EditGlobal((global, value) => global with { Saturation = value }, 0.2);
        EndEdit();
        await WaitFor(GradeIsBaked, "The grade was not baked into a preview LUT.");
        await WaitFor(ShowsChangedBars, "The graded preview still shows the original colour bars.");
        CaptureTestImage("lut-builder-graded.png", (FrameworkElement)Content);

        bypass.IsChecked = true;
        ApplyPreview();
        await WaitFor(TestOriginalPicture, "Bypass did not show the original picture.");
        bypass.IsChecked = false;
        ApplyPreview();
        await WaitFor(ShowsChangedBars, "Turning bypass off did not bring the grade back.");

        var editors = Descendants(this).OfType<LutCurveEditor>().ToArray();
        if (editors.Length > 0)
            await WaitFor(() => editors.Any(TestHistogramShown), "No curve editor showed the picture's histogram.");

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
    }
}
