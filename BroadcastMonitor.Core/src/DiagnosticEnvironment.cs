namespace BroadcastMonitor.Core;

/// <summary>Optional process configuration gated by an AppContext switch.</summary>
public static class DiagnosticEnvironment
{
    /// <summary>Returns a variable only when diagnostics are explicitly enabled.</summary>
    public static string? GetVariable(string name) =>
        AppContext.TryGetSwitch("BroadcastMonitor.DiagnosticEnvironment", out var enabled) && enabled
            ? Environment.GetEnvironmentVariable(name)
            : null;
}
