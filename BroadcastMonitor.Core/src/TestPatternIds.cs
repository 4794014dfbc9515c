namespace BroadcastMonitor.Core;

/// <summary>Stored ids of test patterns that code selects by name.</summary>
internal static class TestPatternIds
{
    internal const string ColourBars = "bars";
}
