/*
 * Defines the data exchanged when a video input's settings are shown and its formats are probed.
 * Each probe yields a result, the results gather into a report with an optional suggested format,
 * and progress comes as completed-of-total counts.
 */
namespace BroadcastMonitor.Core;

public sealed record InputSetting(
    string Id,
    string DisplayName,
    string Value,
    IReadOnlyList<InputSettingChoice> Choices,
    string? HelpText = null);

public sealed record InputFormatDiagnosticOptions(
    string Method,
    IReadOnlyDictionary<string, string> PreferredFormats);

public sealed record InputFormatDiagnosticProgress(int Completed, int Total, string Message);

public sealed record InputFormatDiagnosticResult(
    InputSettingChoice Format,
    bool FramesReceived,
    string Detail,
    InputSettingChoice? Method = null,
    string FormatSettingId = "format",
    string? FormatValue = null);

public sealed record InputFormatDiagnosticReport(
    IReadOnlyList<InputFormatDiagnosticResult> Results,
    string? SuggestedFormatId,
    int UntestedFormats,
    bool Cancelled,
    string? RestorationError);

public interface IVideoInputFormatDiagnostics
{
    bool CanDiagnoseFormats { get; }
    /// <summary>
    /// Defaults to an empty list, so an implementer offers no method choices unless it overrides
    /// this.
    /// </summary>
    IReadOnlyList<InputSettingChoice> FormatDiagnosticMethods =>
        Array.Empty<InputSettingChoice>();
    Task<InputFormatDiagnosticReport> DiagnoseFormatsAsync(
        IProgress<InputFormatDiagnosticProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// By default the options are dropped and the call is forwarded to the overload without them.
    /// </summary>
    Task<InputFormatDiagnosticReport> DiagnoseFormatsAsync(
        InputFormatDiagnosticOptions? options,
        IProgress<InputFormatDiagnosticProgress>? progress,
        CancellationToken cancellationToken) =>
        DiagnoseFormatsAsync(progress, cancellationToken);
}

public sealed record VideoInputStatus(VideoInputState State, string Message)
{
    /// <summary>
    /// True only for Running or Buffering; every other state gives false.
    /// </summary>
    public bool KeepsScopeSource =>
        State is VideoInputState.Running or VideoInputState.Buffering;
}
