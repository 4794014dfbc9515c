/*
 * Routes every options control to RefreshSettings, which rebuilds the whole settings snapshot from
 * the current state of all controls, so each handler only signals that something changed. The
 * splitter drag first turns a vertical pointer movement into a new preview fraction, and the
 * focus-loss handlers write the accepted limit and tolerance back into their boxes, replacing text
 * that did not parse or was clamped.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoInspectionView
{
    private void OnLineSplitterDragged(object? _, DragDeltaEventArgs args)
    {
        // The upper bound keeps at least 96 raster rows for the plot and never exceeds 70%: a
        // 480-row raster gives min(.7, 1 - 96/480 = .8) = .7, and a 180-row raster gives about
        // .47.
        double maximum = Math.Min(.7, 1 - 96d / Math.Clamp(OutputSurface.DisplayPixelSize.Height, 180, 720));
        // The drag delta is in surface units, so dividing by the surface height turns it into a
        // fraction of the picture; the stored fraction is first pulled under the current bound so
        // that a smaller window does not leave it above the limit.
        previewFraction = Math.Clamp(Math.Min(previewFraction, maximum) +
            args.VerticalChange / Math.Max(1, OutputSurface.ActualHeight), .15, maximum);
        RefreshSettings();
        UpdateLineSplitter();
    }
    private void OnLineViewportChanged(object? _, SizeChangedEventArgs __) => UpdateLineSplitter();
    private void OnTransferSelectorChanged(object? _, SelectionChangedEventArgs __) => RefreshSettings();
    private void OnHlgPeakSelectorChanged(object? _, SelectionChangedEventArgs __) => RefreshSettings();
    private void OnGamutSelectorChanged(object? _, SelectionChangedEventArgs __) => RefreshSettings();
    private void OnLineSelectorChanged(object? _, SelectionChangedEventArgs __) => RefreshSettings();
    private void OnLegalRgbRequested(object? _, RoutedEventArgs __) => RefreshSettings();
    private void OnLegalRgbCleared(object? _, RoutedEventArgs __) => RefreshSettings();
    private void OnLimitTextChanged(object? _, TextChangedEventArgs __) => RefreshSettings();
    private void OnRgbToleranceChanged(object? _, TextChangedEventArgs __) => RefreshSettings();
    private void OnColumnChanged(object? _, TextChangedEventArgs __) => RefreshSettings();
    private void OnLineChanged(object? _, TextChangedEventArgs __) => RefreshSettings();
    private void OnAfterLutChecked(object? _, RoutedEventArgs __) => RefreshSettings();
    private void OnAfterLutCleared(object? _, RoutedEventArgs __) => RefreshSettings();
    /// <summary>
    /// Shows the stored limit, which RefreshSettings clamped to 0.01..10000 or left unchanged when
    /// the text did not parse.
    /// </summary>
    private void OnLimitFocusLost(object? _, KeyboardFocusChangedEventArgs __) =>
        limitBox.Text = Volatile.Read(ref settings).Limit.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Tolerance is stored as a fraction and shown in percent, so 0.01 is written back as 1.
    /// </summary>
    private void OnToleranceFocusLost(object? _, KeyboardFocusChangedEventArgs __) =>
        toleranceBox.Text = (Volatile.Read(ref settings).RgbTolerance * 100).ToString(CultureInfo.InvariantCulture);
}
