/*
 * Edits speech API keys and Azure regions for each provider in a WPF panel and writes them through
 * an ISpeechAccountStore. Whenever the selection changes or a save starts, typed values are parked
 * in a map for each provider, so switching providers keeps unsaved input. The two buttons act at
 * once on the selected provider. SavePending writes every parked entry, and ClearSecrets discards
 * them. Read decides whether an entry becomes an account, and it reuses the stored key when the
 * key box was left blank.
 */
using BroadcastMonitor.Scopes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

sealed class SpeechAccountSetup : StackPanel
{
	readonly ISpeechAccountStore accounts;
	readonly ComboBox provider;
	readonly PasswordBox key;
	readonly TextBox region;
	readonly TextBlock status;
	/// <summary>
	/// Unsaved input for each provider. Remember trims the key, and trims and lower-cases the
	/// region. When the form reloads, an entry here takes precedence over the stored values.
	/// </summary>
	readonly Dictionary<SpeechProvider, (string key, string region)> pending;
	/// <summary>
	/// Starts at the enum's default value, which matches SelectedIndex 0. The selection handler
	/// casts the list index straight to SpeechProvider, so the ItemsSource order has to follow the
	/// enum order.
	/// </summary>
	SpeechProvider selected;
	internal SpeechAccountSetup(ISpeechAccountStore accounts)
	{
		this.accounts = accounts;
		provider = new ComboBox() { ItemsSource = new[] { "ElevenLabs", "Azure AI Speech" }, SelectedIndex = 0 };
		key = new PasswordBox();
		region = new TextBox() { MaxLength = 40 };
		status = new TextBlock() { TextWrapping = TextWrapping.Wrap };
		pending = new Dictionary<SpeechProvider, (string key, string region)>();
		Children.Add(new TextBlock { Text = "3. Speech-only accounts", FontSize = 18, Margin = new Thickness(0, 16, 0, 8) });
		Children.Add(new TextBlock { Text = "Add speech-provider credentials here. They do not change your chat provider or image model. Voice lists use saved catalogs immediately and refresh automatically after account changes. Refresh linked voice catalog remains available.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
		ConfigurationLayout.Field(this, "Speech provider", provider);
		ConfigurationLayout.Field(this, "API key", key);
		var regionRow = ConfigurationLayout.Field(this, "Azure region", region);
		region.ToolTip = "The region shown on your Azure Speech resource, such as eastus. Public Azure regions are supported.";
		AutomationProperties.SetName(provider, "Speech account provider");
		AutomationProperties.SetName(key, "Speech provider API key");
		AutomationProperties.SetName(region, "Azure Speech resource region");
		Children.Add(new TextBlock { Text = "Leave the key blank to keep the saved key. Save key and Remove saved key take effect immediately.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
		var buttons = new StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal };
		var save = new Button() { Content = "Save speech key" };
		var remove = new Button() { Content = "Remove saved speech key" };
		AutomationProperties.SetName(save, "Save speech key");
		AutomationProperties.SetName(remove, "Remove saved speech key");
		buttons.Children.Add(save);
		buttons.Children.Add(remove);
		Children.Add(buttons);
		Children.Add(status);
		void Load()
		{
			regionRow.Visibility = selected == SpeechProvider.AzureSpeech ? Visibility.Visible : Visibility.Collapsed;
			try
			{
				var existing = accounts.Load(selected);
				// The saved key is never put back in the box. With no pending entry, the key shows
				// blank and the region comes from the stored account, or blank if there is none.
				var (savedKey, savedRegion) = pending.GetValueOrDefault(selected, ("", existing?.Region ?? ""));
				key.Password = savedKey;
				region.Text = savedRegion;
				status.Text = existing == null ? "No saved speech API key for this provider." : "Speech key saved in Windows Credential Manager.";
			}
			catch (Exception)
			{
				// The store turns a corrupt saved credential into an exception, so the fields are
				// cleared rather than left showing input from the previous provider.
				key.Clear();
				region.Clear();
				status.Text = "Could not read the saved speech account. Enter the key and region again.";
			}
		}
		provider.SelectionChanged += (_, _) =>
		{
			// Remember runs before selected changes, so the typed values are filed under the
			// provider being left rather than the new one.
			Remember();
			selected = (SpeechProvider)provider.SelectedIndex;
			Load();
		};
		save.Click += (_, _) =>
		{
			try
			{
				// Read or SpeechAccount.Validate can throw an ArgumentException, and its message
				// is shown as it is. On any failure the pending entry stays, because SaveSelected
				// removes it only after a write.
				Remember();
				SaveSelected();
				Load();
			}
			catch (ArgumentException ex)
			{
				status.Text = ex.Message;
			}
			catch (Exception)
			{
				status.Text = "Could not save the speech account. Check Windows Credential Manager access.";
			}
		};
		remove.Click += (_, _) =>
		{
			try
			{
				// The stored credential is deleted first. If that throws, the pending entry and
				// the fields are left as they were.
				accounts.Delete(selected);
				pending.Remove(selected);
				key.Clear();
				region.Clear();
				Load();
			}
			catch (Exception)
			{
				status.Text = "Could not remove the saved speech account.";
			}
		};
		// The initial load for the default provider sets the region row visibility and the status
		// text.
		Load();
	}
	void Remember() => pending[selected] = (key.Password.Trim(), region.Text.Trim().ToLowerInvariant());
	SpeechAccount? Read(SpeechProvider provider, (string key, string region) value)
	{
		// Returns null when there is nothing to save: no key typed and none stored. A blank key
		// over a stored account keeps the stored key and takes the new region. For example,
		// AzureSpeech with key "" and region "westus2" over stored key K gives (K, "westus2").
		// Every other provider gets an empty region.
		var supplied = value.key.Length > 0;
		var existing = accounts.Load(provider);
		if (!supplied && existing == null)
		{
			// A region alone cannot form an account, so it is rejected instead of silently
			// dropped.
			if (value.region.Length > 0)
				throw new ArgumentException("Enter the Azure Speech API key as well as the region.");
			return null;
		}
		var account = new SpeechAccount(
			supplied ? value.key : existing!.ApiKey,
			provider == SpeechProvider.AzureSpeech ? value.region : "");
		account.Validate(provider);
		return account;
	}
	void SaveSelected()
	{
		// The click handler calls Remember just before this, so the entry exists. If Read returns
		// null, nothing is written, but the entry is still dropped and the key box cleared.
		var account = Read(selected, pending[selected]);
		if (account != null)
			accounts.Save(selected, account);
		pending.Remove(selected);
		key.Clear();
	}
	internal void SavePending()
	{
		Remember();
		// ToDictionary runs Read for every entry before the first Save. A validation error in any
		// entry therefore throws before anything is written, and pending stays intact because
		// ClearSecrets is skipped.
		foreach (var (provider, account) in pending.ToDictionary(entry => entry.Key, entry => Read(entry.Key, entry.Value)))
			if (account != null)
				accounts.Save(provider, account);
		ClearSecrets();
	}
	internal void ClearSecrets()
	{
		// Drops every typed key and region held in memory. Stored credentials are left as they
		// are.
		pending.Clear();
		key.Clear();
	}
}
