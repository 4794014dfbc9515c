/*
 * Forwards notifications from the switcher, its inputs, aux outputs and mix-effect blocks to one
 * delegate as a bool flag. Stop detaches the delegate so later notifications are dropped.
 */
namespace BroadcastMonitor.Atem;

using System.Runtime.InteropServices;
using BroadcastMonitor.Atem.Interop;

[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class AtemCallback :
    IBMDSwitcherCallback,
    IBMDSwitcherInputCallback,
    IBMDSwitcherInputAuxCallback,
    IBMDSwitcherMixEffectBlockCallback
{
    /// <summary>
    /// Nulled atomically by Stop and read with Volatile.Read, so a notification racing with Stop
    /// either calls the delegate or skips it.
    /// </summary>
    Action<bool>? changed;

    internal AtemCallback(Action<bool> changed)
    {
        this.changed = changed;
    }

    internal void Stop()
    {
        _ = Interlocked.Exchange(ref changed, null);
    }

    public int Notify(int eventType)
    {
        // Three event codes are filtered out and every other code reports a change with false; 0
        // is returned either way.
        if (eventType is not (0x74737043 or 0x74667243 or 0x66667243))
            Volatile.Read(ref changed)?.Invoke(false);
        return 0;
    }

    public int Notify(int eventType, int coreVideoMode)
    {
        switch (eventType)
        {
            case 0x73657463:
                break;
            case 0x74636C63:
                break;
            default:
                // Two codes are ignored, and only one specific code passes true.
                Volatile.Read(ref changed)?.Invoke(eventType == 0x73656469);
                break;
        }
        return 0;
    }
}
