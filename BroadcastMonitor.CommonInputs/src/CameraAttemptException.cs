namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// One failed camera start with one capture method; the message names the method and how far the
/// start got, so joined messages tell the attempts apart.
/// </summary>
internal sealed class CameraAttemptException(CameraCaptureMethod method, CameraFailureStage stage, string message, Exception? inner)
    : InvalidOperationException($"{CameraCaptureSettings.Name(method)} {Describe(stage)}: {message}", inner)
{
    internal CameraCaptureMethod Method => method;
    internal CameraFailureStage Stage => stage;

    private static string Describe(CameraFailureStage stage) => stage switch
    {
        CameraFailureStage.Open => "could not open the camera",
        CameraFailureStage.Format => "could not set the format",
        _ => "delivered no usable frames"
    };
}
