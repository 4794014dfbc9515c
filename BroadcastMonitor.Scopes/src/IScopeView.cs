/*
 * Contract a scope view fulfils for its host: its visual elements, aspect and insets, the frame
 * source it reads, display suspension, and saving and restoring settings as string dictionaries.
 * Output and analysis-sharing members default to doing nothing or returning false, so views
 * without them need not implement them.
 */
using System.Text.Json;
using System.Buffers.Binary;
using BroadcastMonitor.Core;
using System.Windows;

namespace BroadcastMonitor.Scopes;

public interface IScopeView : IScopeFrameSource
{
    FrameworkElement Element { get; }
    FrameworkElement PrimarySelector { get; }
    FrameworkElement OptionsElement { get; }
    double DisplayAspectRatio { get; }
    Thickness DisplayInsets => default;
    string PerformanceText { get; }
    bool PreserveAspectRatio => false;
    void SetSource(SharedFrameSource source);
    void SetDisplaySuspended(bool suspended);
    void SetOutputEnabled(bool enabled) { }
    void SetOutputResolution(int width, int height) { }
    void CopyOutputStateTo(IScopeView target) { }
    /// <summary>
    /// The default capture holds a callback that does nothing.
    /// </summary>
    ScopeOutputState CaptureOutputState() => new(static _ => { });
    bool TryShareAnalysis(IScopeView source) => false;
    IReadOnlyDictionary<string, string> CaptureSettings();
    void RestoreSettings(IReadOnlyDictionary<string, string> settings);
}
