/*
 * Probes a list of capture formats one at a time and gathers one result per attempted candidate
 * into a report. Candidates are deduplicated by Id and capped at MaximumFormats per capture
 * method. Each probe gets a linked token that also cancels after a timeout, so a slow format is
 * recorded as failed and testing moves on, while caller cancellation stops the loop. The restore
 * callback runs in a finally block, and any error it raises is returned in the report rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.CommonInputs;

/// <summary>A capture request plus the OpenCV method used to negotiate it. Non-automatic methods prefix the
/// identifier so each variant stays distinct.</summary>
internal sealed record CameraFormatCandidate(CameraCaptureRequest Request, CameraCaptureMethod Method = CameraCaptureMethod.Automatic)
{
    internal string Id => Method == CameraCaptureMethod.Automatic ? Request.Id : $"{Method}/{Request.Id}";
    /// <summary>
    /// Null for Automatic; otherwise it names the method in progress text and in each result.
    /// </summary>
    internal InputSettingChoice? MethodChoice => Method == CameraCaptureMethod.Automatic ? null : new(Method.ToString(), CameraCaptureSettings.Name(Method));
}

/// Probes each candidate format, then always restores the original settings.
internal static class CameraFormatDiagnostics
{
    /// <summary>
    /// Applied per capture method, not to the whole list.
    /// </summary>
    internal const int MaximumFormats = 24;
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// Progress listener failures are logged and never interrupt testing.
    internal static void Report(IProgress<InputFormatDiagnosticProgress>? progress, InputFormatDiagnosticProgress update)
    {
        try { progress?.Report(update); }
        catch (Exception ex) { System.Diagnostics.Trace.TraceError($"Capture diagnostic progress listener failed: {ex}"); }
    }

    /// <summary>
    /// Wraps each request as an Automatic candidate, so the per-method cap here is simply the first
    /// 24 unique requests.
    /// </summary>
    internal static Task<InputFormatDiagnosticReport> RunAsync(
        IReadOnlyList<CameraCaptureRequest> candidates,
        Func<CameraCaptureRequest, CancellationToken, Task<string>> probe,
        Func<Task> restore,
        IProgress<InputFormatDiagnosticProgress>? progress,
        CancellationToken cancellationToken,
        TimeSpan? probeTimeout = null)
        => RunCandidatesAsync(candidates.Select(request => new CameraFormatCandidate(request)).ToList(), (candidate, token) => probe(candidate.Request, token), restore, progress, cancellationToken, probeTimeout);

    internal static async Task<InputFormatDiagnosticReport> RunCandidatesAsync(
        IReadOnlyList<CameraFormatCandidate> candidates,
        Func<CameraFormatCandidate, CancellationToken, Task<string>> probe,
        Func<Task> restore,
        IProgress<InputFormatDiagnosticProgress>? progress,
        CancellationToken cancellationToken,
        TimeSpan? probeTimeout = null)
    {
        var unique = candidates.DistinctBy(candidate => candidate.Id).ToArray();
        // Example: 30 unique Automatic candidates plus 5 of one other method gives 24 + 5 = 29
        // planned; the next line keeps their original order.
        var included = unique.GroupBy(candidate => candidate.Method).SelectMany(group => group.Take(MaximumFormats))
            .Select(candidate => candidate.Id).ToHashSet();
        var planned = unique.Where(candidate => included.Contains(candidate.Id)).ToArray();
        var results = new List<InputFormatDiagnosticResult>();
        // Set when the loop stops early, either before a probe starts or while one is running.
        var cancelled = false;
        string? restorationError = null;
        try
        {
            foreach (var candidate in planned)
            {
                if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
                Report(progress, new(results.Count, planned.Length, $"Testing {candidate.MethodChoice?.DisplayName ?? "capture"} · {candidate.Request.DisplayName}…"));
                // A separate linked source per candidate lets the catch clauses tell a probe
                // timeout from caller cancellation; it is disposed at the end of each iteration.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var timeout = probeTimeout ?? ProbeTimeout;
                deadline.CancelAfter(timeout);
                var format = new InputSettingChoice(candidate.Id, candidate.Request.DisplayName);
                try
                {
                    // Caller cancellation also cancels the deadline, so the caller check must come
                    // first; a timeout only records a failure, and any other exception records its
                    // message.
                    var evidence = await probe(candidate, deadline.Token).ConfigureAwait(false);
                    results.Add(new InputFormatDiagnosticResult(format, true, evidence, candidate.MethodChoice, CameraCaptureSettings.Key(candidate.Method), candidate.Request.Id));
                }
                // A matching camera may wait for a frame that driver does not send; record and keep testing the remaining candidates.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
                catch (OperationCanceledException) when (deadline.IsCancellationRequested)
                    { results.Add(new(format, false, FormattableString.Invariant($"No matching frames received within {timeout.TotalSeconds:0.###} seconds."), candidate.MethodChoice, CameraCaptureSettings.Key(candidate.Method), candidate.Request.Id)); }
                catch (Exception ex) { results.Add(new(format, false, ex.Message, candidate.MethodChoice, CameraCaptureSettings.Key(candidate.Method), candidate.Request.Id)); }
            }
        }
        finally
        {
            Report(progress, new(results.Count, planned.Length, "Restoring original capture settings…"));
            // Runs even after cancellation or an early break, so the camera is put back whatever
            // the probes did.
            try { await restore().ConfigureAwait(false); }
            catch (Exception ex) { restorationError = ex.Message; }
        }
        // Example: if "driver-default" and a 1080p format both succeed, 1080p is suggested; if
        // only "driver-default" succeeds it is used; with no successes the value is null.
        var suggested = results.FirstOrDefault(result => result.FramesReceived && !result.Format.Id.EndsWith("driver-default", StringComparison.Ordinal))?.Format.Id
            ?? results.FirstOrDefault(result => result.FramesReceived)?.Format.Id;
        // The skipped count covers candidates removed by the cap and those never reached after
        // cancellation. Example: 30 unique, 24 planned, cancelled after 10 results gives 20
        // skipped.
        return new(results.ToArray(), suggested, unique.Length - results.Count, cancelled || cancellationToken.IsCancellationRequested, restorationError);
    }
}
