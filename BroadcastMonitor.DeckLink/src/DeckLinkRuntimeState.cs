/*
 * Lists the states a DeckLink runtime check can report.
 */
namespace BroadcastMonitor.DeckLink;

internal enum DeckLinkRuntimeState { Compatible, Outdated, NotInstalled, Unknown }
