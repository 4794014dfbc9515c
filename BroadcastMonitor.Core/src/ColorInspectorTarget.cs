namespace BroadcastMonitor.Core;

/// <summary>
/// Establishes the color inspector target.
/// </summary>
/// <param name="Name">The human-readable name of the entity.</param>
public sealed record ColorInspectorTarget(
	string Id,
	string Name,
	double Hue,
	double Minimum,
	double Maximum);
