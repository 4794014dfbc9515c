using System.Text.Json.Serialization;

namespace TortaBex;

// Wire and storage shapes of the licensing service. AuthJsonContext names every property in
// snake case, so ExpiresAt travels as expires_at. Lease times are Unix seconds.

public sealed record AuthorizedUser(string? FirstName, string? LastName, string? Email);

public sealed record LicenseInfo(bool Valid, string Status, DateTimeOffset? ExpiresAt, DateTimeOffset NextCheckAt, int CheckAfterSeconds, string? LicenseModel, string? EditionKey, bool AllEditions, AuthorizedUser? AuthorizedUser);

public sealed class LinkRequest
{
    public required string DeviceCode { get; set; }
    public required string UserCode { get; set; }
    public required Uri VerificationUri { get; set; }
    public int Interval { get; set; }
    public int ExpiresIn { get; set; }
    /// <summary>
    /// The state sent with the callback URI; kept locally, never read from the service.
    /// </summary>
    [JsonIgnore] public string? CallbackState { get; set; }
    /// <summary>
    /// Monotonic timestamp of the request, from the client's TimeProvider.
    /// </summary>
    internal long StartedAt { get; set; }
}

public sealed record InstallationInfo(string InstallationKey, string DeviceName, bool IsCurrent, bool PermanentOffline, DateTimeOffset? LastCheckin, string? AppVersion);

public sealed record InstallationList(int UsedInstallations, int MaxInstallations, InstallationInfo[] Installations);

internal sealed record TokenResponse(string AccessToken, string InstallationKey, LicenseInfo License, DateTimeOffset ServerTime, SignedLease? OfflineLease);

internal sealed record CheckResponse(LicenseInfo License, DateTimeOffset ServerTime, SignedLease? OfflineLease);

/// <summary>
/// Payload and Signature are URL-safe base64 without padding; the signature covers the ASCII of
/// the encoded payload.
/// </summary>
internal sealed record SignedLease(string KeyId, string Payload, string Signature);

internal sealed record LeasePayload(string InstallationId, long IssuedAt, long ExpiresAt, LicenseInfo License);

internal sealed record PermanentPayload(int Version, string Kind, string InstallationId, string RequestId, string PublicKey, long IssuedAt, string? ActivationId, LicenseInfo License);

internal sealed record OfflineState(string RequestId, string PrivateKey, string PublicKey, SignedLease? Activation);

internal sealed record SavedCredential(string InstallationId, string? AccessToken, SignedLease? Lease, DateTimeOffset? LastSeenUtc, OfflineState? Offline, string? LastRelease);

internal sealed record OfflineActivationRequest(int Version, string Kind, string RequestId, string InstallationId, string ProductKey, string? EditionKey, string DeviceName, string? AppVersion, bool TestMode, string PublicKey);

internal sealed record ReleasePayload(int Version, string Kind, string? ActivationId, string InstallationId, string ProductKey, bool TestMode);

internal sealed record ReleaseEnvelope(string Payload, string Signature);
