using System.Globalization;
using System.IO;

namespace BroadcastMonitor.App;

/// <summary>
/// The diagnostic launch flags: --test-harness (an isolated session without saved settings,
/// registration, updates or crash prompts), --object-selection-model &lt;dir&gt; with an optional
/// --object-selection-adapter &lt;index&gt;, --resource-log and --signal-trace &lt;file&gt;. Other
/// arguments are left to the rest of startup. A malformed option throws ArgumentException.
/// </summary>
internal sealed class DiagnosticLaunchOptions
{
    internal bool IsTestHarness { get; private init; }
    internal string? ObjectSelectionModelDirectory { get; private init; }
    /// <summary>-1 lets the model choose its adapter.</summary>
    internal int ObjectSelectionAdapter { get; private init; } = -1;
    internal bool ResourceLog { get; private init; }
    internal string? SignalTracePath { get; private init; }

    internal static DiagnosticLaunchOptions Parse(IReadOnlyList<string> args)
    {
        bool harness = false, resources = false;
        string? model = null, trace = null;
        int? adapter = null;
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--test-harness": harness = true; break;
                case "--resource-log": resources = true; break;
                case "--object-selection-model": model = Value(args, ref i); break;
                case "--signal-trace": trace = Value(args, ref i); break;
                case "--object-selection-adapter":
                    adapter = int.TryParse(Value(args, ref i), NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                        ? index : throw new ArgumentException("--object-selection-adapter needs a GPU adapter index (0 or more).");
                    break;
            }
        }
        if (adapter is not null && model is null)
            throw new ArgumentException("--object-selection-adapter is used only with --object-selection-model.");
        return new()
        {
            IsTestHarness = harness, ResourceLog = resources, SignalTracePath = trace,
            ObjectSelectionModelDirectory = model, ObjectSelectionAdapter = adapter ?? -1
        };
    }

    /// <summary>Checks the options against this computer before anything starts.</summary>
    internal void Apply()
    {
        if (ObjectSelectionModelDirectory is not null && !Directory.Exists(ObjectSelectionModelDirectory))
            throw new ArgumentException($"The object-selection model folder {ObjectSelectionModelDirectory} does not exist.");
        if (SignalTracePath is not null && !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(SignalTracePath))))
            throw new ArgumentException($"The signal trace folder for {SignalTracePath} does not exist.");
    }

    private static string Value(IReadOnlyList<string> args, ref int index) =>
        ++index < args.Count && !args[index].StartsWith("--", StringComparison.Ordinal)
            ? args[index] : throw new ArgumentException($"{args[index - 1]} needs a value.");
}
