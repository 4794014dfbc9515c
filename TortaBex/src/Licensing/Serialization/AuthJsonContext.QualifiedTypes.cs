using System.Text.Json;
using System.Text.Json.Serialization;

namespace Licensing.Serialization;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy       = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition     = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ActivationRequest))]
[JsonSerializable(typeof(TortaBex.LinkRequest))]
[JsonSerializable(typeof(TortaBex.TokenResponse))]
[JsonSerializable(typeof(TortaBex.CheckResponse))]
[JsonSerializable(typeof(TortaBex.InstallationList))]
[JsonSerializable(typeof(TortaBex.SavedCredential))]
[JsonSerializable(typeof(TortaBex.LeasePayload))]
[JsonSerializable(typeof(TortaBex.PermanentPayload))]
[JsonSerializable(typeof(TortaBex.OfflineActivationRequest))]
[JsonSerializable(typeof(TortaBex.ReleasePayload))]
[JsonSerializable(typeof(TortaBex.ReleaseEnvelope))]
[JsonSerializable(typeof(TortaBex.SignedLease))]
[JsonSerializable(typeof(JsonElement))]
internal partial class AuthJsonContext : JsonSerializerContext;
