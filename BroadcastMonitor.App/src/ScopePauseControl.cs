using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>The pane's pause toggle; it remembers the modifier keys held when it was clicked.</summary>
internal sealed class ScopePauseButton : ToggleButton
{
    internal ModifierKeys ClickModifiers { get; private set; }

    protected override void OnClick()
    {
        ClickModifiers = Keyboard.Modifiers;
        base.OnClick();
    }
}

/// <summary>
/// Pause state of one pane. A local pause holds the pane's display on its last image; Alt+click
/// pauses or resumes the primary file's playback instead. The button shows only while the pane
/// has a picture source that can be held.
/// </summary>
internal sealed class ScopePauseControl : IDisposable
{
    private ScopePauseButton? button;
    private IVideoPlayback? playback;
    private bool sharedPause;
    private IReadOnlyList<SharedFrameSource?> sources = [];
    private IScopeSelectionPause? selectionPause;

    internal bool LocalPaused { get; private set; }

    /// <summary>Paused locally, or a source holds a frozen analysis selection.</summary>
    internal bool IsPaused => LocalPaused || sources.Any(source => source?.IsAnalysisPaused == true);

    /// <summary>Paused, or held by the view's paused selection.</summary>
    private bool Held => IsPaused || selectionPause?.SelectionPaused == true;

    internal event Action? Changed;

    internal void Attach(ScopePauseButton target)
    {
        button = target;
        Refresh();
    }

    internal void SetLocalPaused(bool paused)
    {
        if (LocalPaused == paused) return;
        LocalPaused = paused;
        Refresh();
        Changed?.Invoke();
    }

    internal void UserToggle(bool sourcePlayback)
    {
        if (sourcePlayback && playback is not null)
        {
            PlaybackCommands.Execute(playback, PlaybackCommand.Toggle);
            Refresh();
            return;
        }
        if (!Held) { SetLocalPaused(true); return; }
        // A held pane resumes: the local pause, a source's frozen analysis selection (whose owner
        // releases its own side when the selection changes) and the view's paused selection.
        SetLocalPaused(false);
        foreach (var source in sources)
            if (source?.IsAnalysisPaused == true) source.SetAnalysisSnapshot(null);
        selectionPause?.ResumeSelection();
        Refresh();
    }

    internal void SetSelectionPause(IScopeSelectionPause? view)
    {
        if (selectionPause is not null) selectionPause.SelectionPauseChanged -= HoldChanged;
        selectionPause = view;
        if (view is not null) view.SelectionPauseChanged += HoldChanged;
        Refresh();
    }

    internal void SetSourceActions(IVideoPlayback? sourcePlayback, bool sharedSource)
    {
        playback = sourcePlayback;
        sharedPause = sharedSource;
        Refresh();
    }

    internal void SetSources(IReadOnlyList<SharedFrameSource?> current)
    {
        foreach (var source in sources)
            if (source is not null) source.AnalysisSelectionChanged -= HoldChanged;
        sources = current;
        foreach (var source in sources)
            if (source is not null) source.AnalysisSelectionChanged += HoldChanged;
        Refresh();
    }

    private void HoldChanged()
    {
        // Selections change on the thread that publishes them.
        if (button?.Dispatcher is not { } dispatcher) return;
        if (dispatcher.CheckAccess()) Refresh();
        else if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(new Action(Refresh));
    }

    internal void RefreshPlayback() => Refresh();

    private void Refresh()
    {
        if (button is null) return;
        button.Visibility = sources.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        bool held = Held;
        button.IsEnabled = held || sources.Any(source => source is not null);
        button.IsChecked = held;
        button.Content = held ? "▶" : "❚❚";
        button.ToolTip = (held ? "Resume live scope (Ctrl+Space)" : "Pause scope (Ctrl+Space)") +
            (sharedPause ? " · Shift+click: all scopes of this source" : "") +
            (playback is null ? "" : playback.PlaybackState.IsPlaying ? " · Alt+click: pause the file" : " · Alt+click: play the file");
    }

    public void Dispose()
    {
        Changed = null;
        button = null;
        playback = null;
        SetSources([]);
        SetSelectionPause(null);
    }
}
