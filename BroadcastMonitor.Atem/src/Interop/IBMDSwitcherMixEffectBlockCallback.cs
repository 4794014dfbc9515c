/*
 * Declares a COM-visible callback that native code calls with integer event types.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Atem.Interop;

[ComVisible(true)]
[Guid("5BC629A0-4271-4597-9E87-9B563F519238")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBMDSwitcherMixEffectBlockCallback
{
    /// <summary>
    /// With PreserveSig, the returned int goes back to the caller as the raw HRESULT.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Notify(int eventType);
}
