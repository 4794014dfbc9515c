/*
 * Declares a compile-time generated System.Text.Json context for the licensing request, response
 * and stored-payload types, so serializing them needs no runtime reflection. The options attribute
 * applies one naming and null-handling rule to every listed type, and callers pass this context's
 * per-type metadata to JsonSerializer.
 */
namespace Licensing.Serialization
{
    // Snake-case naming turns a property such as ExpiresAt into "expires_at", and null properties
    // are left out on write, so changing either option alters the JSON written and the names
    // expected on read.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Licensing.Serialization.ActivationRequest), TypeInfoPropertyName = "AuthRequest")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.LinkRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.TokenResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.CheckResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.InstallationList))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.SavedCredential))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.LeasePayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.PermanentPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.OfflineActivationRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.ReleasePayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.ReleaseEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::TortaBex.SignedLease))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    internal partial class AuthJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
