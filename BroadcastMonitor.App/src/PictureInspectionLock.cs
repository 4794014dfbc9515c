using System.Windows.Input;
namespace BroadcastMonitor.App;

// Two quick taps of the same key lock it, and a quick tap of the locked key releases it.
// Held keys, slow taps and a different key start over.
internal sealed partial class PictureInspectionLock
{
    /// <summary>
    /// A tap counts only if it is released within this many milliseconds of its press, and a second
    /// tap only if it is released within this many of the first tap's press.
    /// </summary>
    private const uint TapWindowMilliseconds = 1000;

    private int pressedAt;
    private int firstPressedAt;
    private Key pendingKey, firstTapKey;

    public Key LockedKey { get; private set; }

    public void Press(Key key, int timestamp, bool eligible)
    {
        // A new press while another key is still down, or a press of a different key, drops the
        // half-finished double tap. Pressing the same key again keeps it.
        if (!eligible || pendingKey != Key.None || firstTapKey != key) CancelTap();
        if (!eligible) return;
        pendingKey = key;
        pressedAt = timestamp;
    }

    public void Release(Key key, int timestamp)
    {
        if (key != pendingKey) return;
        pendingKey = Key.None;
        // A key held past the window counts as a hold, not a tap, so the sequence starts over.
        if (!WithinWindow(pressedAt, timestamp)) { CancelTap(); return; }
        if (key == LockedKey || (key == firstTapKey && WithinWindow(firstPressedAt, timestamp)))
        {
            // Tapping the locked key releases it. Otherwise the second quick tap locks it.
            LockedKey = key == LockedKey ? Key.None : key;
            CancelTap();
        }
        else
        {
            firstTapKey = key;
            firstPressedAt = pressedAt;
        }
    }

    public void CancelTap() { pendingKey = firstTapKey = Key.None; }
    public void Clear() { CancelTap(); LockedKey = Key.None; }
    /// <summary>
    /// The unsigned difference survives timestamp wraparound: start int.MaxValue-100 and end
    /// int.MinValue+100 give 201. An end before its start becomes a huge value and fails.
    /// </summary>
    private static bool WithinWindow(int start, int end) => unchecked((uint)(end - start)) <= TapWindowMilliseconds;
}
