/*
 * Loads up to eight recent saved performance sessions from a local folder, validates each one, and
 * turns it into a labelled choice, counting files that could not be used. Version 1 files first
 * have a null workload mode turned into an empty string, then go through the same checks as
 * version 2. Helpers format the power state and an approximate 95th percentile from a 20-bucket
 * histogram. The row record exposes one summary as display columns, a derived standard deviation
 * and a search filter.
 */
using System.IO;
using System.Linq;

namespace BroadcastMonitor.App;

internal static class PerformanceSummaryData
{
    internal static PerformanceSessionHistory LoadHistory(
        string? directory = null,
        int? currentProcess = null)
    {
        directory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BroadcastMonitor",
            "Performance");
        var choices = new List<PerformanceSessionChoice>();
        var unreadable = 0;
        try
        {
            if (!Directory.Exists(directory))
                return new([], 0);
            // The running process's own file is skipped; for process 4120 that is
            // "session-4120.json".
            var current = $"session-{currentProcess ?? Environment.ProcessId}.json";
            // Files are sorted newest first and cut to eight after that exclusion, so rejected
            // files still use up some of the eight.
            foreach (var file in new DirectoryInfo(directory)
                .EnumerateFiles("session-*.json")
                .Where(file => file.Name != current)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Take(8))
            {
                try
                {
                    // Sharing Read and Delete lets other readers open the file, and lets it be
                    // deleted, while it is being read here.
                    using var stream = new FileStream(
                        file.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Delete);
                    // The limit is 1 << 20 = 1,048,576 bytes and is checked before parsing; the
                    // exception is caught below and the file counts as unreadable.
                    if (stream.Length > (1 << 20))
                        throw new InvalidDataException("Session exceeds the size limit.");
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<PerformanceSessionFile>(
                        stream, new System.Text.Json.JsonSerializerOptions { MaxDepth = 16 });
                    // Only version 1 files with at most 256 summaries are normalized. Null entries
                    // stay null, so Valid still rejects them.
                    if (parsed?.Version == 1 && parsed.Summaries is { Length: <= 256 })
                        parsed = parsed with { Summaries = [.. parsed.Summaries.Select(Normalize)] };
                    // This needs a non-null file of version 1 or 2 with a non-null list of at most
                    // 256 summaries. A single invalid summary rejects the whole file.
                    if (parsed is not { Version: 1 or 2, Summaries.Length: <= 256 } ||
                        !Text(parsed.AppVersion, 64) ||
                        parsed.Summaries.Any(summary => !Valid(summary)))
                    {
                        throw new InvalidDataException("Unsupported or invalid session.");
                    }
                    choices.Add(new(
                        file.Name,
                        $"{parsed.UpdatedUtc.ToLocalTime():g} · v{parsed.AppVersion} · " +
                        $"{parsed.Summaries.Length} groups · {file.Name}",
                        parsed.Summaries));
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or
                    System.Text.Json.JsonException or NotSupportedException or InvalidDataException)
                {
                    // Each rejected file adds one. Exception types not listed here escape the
                    // method.
                    unreadable++;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure while listing the folder adds one, and the choices collected so far are
            // still returned.
            unreadable++;
        }
        return new(choices.ToArray(), unreadable);
    }

    private static BroadcastMonitor.Core.PerformanceSummary? Normalize(
        BroadcastMonitor.Core.PerformanceSummary? summary)
    {
        if (summary is null)
            return null;
        return summary with { Workload = summary.Workload with { Mode = summary.Workload.Mode ?? "" } };
    }

    /// <summary>
    /// A summary needs a positive count, a finite positive mean, a finite non-negative M2, and
    /// exactly 20 non-negative buckets.
    /// </summary>
    private static bool Valid(BroadcastMonitor.Core.PerformanceSummary? summary)
    {
        if (summary is null || summary.Power is null ||
            summary.Count <= 0L ||
            !double.IsFinite(summary.MeanMilliseconds) ||
            summary.MeanMilliseconds <= 0d ||
            !double.IsFinite(summary.M2) || summary.M2 < 0d ||
            summary.Histogram is not { Length: 20 } ||
            summary.Histogram.Any(count => count < 0))
        {
            return false;
        }
        var total = 0L;
        foreach (var count in summary.Histogram)
        {
            // Overflow is tested before adding, so a bucket sum too large for a long rejects the
            // summary instead of wrapping.
            if (count > long.MaxValue - total)
                return false;
            total += count;
        }
        var w = summary.Workload;
        // The buckets must add up to Count; for example, buckets summing to 50 with Count 50 pass.
        return total == summary.Count &&
            w.Width >= 0 && w.Height >= 0 && w.TargetWidth >= 0 && w.TargetHeight >= 0 &&
            w.SampleRate >= 0 && Text(w.Operation, 256) && Text(w.Backend, 1024) &&
            Text(w.Format, 256) && Text(w.Mode, 4096) &&
            Enum.IsDefined(w.Stage) && Text(w.Resource, 1024) &&
            Text(summary.Power.Source, 64) && Text(summary.Power.Mode, 128);
    }

    /// <summary>
    /// Null fails, and the length limit is inclusive.
    /// </summary>
    private static bool Text(string? text, int length) => text is not null && text.Length <= length;

    internal static string PowerLabel(BroadcastMonitor.Core.PerformancePowerState? power) => power is null
        ? "Waiting for power information"
        : $"{power.Source} · {ModeLabel(power.Mode)} · " +
            $"energy saver {(power.EnergySaver ? "on" : "off")}";

    /// <summary>
    /// Only the two known mode names are reworded; any other value is shown unchanged.
    /// </summary>
    private static string ModeLabel(string mode) => mode switch
    {
        "BestEfficiency" => "Best efficiency",
        "BestPerformance" => "Best performance",
        _ => mode
    };

    /// <summary>
    /// The target is ceil(Count × 0.95); Count 20 gives 19. Bucket i has the upper bound 0.125 ×
    /// 2^i, so bucket 3 prints "≤ 1". The loop returns at the first bucket where the running total
    /// reaches the target. The dash shows only if the buckets add up to less than the target.
    /// </summary>
    internal static string P95(BroadcastMonitor.Core.PerformanceSummary summary)
    {
        var needed = (long)Math.Ceiling(summary.Count * 0.95);
        var seen = 0L;
        for (var i = 0; i < summary.Histogram.Length; i++)
        {
            seen += summary.Histogram[i];
            if (seen >= needed)
            {
                return i == 19
                    ? "> 32768"
                    : $"≤ {(0.125 * Math.Pow(2, i)).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)}";
            }
        }
        return "—";
    }
}

internal sealed record PerformanceSummaryRow(BroadcastMonitor.Core.PerformanceSummary Summary)
{
    public string Operation => Summary.Workload.Operation;
    public string Backend => Summary.Workload.Backend;
    public string Stage => Summary.Workload.Stage == BroadcastMonitor.Core.PerformanceStage.Unspecified
        ? "Unspecified / legacy"
        : Summary.Workload.Stage.ToString();
    public string Resource => string.IsNullOrEmpty(Summary.Workload.Resource)
        ? "Not classified"
        : Summary.Workload.Resource;
    public string Power => PerformanceSummaryData.PowerLabel(Summary.Power);
    /// <summary>
    /// A width of zero or less means no size was recorded.
    /// </summary>
    public string Input => Summary.Workload.Width <= 0
        ? "—" : $"{Summary.Workload.Width} × {Summary.Workload.Height}";
    public string Target => Summary.Workload.TargetWidth <= 0
        ? "—" : $"{Summary.Workload.TargetWidth} × {Summary.Workload.TargetHeight}";
    public string Format => Summary.Workload.SampleRate <= 0
        ? Summary.Workload.Format
        : $"{Summary.Workload.Format} · {Summary.Workload.SampleRate:N0} Hz";
    public string Mode => Summary.Workload.Mode;
    public long Samples => Summary.Count;
    public double Mean => Summary.MeanMilliseconds;
    /// <summary>
    /// M2 / (Count − 1); with one sample there is no spread, so the value is null.
    /// </summary>
    public double? StandardDeviation => Summary.Count <= 1
        ? null : Math.Sqrt(Summary.M2 / (Summary.Count - 1L));
    public string P95 => PerformanceSummaryData.P95(Summary);
    /// <summary>
    /// Twenty or more samples count as observed.
    /// </summary>
    public string Evidence => Samples >= 20 ? "Observed" : "Few samples";
    public DateTime LastSeen => Summary.LastSeenUtc.ToLocalTime();

    /// <summary>
    /// A blank search matches every row. Otherwise the trimmed text is looked for, ignoring case,
    /// inside eight display columns; "hz" matches a Format that shows a sample rate.
    /// </summary>
    public bool Matches(string search) => string.IsNullOrWhiteSpace(search) ||
        new[] { Operation, Backend, Stage, Resource, Mode, Format, Input, Target }
            .Any(value => value?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                ?? false);
}
