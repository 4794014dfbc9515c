using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Opens a baked .cube for the LUT Builder: keep it as the original LUT and edit on top, or fit the
/// editable grade controls to it (weighted toward the colours of the current frame) and compare both
/// on the input snapshot or built-in pictures before accepting the fit.
/// </summary>
internal sealed class LutGradeFitDialog : Window
{
    private sealed record ReviewImage(string? Id, string Label)
    {
        public override string ToString() => Label;
    }

    private static readonly string[] ReviewIds = ["scene-practice-neutral", "scene-practice-chart-table", "scene-practice-chart-portrait", "scene-market"];
    private readonly CubeLut lut;
    private readonly CubeLut? cameraBase;
    private readonly VideoFrame? snapshot;
    private readonly ComboBox reviewSelector = new() { MinWidth = 280, ToolTip = "The picture both LUTs are compared on. Changing it never refits." };
    private readonly Image originalImage = new() { Height = 250, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly Image fitImage = new() { Height = 250, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBlock originalLabel = new() { TextWrapping = TextWrapping.Wrap }, fitLabel = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button useFit = new() { Content = "Use Fitted Grade", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), IsEnabled = false, ToolTip = "Replace the grade with the fitted controls. Undo returns to the previous grade." };
    private readonly Button fit = new() { Content = "Fit Grade", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), IsDefault = true, ToolTip = "Search the editable controls for the closest match to this LUT." };
    private CubeLut? candidate;
    private int renderVersion;
    private bool closed;

    internal LutGradeFit? Result { get; private set; }
    internal bool UseOriginal { get; private set; }

