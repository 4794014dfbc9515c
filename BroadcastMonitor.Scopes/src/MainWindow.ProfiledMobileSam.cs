/*
 * Loads a MobileSAM segmenter for the chosen inference device. The combined TensorRT RTX plus CPU
 * decoder backend gets separate session options for the encoder and the decoder. Any other device,
 * or none, uses the plain loader with a DXGI adapter index for DirectML and -1 otherwise.
 */
using BroadcastMonitor.Segmentation;
using Microsoft.ML.OnnxRuntime;
using System.IO;

namespace BroadcastMonitor.Scopes;

internal static class ProfiledMobileSam {
    internal static async Task<MobileSamSegmenter> LoadAsync(
        string directory,
        InferenceDevice device,
        CancellationToken token) {
        // A null device also takes this path, with adapter -1.
        if (device?.Backend != "TensorRT RTX + CPU decoder")
            return await MobileSamSegmenter.LoadAsync(directory, device?.Backend == "DirectML" ? ScopeGpuSelection.GetDxgiIndex(device.HardwareId) : -1, token).ConfigureAwait(false);
        // Keep the image encoder on TensorRT RTX and run the prompt decoder on the CPU.
        using var encoder = InferenceDevices.Options(
            device with { Backend = "TensorRT RTX" },
            modelPath: Path.Combine(directory, "mobile_sam_image_encoder.onnx"));
        // Both option sets are disposed when the method returns, after loading has completed.
        using var decoder = InferenceDevices.Options(InferenceDevice.Cpu);
        return await MobileSamSegmenter.LoadWithSessionOptionsAsync(
            directory,
            encoder,
            decoder,
            device.Name,
            token).ConfigureAwait(false);
    }
}
