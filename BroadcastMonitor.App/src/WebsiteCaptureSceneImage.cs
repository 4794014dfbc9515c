/*
 * Immutable record pairing a WPF bitmap with an optional, untyped evidence object.
 */
using System.Windows.Media.Imaging;

namespace BroadcastMonitor.App {
    internal sealed record WebsiteCaptureSceneImage(BitmapSource Image, object? Evidence);
}
