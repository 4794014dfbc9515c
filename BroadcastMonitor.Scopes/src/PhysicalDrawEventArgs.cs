/*
 * Carries the Direct3D 11 device and context of one draw callback to the base drawing-surface
 * event args, along with the surface being drawn and whether its render target was just recreated.
 */
using Vortice.Direct3D11;
using Vortice.Wpf;

namespace BroadcastMonitor.Scopes;

internal sealed class PhysicalDrawEventArgs : DrawingSurfaceEventArgs
{
    public PhysicalDrawEventArgs(
        PhysicalDrawingSurface surface,
        ID3D11Device1 device,
        ID3D11DeviceContext1 context,
        bool targetRecreated)
        : base(device, context)
    {
        Surface = surface;
        TargetRecreated = targetRecreated;
    }

    internal PhysicalDrawingSurface Surface { get; }
    internal bool TargetRecreated { get; }
}
