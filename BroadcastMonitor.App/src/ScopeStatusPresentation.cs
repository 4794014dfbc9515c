using System.Text.RegularExpressions;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Compact status text shared by the workbench and transport. Detailed resampling and
/// adapter text remains available in the tooltip and module diagnostics.
/// </summary>
internal static class ScopeStatusPresentation
{
    static readonly Regex Rate = new(
        @"(?:[0-9]+(?:[.,][0-9]+)?|--) FPS", RegexOptions.Compiled);
    static readonly Regex Backend = new(
        @"\b(?:CPU|GPU|NPU)\b", RegexOptions.Compiled);

    internal static string Performance(string module, string detail)
    {
        if (string.IsNullOrEmpty(detail)) return "";
        // Each backend name is listed once, in the order it first appears. For example, "GPU 60
        // FPS GPU" becomes "GPU".
        var backends = string.Join(" / ",
            Backend.Matches(detail).Select(match => match.Value).Distinct());
        if (module == "audio")
        {
            // Capture rate plus processing cost; scope presentation cadence is not
            // the audio chain's useful runtime measurement.
            var audio = string.Join(" · ", detail.Split(" · ").Take(2));
            return backends.Length == 0 ? audio : backends + " • " + audio;
        }
        if (module is "faces" or "shot-evaluator")
        {
            // Analysis completion/throughput is the detailed tooltip's job. Keep
            // the inline status to a stable activity label so results remain
            // readable without turning the workbench into a progress console.
            return backends.Length == 0 ? "Background analysis" : backends + " • Background analysis";
        }
        var match = Rate.Match(detail);
        // When no FPS figure is found, the detail is shown unchanged, backends included.
        if (!match.Success) return detail;
        // Modules resample at materially different rates, sometimes below the
        // current CPU capture rate. Preserve degradation, but not adapter detail.
        var resampled = detail.Contains("half rate", StringComparison.OrdinalIgnoreCase);
        // For example, "GPU 29.97 FPS half rate (d3d)" becomes "GPU • 29.97 FPS • half rate".
        var rate = match.Value + (resampled ? " • half rate" : "");
        return backends.Length == 0 ? rate : backends + " • " + rate;
    }

    /// <summary>
    /// Stopped and any state not listed here fall through to "Stopped".
    /// </summary>
    internal static string State(VideoInputState state) => state switch
    {
        VideoInputState.Running => "Live",
        VideoInputState.Starting => "Connecting…",
        VideoInputState.Buffering => "Buffering…",
        VideoInputState.NoSignal => "Waiting for source",
        VideoInputState.Faulted => "Input unavailable · Check source settings",
        _ => "Stopped"
    };
}
