/*
 * Holds a texture shared through a keyed mutex, so a rendered scope frame can be handed to another
 * device without a CPU copy. The owner creates it with one reference. TryCopy fills it only while
 * no other holder exists, and does so without waiting. Consumers take extra references with
 * Acquire and drop them with Dispose; the last Dispose frees the mutex and texture.
 */
using BroadcastMonitor.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Wpf;
using Device = Vortice.Direct3D11.ID3D11Device;
using DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;
using DxgiDevice = Vortice.DXGI.IDXGIDevice;

namespace BroadcastMonitor.Scopes;

public sealed partial class GpuScopeFrame : IDisposable
{
    private readonly ID3D11Texture2D texture; private readonly IDXGIKeyedMutex mutex;
    private bool initialized;
    internal nint SharedHandle { get; }
    public int Width { get; }
    public int Height { get; }
    public ScopeAlphaMode AlphaMode { get; private set; }

    internal GpuScopeFrame(Device device, Texture2DDescription description)
    {
        references = 1;
        // The caller supplies size and format, while usage, binding and sharing flags are forced
        // here.
        description.Usage = ResourceUsage.Default;
        description.CPUAccessFlags = CpuAccessFlags.None;
        description.BindFlags = BindFlags.ShaderResource;
        description.MiscFlags = ResourceOptionFlags.SharedKeyedMutex;
        texture = device.CreateTexture2D(description);
        try
        {
            mutex = texture.QueryInterface<IDXGIKeyedMutex>();
            using var resource = texture.QueryInterface<IDXGIResource>();
            SharedHandle = resource.SharedHandle;
            Width = (int)description.Width; Height = (int)description.Height;
        }
        catch { mutex?.Dispose(); texture.Dispose(); throw; }
    }

    private int references;
    /// <summary>
    /// This is true only while the owner holds the sole reference, so nothing reads the texture
    /// during a copy.
    /// </summary>
    internal bool Available => Volatile.Read(in references) == 1;
    internal bool TryCopy(DeviceContext context, ID3D11Texture2D source,
        ScopeAlphaMode alphaMode = ScopeAlphaMode.Opaque)
    {
        if (!Available) return false; // Never block live streaming on a busy WPF texture.
        // The first copy acquires key 0, the key a new keyed-mutex texture starts with. Later
        // copies use key 1, which each copy releases to, and a zero timeout means a busy mutex
        // never stalls the caller.
        var acquired = AcquireMutex(mutex, initialized ? 1ul : 0ul, 0);
        if (acquired.Code == 258) return false;
        if (acquired.Code == 128)
            throw new InvalidOperationException("Abandoned output texture mutex.");
        // Any other failing code throws here.
        acquired.CheckError();
        try { context.CopyResource(texture, source); }
        finally { mutex.ReleaseSync(1); }
        initialized = true;
        AlphaMode = alphaMode;
        return true;
    }

    public GpuScopeFrame Acquire()
    {
        for (;;)
        {
            var count = Volatile.Read(in references);
            ObjectDisposedException.ThrowIf(count == 0, this);
            // A compare-and-swap loop adds a reference unless another thread changed the count
            // first, and it never revives a frame whose count has reached zero.
            if (Interlocked.CompareExchange(ref references, count + 1, count) == count) return this;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Decrement(ref references) != 0) return;
        mutex.Dispose(); texture.Dispose();
    }
    /// <summary>
    /// IDXGIKeyedMutex::AcquireSync with its HRESULT returned, not thrown: WAIT_TIMEOUT (258) and
    /// WAIT_ABANDONED (128) are success codes that the wrapper's AcquireSync cannot report.
    /// AcquireSync is slot 8 of the interface's vtable (IUnknown 0–2, IDXGIObject 3–6,
    /// IDXGIDeviceSubObject 7).
    /// </summary>
    internal static unsafe SharpGen.Runtime.Result AcquireMutex(IDXGIKeyedMutex mutex, ulong key, uint milliseconds)
    {
        // A COM object's first field points to its vtable, so slot 8 can be called directly with
        // the raw pointer.
        var vtable = *(void***)mutex.NativePointer;
        return new SharpGen.Runtime.Result(((delegate* unmanaged[Stdcall]<nint, ulong, uint, int>)vtable[8])(mutex.NativePointer, key, milliseconds));
    }
}
