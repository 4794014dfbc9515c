/*
 * Keeps a sorted list of video inputs gathered from a fixed set of providers, and raises Changed
 * when that list is replaced. RefreshAsync rebuilds the whole list, while RefreshProviderAsync
 * swaps in only one provider's entries when they differ. Both refreshes share one semaphore, so
 * only one of them updates the list at a time. Readers get whichever array was last assigned.
 */
using System.Diagnostics.CodeAnalysis;

namespace BroadcastMonitor.Core;

public sealed class InputCatalog
{
    private readonly IReadOnlyList<IVideoInputProvider> providers;
    private IReadOnlyList<VideoInputDescriptor> inputs;
    private readonly SemaphoreSlim refresh = new(1, 1);
    public InputCatalog(IEnumerable<IVideoInputProvider> providers)
    {
        this.providers = providers.ToArray();
        inputs = [];
    }
    public IReadOnlyList<VideoInputDescriptor> Inputs => inputs;
    public event Action? Changed;
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await refresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var found = new List<VideoInputDescriptor>();
            // Providers marked for independent discovery run at the same time on the thread pool;
            // the others run one after another once those finish.
            var independent = providers.OfType<IIndependentInputDiscovery>()
                .Select(provider => Task.Run(() => DiscoverSafelyAsync(provider, cancellationToken), cancellationToken))
                .ToArray();
            foreach (var providerInputs in await Task.WhenAll(independent).ConfigureAwait(false)) found.AddRange(providerInputs);
            foreach (var provider in providers.Where(provider => provider is not IIndependentInputDiscovery))
                found.AddRange(await DiscoverSafelyAsync(provider, cancellationToken).ConfigureAwait(false));
            // A failed discovery turns into an empty list, so this check keeps a cancelled refresh
            // from replacing the inputs or raising Changed.
            cancellationToken.ThrowIfCancellationRequested();
            inputs = found.OrderBy(x => x.ProviderId).ThenBy(x => x.DisplayName).ToArray();
        }
        finally { refresh.Release(); }
        // Changed is raised after the semaphore is released, so a handler that starts another
        // refresh is not blocked by this one.
        Changed?.Invoke();
    }
    private static async Task<IReadOnlyList<VideoInputDescriptor>> DiscoverSafelyAsync(IVideoInputProvider provider, CancellationToken cancellationToken)
    {
        // Errors are logged and give no inputs, so one provider cannot stop the rest; while
        // cancellation is requested, exceptions pass through.
        try { return await provider.DiscoverAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        { DiagnosticLog.Write("Discovery", $"Provider {provider.Id} failed", exception); return []; }
    }

    public async Task<bool> RefreshProviderAsync(string providerId, CancellationToken cancellationToken = default)
    {
        await refresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<VideoInputDescriptor> found;
        bool changed;
        try
        {
            // Single throws unless exactly one provider has this id, and discovery errors reach
            // the caller here.
            found = await providers.Single(provider => provider.Id == providerId).DiscoverAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var previous = inputs.Where(input => input.ProviderId == providerId).ToArray();
            // For example, with two old entries and two new ones where one display name differs,
            // that old entry has no full match, so changed is true.
            changed = previous.Length != found.Count || previous.Any(input => !found.Any(candidate =>
                candidate.Id == input.Id && candidate.DisplayName == input.DisplayName
                && candidate.HasVideo == input.HasVideo && candidate.HasAudio == input.HasAudio
                && candidate.IsNetworkSource == input.IsNetworkSource && candidate.IsCompatible == input.IsCompatible
                && candidate.CompatibilityReason == input.CompatibilityReason && candidate.Modes.SequenceEqual(input.Modes)));
            if (changed) inputs = inputs.Where(input => input.ProviderId != providerId).Concat(found)
                .OrderBy(input => input.ProviderId).ThenBy(input => input.DisplayName).ToArray();
        }
        finally { refresh.Release(); }
        if (changed) Changed?.Invoke();
        return changed;
    }

    /// <summary>
    /// Single throws when no provider, or more than one, has the descriptor's provider id.
    /// </summary>
    internal IVideoInputProvider ProviderFor(VideoInputDescriptor descriptor)
        => providers.Single(x => x.Id == descriptor.ProviderId);
}
