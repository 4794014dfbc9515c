/*
 * Registers the recorder scope under the id "recorder"; CreateView returns a new RecorderView only
 * when EditionPolicy allows that id for the given edition, and throws InvalidOperationException
 * otherwise.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;
public sealed class RecorderModule : IScopeModule {
  public string Id => "recorder";
  public string DisplayName => "Recorder";
  public string Description => "Record video and audio with a scrolling thumbnail history";
  public IScopeView CreateView(ProductEdition edition = ProductEdition.Syrono) {
    if (!EditionPolicy.AllowsScope(edition, Id)) throw new InvalidOperationException("Recorder requires a paid edition.");
    return new RecorderView();
  }
  public override string ToString() => DisplayName;
}
