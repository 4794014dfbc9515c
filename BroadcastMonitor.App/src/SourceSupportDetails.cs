/*
 * Builds a plain-text support report for one capture source. It covers the version and
 * environment, capture and signal state, the latest frame's size and signal format, each
 * configuration choice with any unapplied edit, the last error, and an optional capture-format
 * test. Build assembles these lines and uses FormatReport for the test section. It then passes the
 * whole text through RollingDiagnosticLog.Redact. DescribeError turns an exception into one line
 * per distinct cause.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal static class SourceSupportDetails
{
    internal static string DescribeColorSpace(VideoColorSpace color) => color switch
    {
        VideoColorSpace.Rec601 => "Rec.601",
        VideoColorSpace.Rec709 => "Rec.709",
        VideoColorSpace.Rec2020 => "Rec.2020",
        VideoColorSpace.DisplayP3 => "Display P3",
        _ => "Unknown",
    };

    /// <summary>
    /// Transfer functions other than Unknown and Srgb print as their enum member name in upper
    /// case.
    /// </summary>
    internal static string DescribeTransfer(VideoTransferFunction transfer) => transfer switch
    {
        VideoTransferFunction.Unknown => "Unknown",
        VideoTransferFunction.Srgb => "sRGB",
        _ => transfer.ToString().ToUpperInvariant(),
    };

    internal static string DescribeSignal(VideoFrame frame) =>
        $"{frame.BitDepth}-bit {frame.PixelFormat} · color space {DescribeColorSpace(frame.ColorSpace)} · transfer {DescribeTransfer(frame.TransferFunction)} · {frame.CodeRange} range";

    internal static string Build(
        InputRoute route,
        string name,
        IReadOnlyDictionary<string, string> editedSettings,
        double? receivedRate,
        InputFormatDiagnosticReport? report,
        string? lastError)
    {
        var version = typeof(SourceSupportDetails).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
        var status = route.CaptureStatus;
        var liveState = route.Status.State;
        var text = new StringBuilder();
        text.AppendLine($"Broadcast Monitor {version} · Source support details");
        text.AppendLine($"UTC: {DateTimeOffset.UtcNow:O}");
        text.AppendLine($"Windows: {Environment.OSVersion.Version} · Runtime: {Environment.Version}");
        text.AppendLine($"Source: {name}");
        text.AppendLine($"Source ID: {route.Descriptor.Id}");
        text.AppendLine($"Capture: {status.State} · {status.Message}");
        // The separate Signal line appears only when the live state differs from the capture
        // status state, so the same state is not printed twice.
        if (liveState != status.State)
        {
            text.AppendLine($"Signal: {liveState}");
        }
        // AcquireUnprocessed may return null, in which case both frame lines are skipped; the
        // using block disposes the frame afterwards.
        using (var frame = route.Frames.AcquireUnprocessed())
        {
            if (frame is not null)
            {
                // The reported rate is added only when positive and the measured rate only when
                // supplied, both in invariant culture, so 29.97003 prints as "29.97" and a
                // measured 30 as "30.0".
                text.AppendLine($"Latest frame: {frame.Width} × {frame.Height} · {frame.PixelFormat}" +
                    (frame.FramesPerSecond > 0 ? FormattableString.Invariant($" · {frame.FramesPerSecond:0.###} fps reported") : "") +
                    (receivedRate is { } rate ? FormattableString.Invariant($" · {rate:0.0} fps measured") : ""));
                text.AppendLine($"Received signal: {DescribeSignal(frame)}");
            }
        }
        if (route.FormatDiagnosticMethods.Count > 0)
        {
            text.AppendLine("Available capture methods: " + string.Join(", ", route.FormatDiagnosticMethods.Select(method => method.DisplayName)));
        }
        foreach (var setting in route.ConfigurationSettings)
        {
            // Maps a choice id to its display name, falls back to the raw id when no choice
            // matches, and uses "None" for a null id.
            string Display(string? id) =>
                setting.Choices.FirstOrDefault(choice => choice.Id == id)?.DisplayName ?? id ?? "None";
            // Settings without choices are left out of the report entirely.
            if (setting.Choices.Count == 0)
            {
                continue;
            }
            text.Append($"{setting.DisplayName}: {Display(setting.Value)}");
            // A pending edit is shown only when one exists for this setting id and differs from
            // the current value.
            if (editedSettings.TryGetValue(setting.Id, out var editedValue) && editedValue != setting.Value)
            {
                text.Append($" · not applied: {Display(editedValue)}");
            }
            text.AppendLine();
        }
        if (lastError is not null)
        {
            text.AppendLine().AppendLine(lastError);
        }
        if (report is not null)
        {
            text.AppendLine().Append(FormatReport(report));
        }
        // Redaction runs over the whole report, including the error and test sections; TrimEnd
        // drops the trailing newline.
        return RollingDiagnosticLog.Redact(text.ToString().TrimEnd());
    }

    internal static string FormatReport(InputFormatDiagnosticReport report)
    {
        var text = new StringBuilder();
        text.AppendLine(report.Cancelled
            ? "Capture format test: cancelled"
            : "Capture format test: complete");
        foreach (var result in report.Results)
        {
            text.AppendLine();
            if (result.Method is not null)
            {
                text.Append(result.Method.DisplayName).Append(" · ");
            }
            text.AppendLine($"Requested: {result.Format.DisplayName} · {(result.FramesReceived ? "Frames arrived" : "Failed")}");
            text.AppendLine(result.Detail);
        }
        if (report.UntestedFormats > 0)
        {
            text.AppendLine().AppendLine($"Formats not completed: {report.UntestedFormats}");
        }
        // The restoration outcome is always printed, whether the test completed or was cancelled.
        text.AppendLine().AppendLine(report.RestorationError is null
            ? "Original settings restored."
            : "Capture could not be restored: " + report.RestorationError);
        return text.ToString().TrimEnd();
    }

    internal static string DescribeError(Exception error)
    {
        // For an AggregateException, the aggregate itself comes first, followed by its flattened
        // inner exceptions with nested aggregates expanded. Any other exception yields its
        // InnerException chain from the outermost down.
        var causes = error is AggregateException aggregate
            ? aggregate.Flatten().InnerExceptions.Prepend(error)
            : ErrorChain(error);
        // Distinct removes repeated lines with the same type, message and HRESULT; the HRESULT is
        // eight hex digits, so -2147467259 prints as 0x80004005.
        return string.Join("\n", causes
            .Select(cause => $"{cause.GetType().Name}: {cause.Message} (0x{cause.HResult:X8})")
            .Distinct());
    }

    private static IEnumerable<Exception> ErrorChain(Exception error)
    {
        // The chain is yielded lazily from the given exception inward until InnerException is
        // null.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            yield return current;
        }
    }
}
