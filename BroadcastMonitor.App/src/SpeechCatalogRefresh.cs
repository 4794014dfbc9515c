/*
 * Refreshes voice catalogs in the background, once after a startup delay and again each time
 * SpeechAccountChanges fires. Every Schedule cancels the previous run, so a burst of account
 * changes collapses into one refresh after the short account delay. Pending exposes the latest
 * task for callers that need to await it.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

sealed class SpeechCatalogRefresh : IDisposable
{
	readonly AiSpeechService service;
	readonly TimeSpan startupDelay;
	readonly TimeSpan accountDelay;
	/// <summary>
	/// Replaced under gate on each Schedule. The old source is cancelled before disposal, so its
	/// run stops in Task.Delay or inside the refresh.
	/// </summary>
	CancellationTokenSource? cancellation;
	bool disposed;
	readonly object gate = new();
	Task pending = Task.CompletedTask;
	internal SpeechCatalogRefresh(AiSpeechService service, TimeSpan? startupDelay = null, TimeSpan? accountDelay = null)
	{
		this.service = service;
		this.startupDelay = startupDelay ?? TimeSpan.FromSeconds(5);
		this.accountDelay = accountDelay ?? TimeSpan.FromMilliseconds(500);
		SpeechAccountChanges.Changed += AccountChanged;
		Schedule(false);
	}
	internal Task Pending { get { lock (gate) return pending; } }
	void AccountChanged() => Schedule(true);
	void Schedule(bool accountsChanged)
	{
		CancellationToken token;
		lock (gate)
		{
			if (disposed)
				return;
			cancellation?.Cancel();
			cancellation?.Dispose();
			token = (cancellation = new()).Token;
			pending = Task.Run(async () =>
			{
				try
				{
					if (accountsChanged)
						service.AccountsChanged();
					await Task.Delay(accountsChanged ? accountDelay : startupDelay, token).ConfigureAwait(false);
					if (accountsChanged)
						await service.RefreshChangedAccountsAsync(token).ConfigureAwait(false);
					else
						await service.RefreshVoicesAsync(token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception)
				{
					// Any other failure is logged instead of faulting the task.
					DiagnosticLog.Write("Speech", "Voice catalog refresh failed; matching cached metadata retained.");
				}
			});
		}
	}
	public void Dispose()
	{
		lock (gate)
		{
			// Once disposed, later change events reach Schedule, which returns without starting
			// work.
			if (disposed)
				return;
			disposed = true;
			SpeechAccountChanges.Changed -= AccountChanged;
			cancellation?.Cancel();
			cancellation?.Dispose();
		}
	}
}
