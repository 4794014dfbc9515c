using System.Buffers.Binary;
using System.Text.Json;

namespace Zenvarex.Transport;

/// <summary>
/// A control message: its type, the id of the request it makes or answers (null for
/// notifications) and its JSON body.
/// </summary>
internal sealed record Message(string Type, Guid? RequestId, JsonElement Body);

internal sealed record HelloBody(int Major, int Minor, string[]? RequiredFeatures, long QpcFrequency);
internal sealed record ErrorBody(string Code, string Message);
internal sealed record ConversionCostsBody(VideoFormat[] CandidateFormats);
internal sealed record SubscribeBody(Guid SourceId, long ExpectedRevision, Guid[] TrackIds);
internal sealed record AcceptedBody(Guid SubscriptionId, TrackResources[] Tracks);
internal sealed record GenerationBody(Guid TrackId, Guid GenerationId);
internal sealed record FormatBody(Guid TrackId, TrackResources Resources);
internal sealed record EmptyBody();
/// <summary>The shared-memory objects of one track generation, named for the subscriber to open.</summary>
internal sealed record TrackResources(Guid GenerationId, TrackDescriptor Descriptor, string MappingName, long MappingBytes,
    string[] MutexNames, string EventName);

/// <summary>
/// Control-pipe framing: each message is a little-endian 32-bit byte count followed by that many
/// bytes of UTF-8 JSON.
/// </summary>
internal static class Wire
{
    /// <summary>Largest accepted message. Descriptors and cost catalogs stay far below it.</summary>
    private const int MaxBytes = 1 << 20;
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static Message Create(string type, Guid? id, object? body)
        => new(type, id, JsonSerializer.SerializeToElement(body ?? new EmptyBody(), body?.GetType() ?? typeof(EmptyBody), Json));

    /// <summary>A body that does not parse as T is reported as malformedRequest.</summary>
    internal static T Body<T>(Message message)
    {
        try { return message.Body.Deserialize<T>(Json) ?? throw new JsonException("Empty body."); }
        catch (JsonException error) { throw new TransportException("malformedRequest", $"Malformed {message.Type} message: {error.Message}"); }
    }

    internal static async Task<Message> ReadAsync(Stream stream, CancellationToken token)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length is < 2 or > MaxBytes) throw new TransportException("malformedRequest", "Invalid control message length.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        Message? message;
        try { message = JsonSerializer.Deserialize<Message>(payload, Json); }
        catch (JsonException error) { throw new TransportException("malformedRequest", error.Message); }
        return message is { Type: not null } ? message : throw new TransportException("malformedRequest", "Control message has no type.");
    }

    /// <summary>The semaphore keeps whole messages from interleaving when several callers write.</summary>
    internal static async Task WriteAsync(Stream stream, SemaphoreSlim writes, Message message, CancellationToken token)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await writes.WaitAsync(token).ConfigureAwait(false);
        try { await stream.WriteAsync(frame, token).ConfigureAwait(false); }
        finally { writes.Release(); }
    }
}
