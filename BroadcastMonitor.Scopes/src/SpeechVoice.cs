/*
 * Describes a speech voice: id, name, locality, supported controls, a speed range defaulting to
 * 0.25–4, and optional locale, style and role lists; ToString yields just the name.
 */
namespace BroadcastMonitor.Scopes;

using BroadcastMonitor.Core;

public sealed record SpeechVoice(string Id, string Name, bool Local, bool SupportsSpeed = true, bool SupportsStyle = false, double MinimumSpeed = .25, double MaximumSpeed = 4, bool Available = true, bool SupportsPitch = false, bool SupportsVolume = false, bool SupportsVoiceTuning = false, string? Locale = null, IReadOnlyList<string>? Styles = null, IReadOnlyList<string>? Roles = null, string? PreviewUrl = null, IReadOnlyList<string>? AdditionalLocales = null) { public override string ToString() => Name; }
