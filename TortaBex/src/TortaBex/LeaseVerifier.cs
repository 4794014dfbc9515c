using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Licensing.Serialization;

namespace TortaBex;

internal static class LeaseVerifier
{
    /// <summary>
    /// Verifies the signature against TrustedPublicKeys the way a permanent activation is verified
    /// (RSA of at least 2048 bits, PKCS#1 with SHA-256 over the ASCII of the encoded payload), then
    /// that the lease belongs to this installation and holds a well-formed license. The time window
    /// is left to the caller.
    /// </summary>
    internal static LeasePayload VerifyLease(SignedLease lease, AuthOptions options, string installationId)
    {
        if (lease.Payload.Length > 32 * 1024 || lease.Signature.Length > 2048 || !options.TrustedPublicKeys.TryGetValue(lease.KeyId, out var pem))
            throw new SoftwareAuthException("TamperedLicense", "The lease uses an untrusted signing key.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        if (rsa.KeySize < 2048 || !rsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(lease.Payload), Base64Url.DecodeFromChars(lease.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new SoftwareAuthException("TamperedLicense", "The lease signature is invalid.");
        var payload = JsonSerializer.Deserialize(Base64Url.DecodeFromChars(lease.Payload), JsonOptions.For<LeasePayload>())
            ?? throw new SoftwareAuthException("TamperedLicense", "The lease payload is empty.");
        if (payload.InstallationId != installationId)
            throw new SoftwareAuthException("TamperedLicense", "The lease was issued to another installation.");
        ValidateLicense(payload.License, options);
        return payload;
    }

    /// <summary>
    /// Refuses a missing license or one without a status, and a valid license for another edition
    /// than the options ask for.
    /// </summary>
    internal static void ValidateLicense(LicenseInfo? license, AuthOptions options)
    {
        if (license is null || string.IsNullOrEmpty(license.Status))
            throw new SoftwareAuthException("InvalidLicense", "The licensing service returned incomplete license information.");
        if (license.Valid && !license.AllEditions && options.EditionKey is { } edition && license.EditionKey != edition)
            throw new SoftwareAuthException("InvalidLicense", "The license is for another edition.");
    }
}
