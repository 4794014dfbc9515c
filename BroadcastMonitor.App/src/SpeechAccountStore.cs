/*
 * Defines the stored speech credential and its validation rules, and keeps it as JSON in a Windows
 * credential for each provider. Load and Save both run Validate, so an account returned by Load or
 * written by Save has passed it for that provider. Save and Delete raise SpeechAccountChanges so
 * that the catalog refresh can follow.
 */
using System.Text.Json;

namespace BroadcastMonitor.App;

sealed record SpeechAccount(string ApiKey, string Region = "")
{
	/// <summary>
	/// Replaces the record's generated ToString, which would print ApiKey.
	/// </summary>
	public override string ToString() => "Speech account";
	internal void Validate(SpeechProvider provider)
	{
		if (string.IsNullOrWhiteSpace(ApiKey) || ApiKey.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
			throw new ArgumentException("Enter an API key without whitespace.");
		if (provider == SpeechProvider.AzureSpeech && !ValidRegion(Region))
			throw new ArgumentException("Enter the Azure Speech resource region, such as eastus or westus2.");
	}
	/// <summary>
	/// The pattern is a lower-case letter followed by 1 to 39 lower-case letters, digits or
	/// hyphens, so 2 to 40 characters in all. "westus2" passes and "West US" fails.
	/// </summary>
	internal static bool ValidRegion(string? region) =>
		region != null && System.Text.RegularExpressions.Regex.IsMatch(region, "^[a-z][a-z0-9-]{1,39}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

sealed class SpeechAccountStore : ISpeechAccountStore
{
	/// <summary>
	/// For example, the AzureSpeech provider maps to "BroadcastMonitor/Speech/AzureSpeech".
	/// </summary>
	static string Target(SpeechProvider provider) => "BroadcastMonitor/Speech/" + provider;
	public SpeechAccount? Load(SpeechProvider provider)
	{
		var json = WindowsCredential.Load(Target(provider));
		if (json == null)
			return null;
		try
		{
			var account = JsonSerializer.Deserialize<SpeechAccount>(json);
			account?.Validate(provider);
			return account;
		}
		catch (Exception ex) when (ex is JsonException or ArgumentException)
		{
			// JSON and validation failures both become InvalidOperationException, which the setup
			// panel's Load catches.
			throw new InvalidOperationException("The saved speech account is invalid. Save its key and region again in AI setup.");
		}
	}
	public void Save(SpeechProvider provider, SpeechAccount account)
	{
		account.Validate(provider);
		WindowsCredential.Save(Target(provider), provider.ToString(), JsonSerializer.Serialize(account));
		SpeechAccountChanges.Notify();
	}
	public void Delete(SpeechProvider provider)
	{
		WindowsCredential.Delete(Target(provider));
		SpeechAccountChanges.Notify();
	}
}
