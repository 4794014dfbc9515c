/*
 * An immutable record pairing a caption channel with its decoded text.
 */
namespace BroadcastMonitor.Core;

public sealed record DecodedCaption(string Channel, string Text);
