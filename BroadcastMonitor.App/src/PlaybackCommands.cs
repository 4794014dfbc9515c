/*
 * Turns key presses and window messages into playback commands and runs them on an IVideoPlayback.
 * The controller listens to PreviewKeyDown and, while its host is loaded, hooks the host window's
 * messages. Both paths map input through FromKey or FromAppCommand and call Execute, whose true
 * result marks the input handled. Focus and the current playback are re-read through delegates on
 * every event.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using BroadcastMonitor.Core;
namespace BroadcastMonitor.App;

// Media keys, playback shortcuts and Windows' application commands map to playback actions;
// Back and Forward seek by five seconds.
internal static class PlaybackCommands
{
    /// <summary>
    /// Each shortcut needs exactly its modifiers, so Ctrl+Shift+P, or Ctrl held with a media key,
    /// gives None.
    /// </summary>
    internal static PlaybackCommand FromKey(Key key, ModifierKeys modifiers) => key switch
    {
        Key.P when modifiers == ModifierKeys.Control => PlaybackCommand.Toggle,
        Key.Left when modifiers == ModifierKeys.Alt => PlaybackCommand.Back,
        Key.Right when modifiers == ModifierKeys.Alt => PlaybackCommand.Forward,
        Key.MediaPreviousTrack when modifiers == ModifierKeys.None => PlaybackCommand.Back,
        Key.MediaNextTrack when modifiers == ModifierKeys.None => PlaybackCommand.Forward,
        Key.MediaPlayPause when modifiers == ModifierKeys.None => PlaybackCommand.Toggle,
        Key.MediaStop when modifiers == ModifierKeys.None => PlaybackCommand.Stop,
        _ => PlaybackCommand.None
    };

    /// <summary>
    /// Bits 16 to 27 of lParam select the command: lParam 0x000E0000 shifts to 14 and maps to
    /// Toggle, and unlisted values give None.
    /// </summary>
    internal static PlaybackCommand FromAppCommand(nint lParam) => (lParam.ToInt64() >> 16 & 0xFFF) switch
    {
        11 => PlaybackCommand.Forward,
        12 => PlaybackCommand.Back,
        13 => PlaybackCommand.Stop,
        14 => PlaybackCommand.Toggle,
        46 => PlaybackCommand.Play,
        47 => PlaybackCommand.Pause,
        49 => PlaybackCommand.Forward,
        50 => PlaybackCommand.Back,
        _ => PlaybackCommand.None
    };

    internal static bool Execute(IVideoPlayback? playback, PlaybackCommand command, bool repeat = false)
    {
        if (playback is null || command == PlaybackCommand.None) return false;
        // Repeats are consumed without acting again, except Back/Forward, which keep seeking.
        if (repeat && command is not (PlaybackCommand.Back or PlaybackCommand.Forward)) return true;
        var state = playback.PlaybackState;
        switch (command)
        {
            case PlaybackCommand.Toggle: if (state.IsPlaying) playback.Pause(); else playback.Play(); break;
            case PlaybackCommand.Play: playback.Play(); break;
            case PlaybackCommand.Pause: playback.Pause(); break;
            case PlaybackCommand.Stop: playback.StopPlayback(); break;
            case PlaybackCommand.Back or PlaybackCommand.Forward:
                var seconds = state.Position.TotalSeconds + (command == PlaybackCommand.Back ? -5 : 5);
                // From 3 s, Back gives -2 and seeks to 0. Max(0, …) keeps the upper bound
                // non-negative, because Math.Clamp throws when its minimum exceeds its maximum, as
                // a negative duration would cause.
                playback.Seek(TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, state.Duration.TotalSeconds))));
                break;
        }
        return true;
    }
}

// Routes playback keys and application-command messages to the current playback while the host
// reports focus.
internal sealed class PlaybackShortcutController
{
    private readonly FrameworkElement host;
    private readonly Func<IVideoPlayback?> playback;
    private readonly Func<bool> focused;
    private HwndSource? source;

    internal PlaybackShortcutController(FrameworkElement host, Func<IVideoPlayback?> playback, Func<bool> focused)
    {
        (this.host, this.playback, this.focused) = (host, playback, focused);
        host.PreviewKeyDown += KeyDown;
        host.Loaded += (_, _) => Attach();
        host.Unloaded += (_, _) => Detach();
        // Loaded has already been raised for a host that is loaded, so the hook is attached now.
        if (host.IsLoaded) Attach();
    }

    /// <summary>
    /// Detaching first keeps a repeated Loaded event from registering the hook twice.
    /// </summary>
    private void Attach() { Detach(); source = PresentationSource.FromVisual(host) as HwndSource; source?.AddHook(WindowMessage); }
    private void Detach() { source?.RemoveHook(WindowMessage); source = null; }

    private void KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || !focused()) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+Left
        // and Alt+Right only match through SystemKey.
        e.Handled = PlaybackCommands.Execute(playback(), PlaybackCommands.FromKey(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers), e.IsRepeat);
    }

    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (!handled && message == 0x0319 && focused() && PlaybackCommands.Execute(playback(), PlaybackCommands.FromAppCommand(lParam)))
        {
            // Returning 1 with handled set consumes the message; every other case returns 0 and
            // leaves handled unchanged.
            handled = true;
            return 1;
        }
        return 0;
    }
}
