/*
 * Runs a single update check and download through an IAppUpdateBackend and publishes the result as
 * properties, raising Changed on every state change. CheckAsync moves to Checking and then to
 * Downloading while progress arrives. It ends in Ready when a version was prepared, Idle when none
 * was, Unsupported for a non-installed app, or Failed on error. Stop cancels the shared token, and
 * any result or progress that arrives after it is ignored. ApplyAfterExit is allowed only in the
 * Ready state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal sealed class AppUpdateService
{
    private readonly IAppUpdateBackend backend;
    private readonly CancellationTokenSource cancellation;
    private bool stopped;

    public AppUpdateService(IAppUpdateBackend backend)
    {
        this.backend = backend;
        cancellation = new CancellationTokenSource();
    }

    public AppUpdateState State { get; private set; }

    public string? Version { get; private set; }

    public string InstalledVersion => backend.CurrentVersion;

    public string? NotesMarkdown { get; private set; }

    public string? Error { get; private set; }

    public int Progress { get; private set; }

    public bool IsBusy => State is AppUpdateState.Checking or AppUpdateState.Downloading;

    public event Action? Changed;

    public async Task CheckAsync()
    {
        // A ready update is not prepared again, and overlapping checks are refused.
        if (stopped || IsBusy || State == AppUpdateState.Ready)
            return;
        Error = null;
        NotesMarkdown = null;
        SetState(AppUpdateState.Checking);
        try
        {
            if (!backend.IsInstalled)
            {
                SetState(AppUpdateState.Unsupported);
                return;
            }
            // Progress<T> posts callbacks to the context it was created on. Reports after the
            // check ends are dropped. The first report turns Checking into Downloading. Values are
            // clamped, so 130 becomes 100.
            IProgress<int> progress = new Progress<int>(value =>
            {
                if (stopped || !IsBusy)
                    return;
                Progress = Math.Clamp(value, 0, 100);
                SetState(AppUpdateState.Downloading);
            });
            // The backend work runs off the calling thread; a null version means no update is
            // available.
            string? version = await Task.Run(() => backend.PrepareAsync(value => progress.Report(value), cancellation.Token));
            if (stopped)
                return;
            Version = version;
            NotesMarkdown = version == null ? null : backend.NotesMarkdown;
            SetState(version == null ? AppUpdateState.Idle : AppUpdateState.Ready);
        }
        catch (OperationCanceledException) when (stopped)
        {
        }
        catch (Exception exception)
        {
            // A cancellation caused by Stop is swallowed by the filter above; any other
            // cancellation lands here and is reported as Failed unless the service was stopped
            // meanwhile.
            if (stopped)
                return;
            DiagnosticLog.Write("Updates", "Update check/download failed", exception, null);
            Error = exception.Message;
            SetState(AppUpdateState.Failed);
        }
    }

    public void Stop()
    {
        stopped = true;
        cancellation.Cancel();
    }

    public void ApplyAfterExit()
    {
        if (State != AppUpdateState.Ready)
            throw new InvalidOperationException("No update is ready.");
        backend.ApplyAfterExit();
    }

    private void SetState(AppUpdateState state)
    {
        State = state;
        // Progress reports set Downloading repeatedly, so listeners see Changed once per report.
        Changed?.Invoke();
    }
}
