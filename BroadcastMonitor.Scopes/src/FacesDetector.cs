using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;

namespace BroadcastMonitor.Scopes;

// Detects faces in a frame through the process-shared faces engine: YuNet
// detection, optionally enriched with SFace appearance matching and
// FaceMesh landmarks. Also reports shot changes between successive frames.
internal sealed class FacesDetector(
    EvaluatorConsumer consumer = EvaluatorConsumer.Other) : IDisposable
{
    private EvaluatorConsumer consumer = consumer;
    private byte[]? previousScene;

    // Backend selection, read when the shared engine is first built.
    internal static bool PreferNpu { get; set; }
    internal static InferenceBackend Backend { get; set; }

    public bool ShotChanged { get; private set; }
    public string AppearanceStatus { get; private set; } = "SFace matching";
    public string LandmarkStatus { get; private set; } = "478-point mesh";
    public string DetectionStatus { get; private set; } = "YuNet";

    // Process-shared engine; the lock serializes every use of it.
    private static readonly Lock engineSync = new();
    private static FacesDetectionEngine? engine;

    // Releases the shared engine on process exit.
    static FacesDetector()
    {
        // Disposal takes the same lock as detection, so an in-flight Detect finishes before the
        // engine is released.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using (engineSync.EnterScope())
            {
                engine?.Dispose();
                engine = null;
            }
        };
    }

    // Whole-frame scene-block comparison, delegated to the shared engine.
    internal static bool IsSceneChange(byte[]? previous, byte[] current) =>
        FacesDetectionEngine.IsSceneChange(previous, current);

    // Acquires the frame's faces: a lease on the frame's cached
    // FrameFaces, running the engines once only for the first
    // consumer to ask.
    //
    // The detection result and the enriched result are cached under
    // separate keys. An enriched request first builds (or reuses) the
    // detection entry and then runs Enrich on top of it; a detection-only
    // request stops at YuNet.
    internal static FrameResourceLease<FrameFaces> Acquire(VideoFrame frame, bool enrich = false,
        EvaluatorConsumer consumer = EvaluatorConsumer.Other)
    {
        FrameResourceLease<FrameFaces> lease = frame.AcquireResource(
            enrich ? "faces.enriched.v1" : "faces.detection.v1",
            enrich ? 512 * 1024L : 16 * 1024L, source =>
        {
            if (!enrich)
            {
                using (engineSync.EnterScope())
                {
                    // Build-on-demand: only creates when this is the first faces
                    // request of the process.
                    if (engine == null)
                    {
                        InferenceBackend backend = BackendCalibration.ResolveManual(Backend,
                            PreferNpu);
                        // GPU is opt-in through the environment variable and never used when the
                        // backend resolves to CPU.
                        bool gpu = backend != InferenceBackend.Cpu &&
                            Environment.GetEnvironmentVariable(
                                "BROADCASTMONITOR_FACE_GPU") == "1";
                        // Auto falls back to the NPU only when the GPU was not chosen and
                        // calibration favours the NPU for the faces workload.
                        bool npu = backend == InferenceBackend.IntelNpu ||
                            (backend == InferenceBackend.Auto && !gpu &&
                             BackendCalibration.UseIntelNpu(
                                 CalibrationWorkload.Faces));
                        engine = new FacesDetectionEngine(gpu, npu,
                            backend == InferenceBackend.Auto && !gpu);
                    }
                    FaceDetection[] found = engine.Detect(source);
                    EvaluatorActivity.Current?.Built(false);
                    return new FrameFaces(found, engine.Scene,
                        engine.AppearanceStatus, engine.LandmarkStatus,
                        engine.DetectionStatus) { CreatedFor = consumer };
                }
            }

            using FrameResourceLease<FrameFaces> detections =
                Acquire(source, false, consumer);
            using (engineSync.EnterScope())
            {
                // The engine is non-null here because the nested detection acquire above has
                // already built it under the same lock.
                FaceDetection[] enriched = engine!.Enrich(
                    source, detections.Value.Detections);
                EvaluatorActivity.Current?.Built(true);
                return new FrameFaces(enriched, detections.Value.Scene,
                    engine.AppearanceStatus, engine.LandmarkStatus,
                    detections.Value.DetectionStatus) { CreatedFor = consumer };
            }
        }, out FrameResourceCacheAccess access);
        // A lease whose value was built for a different consumer counts as reuse, which is how a
        // shared cache hit is attributed per stage.
        EvaluatorActivity.Current?.Acquired(enrich, access, lease.Value.CreatedFor != consumer);
        return lease;
    }

    public FaceDetection[] Detect(VideoFrame frame, bool enrich = true)
    {
        using FrameResourceLease<FrameFaces> lease = Acquire(frame, enrich, consumer);
        FrameFaces faces = lease.Value;
        // The first frame after Reset compares against null; the shot-change result then depends
        // on how the engine treats a missing previous scene.
        ShotChanged = IsSceneChange(previousScene, faces.Scene);
        previousScene = faces.Scene;
        AppearanceStatus = faces.AppearanceStatus;
        LandmarkStatus = faces.LandmarkStatus;
        DetectionStatus = faces.DetectionStatus;
        // The cached array is shared by every consumer of the frame, so callers get a copy they
        // may change freely.
        return (FaceDetection[])faces.Detections.Clone();
    }

    public void Reset()
    {
        previousScene = null;
        ShotChanged = false;
    }

    public void Dispose()
    {
        Reset();
    }
}
