/*
 * Immutable record of a recorder's state, destination, message and start availability.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace BroadcastMonitor.Scopes;

internal sealed record RecorderControlState(
  string State, string Destination, string Message, bool CanStart);
