/*
 * Wraps a native COM iterator that yields one mix effect block per Next call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Atem.Interop;

[ComImport]
[Guid("EA8D1E06-4A59-47EF-AF68-C7F074A35FE9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBMDSwitcherMixEffectBlockIterator
{
    /// <summary>
    /// PreserveSig makes Next return the raw HRESULT instead of throwing on failure codes.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Next(out IBMDSwitcherMixEffectBlock mixEffectBlock);
}
