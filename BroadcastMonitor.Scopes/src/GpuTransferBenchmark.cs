/*
 * Times full-frame CPU-to-GPU uploads and GPU-to-CPU readbacks of a BGRA texture at 1920x1080 and
 * 3840x2160 on the chosen adapter. The public MeasureAsync creates one device and context and runs
 * the per-size measurement for each resolution in turn on them. Each attempt uploads a buffer into
 * a shader-resource texture, copies it into a CPU-readable staging texture, maps it back, and
 * checks that three marker bytes came back unchanged. GPU durations come from GpuScopeTimer
 * queries that CompletionAsync polls, and CPU durations come from Stopwatch. The kept samples are
 * reduced to median and 95th-percentile figures.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace BroadcastMonitor.Scopes;

internal sealed record GpuVectorLayoutSettings(
    VectorscopeLayoutTransform Transform,
    ReadOnlyMemory<uint> Palette);

internal sealed record GpuTransferTiming(
    double MedianGpuMs,
    double P95GpuMs,
    double MedianCpuMs,
    double P95CpuMs);

internal sealed record GpuTransferMetrics(
    int Width,
    int Height,
    long Bytes,
    int Samples,
    GpuTransferTiming Upload,
    GpuTransferTiming Readback);

internal static class GpuTransferBenchmark
{
    /// <summary>
    /// Number of kept samples per resolution. The warmup attempts run first and are discarded, so
    /// each size performs 12 round trips.
    /// </summary>
    internal const int Samples = 10;
    private const int Warmups = 2;

    internal static async Task<GpuTransferMetrics[]> MeasureAsync(
        string adapter,
        CancellationToken token)
    {
        ScopeGpuSelection.CreateDevice(adapter, out ID3D11Device? device, out ID3D11DeviceContext? context);
        using (device)
        using (context)
        {
            var results = new List<GpuTransferMetrics>();
            foreach ((int width, int height) in new[] { (1920, 1080), (3840, 2160) })
                results.Add(await MeasureAsync(device, context, width, height, token));
            return results.ToArray();
        }
    }

    private static async Task<GpuTransferMetrics> MeasureAsync(
        ID3D11Device device,
        ID3D11DeviceContext context,
        int width,
        int height,
        CancellationToken token)
    {
        // Each B8G8R8A8 pixel takes four bytes, so at 1920x1080 a row is 7680 bytes and the frame
        // is 8,294,400 bytes. Checked arithmetic throws on overflow instead of wrapping.
        int row = checked(width * 4);
        int bytes = checked(row * height);
        var source = new byte[bytes];
        var readback = new byte[bytes];
        // Only these start, middle and end bytes are compared after readback, so a missing or
        // misplaced copy is caught without scanning the whole frame.
        source[0] = 0xa5;
        source[bytes / 2] = 0x5a;
        source[^1] = 0xc3;

        using ID3D11Texture2D texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BindFlags = BindFlags.ShaderResource,
        });
        // The staging texture reuses the source's size and format so that CopyResource accepts the
        // pair. It drops all bindings and allows CPU reads so that it can be mapped.
        Texture2DDescription stagingDescription = texture.Description;
        stagingDescription.Usage = ResourceUsage.Staging;
        stagingDescription.BindFlags = BindFlags.None;
        stagingDescription.CPUAccessFlags = CpuAccessFlags.Read;
        using ID3D11Texture2D staging = device.CreateTexture2D(stagingDescription);
        using var timer = new GpuScopeTimer(device, context);
        var uploadGpu = new List<double>();
        var uploadCpu = new List<double>();
        var readbackGpu = new List<double>();
        var readbackCpu = new List<double>();

        for (int attempt = 0; attempt < Samples + Warmups; attempt++)
        {
            token.ThrowIfCancellationRequested();
            timer.Begin();
            long uploadStart = Stopwatch.GetTimestamp();
            context.UpdateSubresource(source, texture, 0, (uint)row);
            // CPU upload time covers only the UpdateSubresource call, while the timer query
            // measures the GPU side.
            double submitUpload = Stopwatch.GetElapsedTime(uploadStart).TotalMilliseconds;
            timer.End(0);
            // Flush submits the queued commands so that the timer query can resolve while
            // CompletionAsync polls for it.
            context.Flush();
            double measuredUpload = await CompletionAsync(timer, token);

            timer.Begin();
            context.CopyResource(staging, texture);
            timer.End(0);
            context.Flush();
            double measuredReadback = await CompletionAsync(timer, token);

            long read = Stopwatch.GetTimestamp();
            context.Map(staging, 0, MapMode.Read, MapFlags.None, out MappedSubresource mapped).CheckError();
            try
            {
                // Mapped rows may be padded beyond width*4 bytes, so each row is read from its
                // RowPitch offset and written into the tightly packed readback array.
                for (int y = 0; y < height; y++)
                    Marshal.Copy(
                        IntPtr.Add(mapped.DataPointer, checked(y * (int)mapped.RowPitch)),
                        readback,
                        y * row,
                        row);
            }
            finally
            {
                context.Unmap(staging, 0);
            }
            // CPU readback time spans both the Map call and the row copies.
            double submitReadback = Stopwatch.GetElapsedTime(read).TotalMilliseconds;
            if (readback[0] != source[0] || readback[bytes / 2] != source[bytes / 2] || readback[^1] != source[^1])
                throw new InvalidDataException("GPU transfer benchmark readback did not match its uploaded frame.");

            // Results from the first Warmups attempts are dropped, so each list ends with exactly
            // Samples entries.
            if (attempt >= Warmups)
            {
                uploadGpu.Add(measuredUpload);
                uploadCpu.Add(submitUpload);
                readbackGpu.Add(measuredReadback);
                readbackCpu.Add(submitReadback);
            }
        }

        return new GpuTransferMetrics(
            width,
            height,
            bytes,
            Samples,
            Timing(uploadGpu, uploadCpu),
            Timing(readbackGpu, readbackCpu));
    }

    private static async Task<double> CompletionAsync(GpuScopeTimer timer, CancellationToken token)
    {
        var wait = Stopwatch.StartNew();
        ScopeRenderTiming timing;
        // Polls about once per millisecond and throws IOException after five seconds. The token
        // also cancels the delay.
        while (!timer.TryTake(out timing))
        {
            if (wait.Elapsed > TimeSpan.FromSeconds(5))
                throw new IOException("GPU transfer timing did not complete within five seconds.");
            await Task.Delay(1, token);
        }
        if (!double.IsFinite(timing.RenderSeconds) || timing.RenderSeconds < 0)
            throw new IOException("GPU transfer returned an invalid device timestamp.");
        // Converts seconds to milliseconds; for example, 0.0025 s becomes 2.5 ms.
        return timing.RenderSeconds * 1000;
    }

    private static GpuTransferTiming Timing(List<double> gpu, List<double> cpu) =>
        new(Median(gpu), P95(gpu), Median(cpu), P95(cpu));

    private static double Median(List<double> values)
    {
        double[] sorted = values.Order().ToArray();
        // With an even count this averages the two middle values, indices 4 and 5 of 10. With an
        // odd count both indices point to the same element.
        return (sorted[(sorted.Length - 1) / 2] + sorted[sorted.Length / 2]) / 2;
    }

    private static double P95(List<double> values)
    {
        double[] sorted = values.Order().ToArray();
        // Nearest-rank percentile: with 10 samples, ceil(9.5) is 10, so the result is index 9, the
        // largest value.
        return sorted[(int)Math.Ceiling(sorted.Length * .95) - 1];
    }
}
