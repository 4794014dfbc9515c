namespace BroadcastMonitor.App;

internal static class ExternalControlCommands
{
    /// <summary>The output.* commands start, stop and re-route outputs, which may take longer than other commands.</summary>
    internal static bool IsOutputCommand(string? command) => command?.StartsWith("output.", StringComparison.Ordinal) == true;
}
