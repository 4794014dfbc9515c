/*
 * Immutable snapshot of switcher state with a connecting flag and message.
 */
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.App;

internal sealed record AtemConfigurationState(SwitcherState Switcher, bool Connecting, string Message);
