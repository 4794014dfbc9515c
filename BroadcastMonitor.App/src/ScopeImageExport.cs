using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Renders a pane's scope offscreen at a chosen size, with the pane's settings, display state and
/// sources as they were when the export began, and encodes the result as PNG.
/// </summary>
internal sealed class ScopeImageExport : IDisposable
{
    private readonly Func<IScopeView> create;
    private readonly string adapter;
    private readonly IReadOnlyDictionary<string, string> settings;
    private readonly ScopeOutputState state;
    private readonly SharedFrameSource? source, second, audio;
    private OffscreenScopeRenderer? renderer;
    private bool stateHandedOff;

    internal ScopeImageExport(IScopeView view, Func<IScopeView> create, SharedFrameSource? source, SharedFrameSource? second, SharedFrameSource? audio)
    {
        this.create = create;
        this.source = source;
        this.second = second;
        this.audio = audio;
        adapter = ScopeGpuSelection.GetAdapter(view.Element);
        settings = new Dictionary<string, string>(view.CaptureSettings());
        state = ScopeSnapshot.CaptureImageState(view) ?? view.CaptureOutputState();
    }

    /// <summary>Waits for the first rendered image of the requested size; call on the UI thread.</summary>
    internal async Task<BitmapSource> RenderAsync(int width, int height, CancellationToken token)
    {
        if (renderer is null)
        {
            // The renderer reads the CPU-capture switch once, in its constructor: an export needs
            // pixels in memory, not a shared GPU texture.
            AppContext.TryGetSwitch(CpuCaptureSwitch, out bool previous);
            AppContext.SetSwitch(CpuCaptureSwitch, true);
            try
            {
                stateHandedOff = true;
                renderer = new OffscreenScopeRenderer(create, new(width, height, adapter, source, second, audio, null, settings, state, false), waitForContent: true);
            }
            finally { AppContext.SetSwitch(CpuCaptureSwitch, previous); }
        }
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (renderer.Error is { } error) throw new InvalidOperationException(error);
            using var content = renderer.Capture(out var gpu, out var overlay);
            gpu?.Dispose();
            using (overlay)
                if (content is not null && content.Width == width && content.Height == height)
                    return Compose(content, overlay);
            await Task.Delay(50, token);
        }
    }

    private const string CpuCaptureSwitch = "BroadcastMonitor.CpuOutputCapture";

    private static BitmapSource Compose(ScopeFrame content, ScopeFrame? overlay)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(Bitmap(content), new Rect(0, 0, content.Width, content.Height));
            if (overlay is not null) context.DrawImage(Bitmap(overlay), new Rect(0, 0, content.Width, content.Height));
        }
        var image = new RenderTargetBitmap(content.Width, content.Height, 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);
        image.Freeze();
        return image;
    }

    private static BitmapSource Bitmap(ScopeFrame frame)
    {
        var format = frame.AlphaMode == ScopeAlphaMode.Premultiplied ? PixelFormats.Pbgra32 : PixelFormats.Bgr32;
        return BitmapSource.Create(frame.Width, frame.Height, 96, 96, format, null, frame.Pixels.ToArray(), frame.RowBytes);
    }

    /// <summary>The image as a bitmap and as PNG, so editors that keep transparency get it.</summary>
    internal static async Task<DataObject> CreateClipboardDataAsync(BitmapSource image)
    {
        var png = await Task.Run(() => EncodePng(image));
        var data = new DataObject();
        data.SetImage(image);
        data.SetData("PNG", new MemoryStream(png));
        return data;
    }

    internal static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    internal static BitmapSource OpenPng(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        image.Freeze();
        return image;
    }

    public void Dispose()
    {
        renderer?.Dispose();
        if (!stateHandedOff) state.Dispose();
    }
}
