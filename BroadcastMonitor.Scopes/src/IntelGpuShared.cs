/*
 * Runs a segmentation model through a native OpenVINO bridge on an integrated GPU, sharing one
 * D3D11 buffer between a compute shader and the native session. The constructor creates the D3D11
 * device, the shared input buffer and the shader, then passes the device and buffer pointers to
 * the bridge's create call. Prepare letterboxes a BGRA frame into that buffer and blocks until the
 * GPU finishes. Infer then runs the session and returns its label map. The native entry points are
 * loaded once per process and are reused by every instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BroadcastMonitor.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using MapFlags = Vortice.Direct3D11.MapFlags;
using Feature = Vortice.Direct3D11.Feature;

namespace BroadcastMonitor.Scopes;

internal sealed class IntelGpuShared : IDisposable {
    internal const string Backend = "OpenVINO shared buffer";
    internal const string Method = "intel-shared-sapiens-v1";
    internal const string Responsive = "intel-shared-sapiens-responsive-v1";
    internal const string Cooperative = "intel-gpu-responsive-v1";
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private readonly ID3D11Buffer input;
    private readonly ID3D11Buffer constants;
    private readonly ID3D11UnorderedAccessView inputView;
    private readonly ID3D11ComputeShader shader;
    private readonly ID3D11Query completed;
    private readonly GpuTexturePool uploads;
    private readonly int[] geometry = new int[8];
    private nint session;
    private bool disposed;
    private readonly RunNative run;
    private readonly DestroyNative destroy;
    private readonly ErrorNative error;
    private static string Root => Path.Combine(AppContext.BaseDirectory, "OpenVINO");
    internal static string LibraryPath => Path.Combine(Root, "BroadcastMonitor.IntelGpu.dll");
    internal static bool Available => File.Exists(LibraryPath);
    internal long UploadedFrames { get; private set; }

    /// <summary>
    /// Returns false on any exception, including from the DXGI index lookup whose result is
    /// discarded, so an unknown id counts as not integrated.
    /// </summary>
    internal static bool IsIntegrated(string hardwareId) {
        try {
            ScopeGpuSelection.GetDxgiIndex(hardwareId);
            ScopeGpuSelection.CreateDevice(hardwareId, out var gpu, out var gpuContext);
            using (gpu) using (gpuContext) {
                var options = default(FeatureDataD3D11Options2);
                return gpu.CheckFeatureSupport(Feature.D3D11Options2, ref options) && options.UnifiedMemoryArchitecture;
            }
        } catch { return false; }
    }

    internal IntelGpuShared(string graph, InferenceDevice choice) {
        if (choice.Backend != Backend || choice.Method is not (Method or Responsive) || !choice.HardwareId.StartsWith("GPU:", StringComparison.Ordinal))
            throw new InvalidDataException("Unknown Intel shared-buffer method.");
        // Splitting into at most four parts keeps any later colons in the last part: "GPU:a:b:c:d"
        // yields "c:d", and "GPU:x" yields "x".
        string id = choice.HardwareId.Split(':', 4)[^1];
        ScopeGpuSelection.GetDxgiIndex(id);
        ScopeGpuSelection.CreateDevice(id, out device, out context);
        try {
            var options = default(FeatureDataD3D11Options2);
            if (!device.CheckFeatureSupport(Feature.D3D11Options2, ref options) || !options.UnifiedMemoryArchitecture)
                throw new InvalidOperationException("Shared-buffer methods require a confirmed integrated GPU.");
            // The structured buffer holds 768*1024*3 floats (9,437,184 bytes, stride 4), and the
            // Shared flag lets the bridge open it from the native pointer passed at creation.
            input = device.CreateBuffer(new((uint)(768L * 1024 * 3 * sizeof(float)), BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                ResourceUsage.Default, 0, ResourceOptionFlags.BufferStructured | ResourceOptionFlags.Shared, (uint)sizeof(float)));
            inputView = device.CreateUnorderedAccessView(input);
            // 32 bytes matches the eight-int geometry array that Prepare uploads.
            constants = device.CreateBuffer(new(32, BindFlags.ConstantBuffer));
            shader = device.CreateComputeShader(ScopeShaderPreparation.Get(Path.Combine(AppContext.BaseDirectory, "Shaders", "IntelImageInput.hlsl"), "Prepare", "cs_5_0").Span);
            completed = device.CreateQuery(new(QueryType.Event));
            uploads = new(device, false, false);
            var api = Api.Value; run = api.Run; destroy = api.Destroy; error = api.Error;
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "OpenVINO", choice.Method);
            Directory.CreateDirectory(cache);
            session = api.Create(graph, Path.Combine(Root, "openvino_intel_gpu_plugin.dll"), cache, device.NativePointer, input.NativePointer, choice.Method == Responsive ? 1 : 0);
            // The catch runs Dispose on a partly built object, which works because Dispose
            // null-checks each field and skips destroy while session is 0.
            if (session == 0) throw new InvalidOperationException(Marshal.PtrToStringUTF8(error()));
        } catch { Dispose(); throw; }
    }

    /// <summary>
    /// Factory passed to AcquireResource, and each call counts one upload.
    /// </summary>
    private GpuFrameTexture Uploaded(VideoFrame source) { UploadedFrames++; return uploads.Rent(source, context); }

    internal void Prepare(VideoFrame frame, int width, int height, int left, int top, CancellationToken token) {
        ObjectDisposedException.ThrowIf(session == 0, this);
        // Comparing width against 768 - left avoids overflow in left + width. With left 100, width
        // 668 passes and 669 throws.
        if (width <= 0 || height <= 0 || left < 0 || top < 0 || width > 768 - left || height > 1024 - top)
            throw new ArgumentOutOfRangeException(nameof(width), "Invalid Sapiens2 letterbox geometry.");
        token.ThrowIfCancellationRequested();
        using var forced = frame.Acquire(VideoPixelFormat.Bgra8);
        using var gpuLease = forced.AcquireResource<GpuFrameTexture>(new GpuFrameTexture.Key(device.NativePointer),
            (long)GpuFrameTexture.UploadRowBytes(forced) * GpuFrameTexture.UploadHeight(forced), Uploaded);
        var texture = gpuLease.Value;
        // Slots 6 and 7 are never written and stay zero.
        geometry[0] = forced.Width; geometry[1] = forced.Height; geometry[2] = width; geometry[3] = height;
        geometry[4] = left; geometry[5] = top;
        context.UpdateSubresource(geometry, constants, 0);
        context.CSSetShader(shader);
        context.CSSetConstantBuffer(0, constants);
        context.CSSetShaderResource(0, texture.View);
        context.CSSetUnorderedAccessView(0, inputView);
        context.Dispatch(48, 64, 1);
        // Unbinds the texture, buffer and shader so the pipeline holds no references once the
        // bridge reads the buffer.
        context.CSSetShaderResource(0, null);
        context.CSSetUnorderedAccessView(0, null);
        context.CSSetShader(null);
        context.End(completed);
        // Flush is needed because GetData below uses DoNotFlush. Unsubmitted work would leave the
        // event query unsignalled and the loop would spin until cancelled.
        context.Flush();
        var sample = OperationPerformanceCollector.Shared.Begin(new("Sapiens2 shared input handoff",
                "D3D11 to OpenVINO", width, height, "Float32") { Stage = PerformanceStage.InputPreparation });
        // Code 0 (S_OK) means the event has passed. Any other success code means pending, so the
        // loop polls every millisecond and honours cancellation.
        while (true) {
            var result = context.GetData(completed, nint.Zero, 0, AsyncGetDataFlags.DoNotFlush);
            result.CheckError();
            if (result.Code == 0) break;
            token.ThrowIfCancellationRequested();
            Thread.Sleep(1); }
        sample.Complete();
    }

    /// <summary>
    /// Lazy caches both the loaded API and any exception from loading, so a failed load fails every
    /// later construction in the process.
    /// </summary>
    private static readonly Lazy<NativeApi> Api = new(() => new());
    private sealed class NativeApi {
        internal readonly CreateNative Create;
        internal readonly RunNative Run;
        internal readonly DestroyNative Destroy;
        internal readonly ErrorNative Error;
        internal NativeApi() {
            // The dependencies are loaded from the OpenVINO folder before the bridge so that its
            // imports resolve there.
            foreach (var dependency in new[] { "tbb12.dll", "openvino.dll", "openvino_onnx_frontend.dll" })
                NativeLibrary.Load(Path.Combine(Root, dependency), typeof(IntelGpuShared).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies);
            IntPtr library = NativeLibrary.Load(LibraryPath, typeof(IntelGpuShared).Assembly,
                DllImportSearchPath.UseDllDirectoryForDependencies);
            // The bridge is rejected unless it reports ABI version 1.
            if (F<AbiNative>(library, "bm_intel_abi_version")() != 1) throw new InvalidDataException("Unknown Intel GPU bridge ABI.");
            Create = F<CreateNative>(library, "bm_intel_create");
            Run = F<RunNative>(library, "bm_intel_run");
            Destroy = F<DestroyNative>(library, "bm_intel_destroy");
            Error = F<ErrorNative>(library, "bm_intel_error");
        }
        internal static T F<T>(IntPtr library, string name) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int AbiNative();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate nint CreateNative(string graph, string plugin, string cache, nint device, nint input, int responsive);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RunNative(nint session, out nint labels);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DestroyNative(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ErrorNative();

    /// <summary>
    /// Runs the native session on the buffer filled by Prepare and wraps the returned pointer as
    /// 768*1024 ints without copying it. The uint cast rejects negatives too: -1 becomes
    /// 4294967295, which is at least 29.
    /// </summary>
    internal unsafe ReadOnlySpan<int> Infer(CancellationToken token) {
        ObjectDisposedException.ThrowIf(session == 0, this);
        token.ThrowIfCancellationRequested();
        if (run(session, out nint labels) != 0) throw new InvalidDataException(Marshal.PtrToStringUTF8(error()));
        token.ThrowIfCancellationRequested();
        var result = new ReadOnlySpan<int>((void*)labels, 768 * 1024);
        foreach (int label in result)
            if ((uint)label >= 29) throw new InvalidDataException("Intel GPU returned an invalid category.");
        return result;
    }

    /// <summary>
    /// Copies the shared buffer into a CPU-readable staging buffer and returns a managed copy of
    /// all its floats, unmapping even if the copy throws.
    /// </summary>
    internal unsafe float[] ReadPreparedForValidation() {
        ObjectDisposedException.ThrowIf(session == 0, this);
        using var staging = device.CreateBuffer(new((uint)(768 * 1024 * 3 * sizeof(float)), 0, ResourceUsage.Staging, CpuAccessFlags.Read));
        context.CopyResource(staging, input);
        var mapped = context.Map(staging, 0, MapMode.Read, MapFlags.None);
        try { var values = new ReadOnlySpan<float>((void*)mapped.DataPointer, 768 * 1024 * 3); return values.ToArray(); }
        finally { context.Unmap(staging, 0); }
    }

    /// <summary>
    /// The flag makes repeated calls no-ops. The native session is destroyed before the D3D11
    /// objects it was given are released.
    /// </summary>
    public void Dispose() {
        if (disposed) return; disposed = true;
        if (session != 0) { destroy(session); session = 0; }
        uploads?.Dispose();
        completed?.Dispose(); shader?.Dispose(); constants?.Dispose(); inputView?.Dispose(); input?.Dispose(); context?.Dispose(); device?.Dispose();
    }
}
