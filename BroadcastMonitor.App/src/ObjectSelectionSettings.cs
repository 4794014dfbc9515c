/*
 * Holds the persisted object selection options and turns them into a loaded segmenter or a startup
 * plan. Copy builds a new settings object with null strings replaced by empty ones. Validate
 * checks the model folder only when the feature is enabled. The adapter id maps to a GPU index,
 * and "auto" defers to the inference device selected for the encoder file. ResolveStartup lets
 * diagnostic launch options take precedence over the saved settings.
 */
using System.IO;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Segmentation;

namespace BroadcastMonitor.App
{
    internal sealed class ObjectSelectionSettings
    {
        public bool Enabled { get; set; }
        public bool PauseOnSelection { get; set; } = true;
        public string ModelDirectory { get; set; } = "";
        public string AdapterId { get; set; } = "auto";

        internal ObjectSelectionSettings Copy() => new()
        {
            Enabled = Enabled,
            PauseOnSelection = PauseOnSelection,
            ModelDirectory = ModelDirectory ?? "",
            AdapterId = AdapterId ?? ""
        };

        /// <summary>
        /// An empty id gives -1, and any other id other than "auto" is passed to GetDxgiIndex;
        /// "auto" asks ResolveAutoAdapter for the encoder's device.
        /// </summary>
        internal int ResolveAdapter()
        {
            if (AdapterId == "auto")
            {
                return ResolveAutoAdapter(ModelDirectory);
            }
            return string.IsNullOrEmpty(AdapterId)
                ? -1
                : ScopeGpuSelection.GetDxgiIndex(AdapterId);
        }

        internal Task<MobileSamSegmenter> LoadAsync(CancellationToken token)
        {
            return AdapterId == "auto"
                ? ProfiledMobileSam.LoadAsync(ModelDirectory, InferenceDevices.Selected(Path.Combine(ModelDirectory, "mobile_sam_image_encoder.onnx")), token)
                : MobileSamSegmenter.LoadAsync(ModelDirectory,
                    ResolveAdapter(), token);
        }

        /// <summary>
        /// Only a DirectML device yields an adapter index; a blank directory, no selected device or
        /// any other backend returns -1.
        /// </summary>
        internal static int ResolveAutoAdapter(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return -1;
            }
            InferenceDevice? device = InferenceDevices.Selected(Path.Combine(directory, "mobile_sam_image_encoder.onnx"));
            return device?.Backend == "DirectML"
                ? ScopeGpuSelection.GetDxgiIndex(device.HardwareId)
                : -1;
        }

        internal void Validate()
        {
            if (!Enabled)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(ModelDirectory)
                || !Path.IsPathFullyQualified(ModelDirectory))
            {
                throw new ArgumentException(
                    "Choose the full path of the folder containing the two model files.");
            }
            // The result is discarded, so this call rejects the settings only if the adapter
            // lookup throws.
            ResolveAdapter();
        }

        internal static (string Directory, int Adapter, bool Report)? ResolveStartup(
            DiagnosticLaunchOptions diagnostics, AppSettings settings)
        {
            if (diagnostics.ObjectSelectionModelDirectory is not null)
            {
                return (diagnostics.ObjectSelectionModelDirectory,
                    diagnostics.ObjectSelectionAdapter, true);
            }
            // Test harness runs never load the saved model, and a missing ObjectSelection block
            // counts as disabled.
            if (diagnostics.IsTestHarness || settings.ObjectSelection?.Enabled != true)
            {
                return null;
            }
            ObjectSelectionSettings persisted = settings.ObjectSelection;
            persisted.Validate();
            // "auto" maps to -2 instead of a resolved index, which keeps it distinct from the -1
            // that ResolveAdapter returns; Report is true only for the diagnostic override.
            return (persisted.ModelDirectory,
                persisted.AdapterId == "auto" ? -2 : persisted.ResolveAdapter(),
                false);
        }
    }
}
