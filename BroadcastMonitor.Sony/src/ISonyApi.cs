using BroadcastMonitor.Core;

namespace BroadcastMonitor.Sony;

/// <summary>
/// The camera calls a <see cref="SonyInputSource"/> makes. <see cref="SonyNative"/> passes each
/// one to the native bridge; handles are the bridge's monitoring sessions.
/// </summary>
internal interface ISonyApi
{
    IReadOnlyList<SonyCameraInfo> Discover();
    string Fingerprint(SonyCameraInfo camera);
    void Shutdown();
    bool IsMonitoringPortPairAvailable(uint port);
    nint Open(SonyCameraInfo camera, SonyConnectionSettings settings, uint port);
    /// <summary>0 = a JPEG was copied, 1 = nothing new yet, 2 = the buffer is too small.</summary>
    int Read(nint handle, byte[] jpeg, out SonyImage image);
    bool IsMonitoringDeliveryActive(nint handle);
    void SetQuality(nint handle, int level);
    void Close(nint handle);
    string DescribeConnection(nint handle);
    ulong ControlRevision(nint handle);
    IReadOnlyList<CameraParameter> ReadParameters(nint handle);
    void SetParameter(nint handle, string id, ulong value);
    SonyLutAvailability ReadLutAvailability(nint handle);
    void BeginLutUpload(nint handle, string path, int slot);
    SonyLutImportState PollLutUpload(nint handle);
    void RequestBaseLookNames(nint handle);
    SonyLookSnapshot ReadLookSnapshot(nint handle);
    (SonyLutNameStatus Status, string? Name) ReadBaseLookName(nint handle, uint value);
    (SonyLutNameStatus Status, uint Value) FindBaseLook(nint handle, string name);
    (SonyBaseLookState State, bool Mutated) SelectBaseLook(nint handle, uint value, bool request);
}
