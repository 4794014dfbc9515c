// Stand-in for Vortice.Wpf's D3D11ImageSource (the package is not served). The real one presents a
// shared Direct3D 11 texture through a Direct3D 9Ex surface; that renderer is not rebuilt here. This
// one publishes no back buffer for the texture it is given: the image stays empty.
using System.Windows;
using System.Windows.Interop;
using Vortice.Direct3D11;

namespace Vortice.Wpf;

public class D3D11ImageSource : D3DImage, IDisposable
{
    public D3D11ImageSource(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
    }

    // Called by reflection from BroadcastMonitor.Scopes' PhysicalDrawingSurface, as on the real package.
    private void SetRenderTargetDX10(ID3D11Texture2D? target)
    {
        if (target is null && TryLock(new Duration(TimeSpan.Zero)))
        {
            SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
            Unlock();
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
