using System.Text.Json.Serialization;
using TortaBex;

namespace Licensing.Serialization;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ActivationRequest))]
[JsonSerializable(typeof(LinkRequest))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(CheckResponse))]
[JsonSerializable(typeof(InstallationList))]
[JsonSerializable(typeof(SavedCredential))]
[JsonSerializable(typeof(LeasePayload))]
[JsonSerializable(typeof(PermanentPayload))]
[JsonSerializable(typeof(OfflineActivationRequest))]
[JsonSerializable(typeof(ReleasePayload))]
[JsonSerializable(typeof(ReleaseEnvelope))]
[JsonSerializable(typeof(SignedLease))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
internal partial class AuthJsonContext : JsonSerializerContext;
