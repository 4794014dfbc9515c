/*
 * Caches each provider's voice list on disk as one JSON file, tied to an account by a fingerprint.
 * Load returns a list only when the file is within the size limit, has version 1, carries the
 * caller's fingerprint and passes the same Valid checks that Save uses. Any read or parse problem
 * yields null instead of an exception. Save checks the voices and the size, then writes a
 * temporary file and moves it over the target. IO failures in Save and Remove are ignored.
 */
using System.IO;
using BroadcastMonitor.Scopes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BroadcastMonitor.App;

sealed class SpeechVoiceCatalogCache(string directory)
{
	internal static SpeechVoiceCatalogCache Default { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "VoiceCatalogs"));
	internal const int MaximumBytes = 8 * 1024 * 1024;
	/// <summary>
	/// SHA-256 of provider, region and key joined with newlines, written as hex. A cached catalog
	/// can then be matched to an account without the key being written to disk. A changed key or
	/// region gives a new fingerprint, and the old file no longer loads.
	/// </summary>
	internal static string Fingerprint(string provider, string key, string region = "") => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(provider + "\n" + region + "\n" + key)));
	string FilePath(string provider)
	{
		// Only these three names map to files. Any other name throws ArgumentException, which Load
		// turns into null but Save and Remove let through.
		if (provider is not "Grok" and not "ElevenLabs" and not "AzureSpeech")
			throw new ArgumentException("Unsupported catalog provider.");
		return Path.Combine(directory, provider + ".json");
	}
	internal IReadOnlyList<SpeechVoice>? Load(string provider, string fingerprint, string prefix)
	{
		try
		{
			using var stream = File.OpenRead(FilePath(provider));
			var length = stream.Length;
			// An empty file, or one over 8 MiB, is rejected before allocating, which also keeps
			// the int cast below in range.
			if (length <= 0 || length > MaximumBytes)
				return null;
			var bytes = new byte[(int)stream.Length];
			stream.ReadExactly(bytes);
			// A byte past the length seen at open means the file grew during the read, so the
			// result is discarded.
			if (stream.ReadByte() != -1)
				return null;
			var catalog = JsonSerializer.Deserialize<Catalog>(bytes);
			return catalog is { Version: 1 } && catalog.AccountFingerprint == fingerprint && Valid(catalog.Voices, prefix) ? catalog.Voices : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
		{
			return null;
		}
	}
	internal void Save(string provider, string fingerprint, string prefix, IReadOnlyList<SpeechVoice> voices)
	{
		if (!Valid(voices, prefix) || voices.Sum(static voice => (long)voice.Id.Length + voice.Name.Length + (voice.Locale?.Length ?? 0) + (voice.PreviewUrl?.Length ?? 0) + (voice.Styles?.Sum(value => value.Length) ?? 0) + (voice.Roles?.Sum(value => value.Length) ?? 0) + (voice.AdditionalLocales?.Sum(value => value.Length) ?? 0) + 512) * 6 > MaximumBytes)
			return;
		var file = FilePath(provider);
		// A unique temporary name in the same directory, so the target file is only ever replaced
		// by File.Move with a fully written file.
		var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			var bytes = JsonSerializer.SerializeToUtf8Bytes(new Catalog(1, fingerprint, DateTimeOffset.UtcNow, voices.ToArray()));
			if (bytes.Length > MaximumBytes)
				return;
			Directory.CreateDirectory(directory);
			File.WriteAllBytes(temporary, bytes);
			File.Move(temporary, file, true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
		finally
		{
			// Removes the temporary file if the write or move failed. After a successful move the
			// file is gone, and File.Delete does nothing.
			try
			{
				File.Delete(temporary);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
			}
		}
	}
	internal void Remove(string provider)
	{
		try
		{
			File.Delete(FilePath(provider));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
	}
	/// <summary>
	/// Allows at most 10,000 voices. Each must be non-local and available, and have an Id that
	/// starts with prefix and is at most 1024 characters. Each also needs a non-blank Name of up to
	/// 1024 characters, and finite speeds with 0 &lt; MinimumSpeed ≤ MaximumSpeed ≤ 10. Locale may
	/// be up to 128 characters and PreviewUrl up to 8192.
	/// </summary>
	static bool Valid(IReadOnlyList<SpeechVoice> voices, string prefix) => voices != null && voices.Count <= 10_000 && voices.All(voice => voice is { Local: false, Available: true }
			&& voice.Id?.StartsWith(prefix, StringComparison.Ordinal) == true && voice.Id.Length <= 1024
			&& !string.IsNullOrWhiteSpace(voice.Name) && voice.Name.Length <= 1024
			&& double.IsFinite(voice.MinimumSpeed) && double.IsFinite(voice.MaximumSpeed)
			&& voice.MinimumSpeed > 0 && voice.MaximumSpeed >= voice.MinimumSpeed
			&& voice.MaximumSpeed <= 10 && (voice.Locale?.Length ?? 0) <= 128
			&& (voice.PreviewUrl?.Length ?? 0) <= 8192 && Lists(voice.Styles)
			&& Lists(voice.Roles) && Lists(voice.AdditionalLocales));
	/// <summary>
	/// Null lists pass. Otherwise a list may hold at most 512 non-null entries of up to 256
	/// characters each.
	/// </summary>
	static bool Lists(IReadOnlyList<string>? values) => values == null || (values.Count <= 512
		&& values.All(value => value != null && value.Length <= 256));
	sealed record Catalog(int Version, string AccountFingerprint, DateTimeOffset RefreshedUtc, SpeechVoice[] Voices);
}
