/*
 * Scope module contract: identity strings and a view factory defaulting to the Syrono edition,
 * plus a frame-ready event.
 */
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public interface IScopeFrameSource { event Action<ScopeFrame> FrameReady; }
public interface IScopeModule
{
	string Id { get; }
	string DisplayName { get; }
	string Description { get; }
	IScopeView CreateView(ProductEdition edition = ProductEdition.Syrono);
}
