/*
 * Declares what a switcher connection offers: a State snapshot with a change event, a refresh, and
 * asynchronous commands for input names and connectors, aux routing, and mix-effect buses.
 */
namespace BroadcastMonitor.Core.Switching;

/// <summary>
/// Control session for a realtime switcher. Transport status is exposed through
/// immutable snapshots, while commands remain asynchronous and use stable source ids.
/// </summary>
public interface ISwitcherSession : IAsyncDisposable
{
    SwitcherState State { get; }

    /// <summary>
    /// Handlers get both the previous and the current snapshot, so they can find what changed by
    /// comparing them.
    /// </summary>
    event EventHandler<SwitcherStateChangedEventArgs>? StateChanged;

    Task RefreshAsync(CancellationToken cancellationToken = default);
    Task SetShortNameAsync(long inputId, string name, CancellationToken cancellationToken = default);
    Task SetLongNameAsync(long inputId, string name, CancellationToken cancellationToken = default);
    Task ResetNamesAsync(long inputId, CancellationToken cancellationToken = default);
    Task SetInputConnectorAsync(long inputId, SwitcherConnector connector, CancellationToken cancellationToken = default);
    /// <summary>
    /// Aux routing is keyed by output id, while program and preview take a mix-effect index.
    /// </summary>
    Task SetAuxSourceAsync(long outputId, long sourceId, CancellationToken cancellationToken = default);
    Task SetProgramSourceAsync(int mixEffectIndex, long sourceId, CancellationToken cancellationToken = default);
    Task SetPreviewSourceAsync(int mixEffectIndex, long sourceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cut and auto transition take only the mix-effect index and no source ids.
    /// </summary>
    Task CutAsync(int mixEffectIndex, CancellationToken cancellationToken = default);
    Task AutoTransitionAsync(int mixEffectIndex, CancellationToken cancellationToken = default);
}
