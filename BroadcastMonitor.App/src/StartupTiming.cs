/*
 * Records startup milestone times when the app is launched with --startup-timing-file followed by
 * a path. Start resets the state and starts the stopwatch. Each Mark stores the first time seen
 * for a name, in milliseconds, and rewrites the whole JSON file, so the file is complete after
 * every mark. Without the option, or with an invalid path, Mark does nothing.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;

namespace BroadcastMonitor.App;

static class StartupTiming
{
	static readonly Lock sync = new();
	static Stopwatch? elapsed;
	static Dictionary<string, double>? milestones;
	static string? outputPath;
	internal static void Start(string[] args)
	{
		outputPath = null;
		elapsed = null;
		milestones = null;
		var option = Array.IndexOf(args, "--startup-timing-file");
		// A following value that starts with -- counts as another option, so timing stays off.
		if (option < 0 || option + 1 >= args.Length || args[option + 1].StartsWith("--", StringComparison.Ordinal))
			return;
		try { outputPath = Path.GetFullPath(args[option + 1]); } catch (ArgumentException) { return; }
		elapsed = Stopwatch.StartNew();
		milestones = [];
		Mark("Managed entry");
	}
	internal static void Mark(string milestone)
	{
		if (outputPath == null)
			return;
		lock (sync)
		{
			// TryAdd keeps the first time for a repeated milestone, and the trace line shows that
			// stored value.
			milestones!.TryAdd(milestone, elapsed!.Elapsed.TotalMilliseconds);
			Trace.WriteLine($"Startup: {milestone}: {milestones[milestone]:F1} ms");
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
				File.WriteAllText(outputPath, JsonSerializer.Serialize(milestones, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Trace.WriteLine("Could not write startup timings: " + ex.Message);
			}
		}
	}
}
