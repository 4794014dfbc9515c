using System.Text.Json.Serialization.Metadata;

namespace Licensing.Serialization;

/// <summary>
/// Type metadata from the generated AuthJsonContext for the serializer calls that take it.
/// </summary>
internal static class JsonOptions
{
    internal static JsonTypeInfo<T> For<T>() => (JsonTypeInfo<T>)AuthJsonContext.Default.GetTypeInfo(typeof(T))!;

    internal static JsonTypeInfo<T> A<T>() => For<T>();
}
