using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Runs a user-installed Auto-Select model for the experiment that owns it: its own ONNX session,
/// loaded and warmed up by StartAsync off the UI thread, which is also how an import is verified.
/// </summary>
internal sealed class AutoSelectWorker : IAutoSelectInference
{
    private readonly AutoSelectExperiment session;

    private AutoSelectWorker(AutoSelectExperiment session) => this.session = session;

    internal static Task<AutoSelectWorker> StartAsync(AutoSelectModelProfile profile, string model, CancellationToken cancellation) =>
        Task.Run(() => new AutoSelectWorker(new AutoSelectExperiment(profile, model)), cancellation);

    /// <summary>The owner's prepared input is copied into this session's tensor and classified there.</summary>
    public PictureExposedSkin.Regions Run(Memory<float> input, (int, int, int, int) projection, bool margin, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        input.CopyTo(session.PreparedInput);
        return session.ClassifyPrepared(projection, margin);
    }

    public void Dispose() => session.Dispose();
}
