// Stand-in for Vortice.Wpf's DrawingSurfaceEventArgs (the package is not served): the device and
// context a drawing surface hands to its load, unload and draw handlers.
using Vortice.Direct3D11;

namespace Vortice.Wpf;

public class DrawingSurfaceEventArgs : EventArgs
{
    public DrawingSurfaceEventArgs(ID3D11Device1 device, ID3D11DeviceContext1 context)
    {
        Device = device;
        Context = context;
    }

    public ID3D11Device1 Device { get; }
    public ID3D11DeviceContext1 Context { get; }
}
