/*
 * Shuts the pane down and switches its primary video input, with routeVersion shared between the
 * two to coordinate them. DisposeAsync unhooks event handlers, bumps every route version counter
 * so any in-flight switch treats its result as stale, and detaches sources from the view. It then
 * disposes the view and each route, gathering failures into one AggregateException. The selection
 * handler releases the old route and acquires the next one from sessions. After each await it
 * checks disposal and the captured version, so only the newest switch installs a route or updates
 * the status.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using BroadcastMonitor.Aja;
using BroadcastMonitor.Atem;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Segmentation;
using BroadcastMonitor.Transport;
using Microsoft.Win32;
using NAudio.Wave;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BroadcastMonitor.App;

public partial class ScopePane
{
    public async ValueTask DisposeAsync()
    {
        shotReview?.Dispose();
        // Lines above this check run on every call; everything below runs only once, because
        // disposed is set further down.
        if (disposed) return;
        EndResizePreviews();
        EndResizePreview();
        if (ffmpegPreferenceChanged is not null) FfmpegSetupWindow.ExecutableApplied -= ffmpegPreferenceChanged;
        infoWindow?.Close();
        DisposeCompliance();
        paneTallyBorder?.Dispose();
        outputSourcePresenter?.Dispose();
        OptionsPopup.IsOpen = false;
        settingsToolbar?.Dispose();
        if (view is IScopeResumeRequest resumeRequest) resumeRequest.ResumeLiveRequested -= ResumeLiveScope;
        pauseControl?.Dispose();
        scopeTransport.Close();
        // Set before any await, so an input switch resuming after its own await sees it and
        // disposes the route it just acquired instead of installing it.
        disposed = true;
        powerRequest.Dispose();
        formatTimer.Stop();
        // A pending InputSelector_SelectionChanged captured the old value; the mismatch makes it
        // return or discard its acquired route.
        Interlocked.Increment(ref routeVersion);
        SetViewSource(null);
        if (view is IOptionalVideoSourceScope optionalSource) optionalSource.SourceRequirementChanged -= SourceRequirement_Changed;
        Interlocked.Increment(ref secondRouteVersion);
        Interlocked.Increment(ref audioRouteVersion);
        if (view is ISeparateAudioScope separateAudio)
        {
            separateAudio.AudioSelectorVisibilityChanged -= UpdateAudioSelectorVisibility;
            separateAudio.SetAudioSource(null);
        }
        // Each route is moved to a local and its field nulled before awaiting, so nothing else can
        // reach a route while it is being disposed.
        var oldAudioRoute = audioRoute;
        audioRoute = null;
        if (oldAudioRoute is not null) oldAudioRoute.StatusChanged -= AudioRoute_StatusChanged;
        if (view is IComparisonScope comparison) comparison.SetSecondSource(null);
        var oldRoute = route;
        var oldSecondRoute = secondRoute;
        route = secondRoute = null;
        var oldIndependentCameraRoute = independentCameraRoute;
        independentCameraRoute = null;
        if (oldRoute is not null) oldRoute.StatusChanged -= Route_StatusChanged;
        if (oldSecondRoute is not null) oldSecondRoute.StatusChanged -= SecondRoute_StatusChanged;

        // Each release has its own try, so one failure does not skip the rest. Order is view,
        // audio, second, primary, then independent camera route.
        var errors = new List<Exception>();
        try { if (view is IAsyncDisposable asyncView) await asyncView.DisposeAsync(); else (view as IDisposable)?.Dispose(); }
        catch (Exception exception) { errors.Add(exception); }
        try { if (oldAudioRoute is not null) await oldAudioRoute.DisposeAsync(); } catch (Exception exception) { errors.Add(exception); }
        try { if (oldSecondRoute is not null) await oldSecondRoute.DisposeAsync(); } catch (Exception exception) { errors.Add(exception); }
        try { if (oldRoute is not null) await oldRoute.DisposeAsync(); } catch (Exception exception) { errors.Add(exception); }
        try { if (oldIndependentCameraRoute is not null) await oldIndependentCameraRoute.DisposeAsync(); } catch (Exception exception) { errors.Add(exception); }
        if (errors.Count != 0) throw new AggregateException("Could not release scope inputs.", errors);
    }

    private async void InputSelector_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes raised while refreshingInputs is set, or after disposal, are ignored.
        if (refreshingInputs || disposed) return;
        // Each Handle call gets first chance at the entry; when one returns true, the change was a
        // command and nothing else runs.
        if (HandleNetworkSourceCommand(InputSelector, e, false)) return;
        if (HandleSonyCommand(InputSelector, e, false)) return;
        if (HandleCroppedCommand(InputSelector, e, false)) return;
        if (!ValidateSelection(InputSelector, e)) return;
        // A null sender marks a direct call rather than a control event, so observation and
        // SourceUsed only follow control-raised changes.
        if (sender is not null) ObserveZenvarexSelection("video", InputSelector.SelectedItem as VideoInputDescriptor);
        if (!restoringConfiguration && sender is not null && InputSelector.SelectedItem is VideoInputDescriptor usedInput)
            SourceUsed?.Invoke(usedInput);
        var programmatic = selectingInput;
        var userSelected = sender is not null && !restoringConfiguration && !programmatic;
        EndExampleListening(InputSelector.SelectedItem as VideoInputDescriptor);
        // Attached audio is picked on a control-raised change outside restore, or whenever no
        // preferred audio input exists, unless preservingZenvarexSelection is set.
        if (!preservingZenvarexSelection && HasSeparateAudio && (sender is not null && !restoringConfiguration || preferredAudioInputId is null))
            SelectAttachedAudio();
        if (!programmatic && !disposed && (Keyboard.Modifiers & ModifierKeys.Shift) != 0 &&
            InputSelector.SelectedItem is VideoInputDescriptor allInput)
            SelectInputForAllRequested?.Invoke(this, allInput.Id);

        // Captured version is compared after every await; any later selection or disposal
        // increments routeVersion and makes this call stale.
        var version = Interlocked.Increment(ref routeVersion);
        var input = InputSelector.SelectedItem as VideoInputDescriptor;
        primaryPendingInputId = input?.Id;
        // Only non-programmatic selections update the remembered preference.
        if (!programmatic && input is not null) preferredInputId = input.Id;
        primaryConnecting = input is not null;
        primaryRouteFaulted = false;
        scopeTransport.CloseFor(InputSelector);
        var previousRoute = route;
        route = null;
        // The view is detached and status events unhooked before the old route is released, so it
        // cannot update this pane while closing.
        SetViewSource(null);
        if (previousRoute is not null) previousRoute.StatusChanged -= Route_StatusChanged;
        FormatText.Text = "";
        try
        {
            await InputRouteSwitch.ReleaseAsync(previousRoute);
            // Views that need no video source get a label and no route: ModuleId "tone-generator"
            // gives "AUDIO GENERATOR", any other module here "WALL CLOCK".
            if (view is IOptionalVideoSourceScope optionalSource && !optionalSource.RequiresVideoSource)
            {
                PaneStatus.Text = ModuleId is "tone-generator" or "text-to-speech" ? "AUDIO GENERATOR" : "WALL CLOCK";
                return;
            }
            if (disposed || version != routeVersion || input is null) return;
            PaneStatus.Text = "Connecting…";
            var nextRoute = await sessions.AcquireAsync(input, CancellationToken.None);
            // A newer selection or disposal arrived during acquisition; no field owns nextRoute,
            // so it must be disposed here.
            if (disposed || version != routeVersion)
            {
                await nextRoute.DisposeAsync();
                return;
            }
            route = nextRoute;
            SetViewSource(nextRoute);
            BeginExampleListening(input, userSelected);
            routeLabel = input.ProviderId switch
            {
                "test" => "GENERATED SIGNAL",
                "tone-generator" => "TONE GENERATOR",
                _ => "LIVE INPUT"
            };
            // Subscribing after installation and then calling ShowStatus with the current status
            // covers the state present before the handler was attached.
            nextRoute.StatusChanged += Route_StatusChanged;
            ShowStatus(nextRoute.Status);
            UpdateFormatReadout();
        }
        catch (Exception ex)
        {
            // Failures of a stale switch are dropped so they do not overwrite the status of the
            // newer one.
            if (disposed || version != routeVersion) return;
            primaryRouteFaulted = true;
            PaneStatus.Text = "Could not switch input: " + ex.Message;
            FormatText.Text = "OFFLINE";
        }
        finally
        {
            // Only the current switch clears these flags; a stale one would otherwise mark a
            // newer, still-connecting switch as finished.
            if (version == routeVersion)
            {
                primaryConnecting = false;
                primaryPendingInputId = null;
            }
        }
    }
}