    internal static CubeLut ReadCube(string path) => CubeLut.Parse(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    internal LutGradeFitDialog(CubeLut lut, IReadOnlyList<CubeLut> library, CubeLut? cameraBase, Func<VideoFrame?> input)
    {
        this.lut = lut;
        this.cameraBase = cameraBase;
        snapshot = input();
        Title = "Edit or fit " + lut.Name;
        Width = 900;
        SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        Closed += (_, _) => { closed = true; snapshot?.Dispose(); };

        reviewSelector.Items.Add(new ReviewImage(null, "Input snapshot"));
        foreach (var choice in ReviewIds.Select(id => GeneratedTestPatterns.Choices.First(pattern => pattern.Id == id)))
            reviewSelector.Items.Add(new ReviewImage(choice.Id, choice.DisplayName[(choice.DisplayName.IndexOf(" · ", StringComparison.Ordinal) + 3)..].Replace(" / ", " · ")));
        reviewSelector.SelectedIndex = 0;
        AutomationProperties.SetName(reviewSelector, "Preview image");
        reviewSelector.SelectionChanged += (_, _) => _ = RenderAsync();

        var keep = new Button { Content = "Keep Original & Edit", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Keep this exact LUT and apply the grade controls after it." };
        keep.Click += (_, _) => { UseOriginal = true; DialogResult = true; };
        fit.Click += async (_, _) => await FitAsync();
        useFit.Click += (_, _) => { if (Result is not null) DialogResult = true; };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };

        var pictures = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        pictures.ColumnDefinitions.Add(new ColumnDefinition());
        pictures.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel { Margin = new Thickness(0, 0, 6, 0), Children = { originalImage, originalLabel } };
        var right = new StackPanel { Margin = new Thickness(6, 0, 0, 0), Children = { fitImage, fitLabel } };
        Grid.SetColumn(right, 1);
        pictures.Children.Add(left);
        pictures.Children.Add(right);
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = $"{lut.Name}: {lut.Size}-point 3D LUT" + (cameraBase is null ? "" : $", compared over the camera base {cameraBase.Name}") + ".", TextWrapping = TextWrapping.Wrap },
                ConfigurationLayout.Beside(new TextBlock { Text = "Preview image", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, reviewSelector),
                pictures, status,
                new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { keep, fit, useFit, cancel } }
            }
        };
        Loaded += async (_, _) => await RenderAsync();
        DialogHelp.Install(this, nameof(LutGradeFitDialog));
    }

    /// <summary>Fits the grade controls to the LUT once; later preview changes only re-render.</summary>
    internal async Task FitAsync()
    {
        if (!fit.IsEnabled) return;
        fit.IsEnabled = useFit.IsEnabled = false;
        Result = null;
        status.Text = "Fitting grade controls…";
        var (training, validation) = snapshot is null ? (null, null) : FrameColors(snapshot);
        var progress = new Progress<string>(message => { if (!closed) status.Text = message; });
        try
        {
            var fitted = await Task.Run(() => LutGradeFitter.Fit(lut, cameraBase, default, progress, training, validation,
                next => Dispatcher.BeginInvoke(async () => { candidate = next; await RenderAsync(); })));
            if (closed) return;
            Result = fitted;
            candidate = fitted.BakedGrade;
            status.Text = $"Fit RMS {fitted.Rms:P1} (unadjusted {fitted.BaselineRms:P1}), 95th percentile {fitted.Percentile95:P1}, worst {fitted.Maximum:P1}.";
            useFit.IsEnabled = true;
            await RenderAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        { if (!closed) status.Text = "Could not fit: " + ex.Message; }
        finally { fit.IsEnabled = true; }
    }

    /// <summary>Every 97th pixel of the snapshot trains the fit; the pixels between validate it.</summary>
    private static (IReadOnlyList<Vector3>, IReadOnlyList<Vector3>) FrameColors(VideoFrame frame)
    {
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        List<Vector3> training = [], validation = [];
        var pixels = bgra.Pixels;
        for (int index = 0, count = 0; index < bgra.Width * bgra.Height; index += 97, count++)
        {
            int offset = index / bgra.Width * bgra.RowBytes + index % bgra.Width * 4;
            (count % 2 == 0 ? training : validation).Add(new Vector3(pixels[offset + 2], pixels[offset + 1], pixels[offset]) / 255f);
        }
        return (training, validation);
    }

    /// <summary>Shows the selected picture through the original LUT and through the candidate or fit.</summary>
    private async Task RenderAsync()
    {
        if (closed || reviewSelector.SelectedItem is not ReviewImage review) return;
        var version = ++renderVersion;
        var shown = candidate;
        var original = LutBuilderGrade.ComposeExport(lut, cameraBase);
        var graded = shown is null ? null : LutBuilderGrade.ComposeExport(shown, cameraBase);
        var source = snapshot?.Acquire();
        var (left, right, error) = await Task.Run(() =>
        {
            using var frame = review.Id is null ? source : TestPatternInputProvider.CreatePreview(review.Id, 960, 540);
            if (review.Id is not null) source?.Dispose();
            if (frame is null) return ((BitmapSource?)null, (BitmapSource?)null, (double?)null);
            using var before = LutFrameProcessor.Apply(frame, original);
            using var after = graded is null ? null : LutFrameProcessor.Apply(frame, graded);
            var first = AiCapture.SourceImage(before);
            var second = after is null ? AiCapture.SourceImage(frame) : AiCapture.SourceImage(after);
            return (first, second, after is null ? null : Difference(first, second));
        });
        if (closed || version != renderVersion) return;
        originalImage.Source = left;
        fitImage.Source = right;
        originalLabel.Text = $"{review.Label} · Original LUT";
        fitLabel.Text = Result is not null && error is { } rms ? $"{review.Label} · Preview error: {rms:P1}"
            : shown is not null ? $"Candidate · {review.Label}" : $"{review.Label} · without the LUT (not fitted yet)";
        if (left is null) status.Text = "No input picture is available; choose a built-in picture.";
    }

    /// <summary>RMS difference of two same-size BGRA pictures, 0–1 per channel.</summary>
    private static double Difference(BitmapSource first, BitmapSource second)
    {
        if (first.PixelWidth != second.PixelWidth || first.PixelHeight != second.PixelHeight) return double.NaN;
        var stride = first.PixelWidth * 4;
        byte[] a = new byte[stride * first.PixelHeight], b = new byte[a.Length];
        first.CopyPixels(a, stride, 0);
        second.CopyPixels(b, stride, 0);
        double sum = 0;
        for (var i = 0; i < a.Length; i++)
            if (i % 4 != 3) { double d = (a[i] - b[i]) / 255d; sum += d * d; }
        return Math.Sqrt(sum / (a.Length * 3 / 4));
    }
}
