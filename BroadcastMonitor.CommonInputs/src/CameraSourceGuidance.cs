/*
 * Recognises capture sources whose names suggest a particular vendor's hardware. It turns capture
 * errors into exceptions whose messages add the requested format and retry advice.
 */
namespace BroadcastMonitor.CommonInputs;

internal static class CameraSourceGuidance
{
    internal const string BlackmagicHelp = "This appears to be a Blackmagic device opened as a webcam. For DeckLink or UltraStudio, select its native Blackmagic source under Capture devices, then choose Automatic signal detection. Windows camera methods and formats may differ from the card's native input modes. An automatic camera format does not detect the incoming signal. Native Blackmagic capture requires Desktop Video 14.4 or newer. If the native source is missing, check the installed version, update Desktop Video if needed, and use Rescan inputs.";
    private const string BlackmagicFailure = " This appears to be a Blackmagic device opened as a webcam. Select its native Blackmagic source under Capture devices and choose Automatic signal detection. Native capture requires Desktop Video 14.4 or newer; check the installed version, update if needed, and use Rescan inputs.";

    internal static bool IsLikelyBlackmagic(string? sourceName)
    {
        // Keeps only the text before " · Audio:", so a paired audio name cannot match: "USB
        // Capture · Audio: BMD Line" becomes "USB Capture" and returns false, and null also
        // returns false.
        var sourceNameText = (sourceName ?? "").Split(" · Audio:", StringSplitOptions.None)[0];
        // The three longer names match anywhere in the text, but BMD must be a whole token after
        // splitting on spaces, middle dots, hyphens, underscores and parentheses, so "Cam (BMD)"
        // matches and "BMDX" does not.
        return sourceNameText.Contains("Blackmagic", StringComparison.OrdinalIgnoreCase) || sourceNameText.Contains("DeckLink", StringComparison.OrdinalIgnoreCase)
            || sourceNameText.Contains("UltraStudio", StringComparison.OrdinalIgnoreCase) || sourceNameText.Split([' ', '·', '-', '_', '(', ')'], StringSplitOptions.RemoveEmptyEntries).Contains("BMD", StringComparer.OrdinalIgnoreCase);
    }

    internal static Exception DescribeFailure(string? sourceName, Exception error, CameraCaptureRequest? request = null)
    {
        var requestText = request is null ? "" : $" Requested capture: {(request.Width == 0 || request.UseDriverDefault ? "driver default (no format requested)" : request.DisplayName)}.";
        var advice = " In Source configuration, try Driver default or another listed pixel format, resolution or frame rate. Close other applications using this device, then press Apply to retry. If formats are missing, check the device manufacturer's capture settings and driver, then use Rescan inputs.";
        // The message runs: original error, requested capture, vendor hint, then advice, and each
        // added piece begins with a space. The original exception is kept as the inner exception.
        return new InvalidOperationException(error.Message + requestText + (IsLikelyBlackmagic(sourceName) ? BlackmagicFailure : "") + advice, error);
    }
}
