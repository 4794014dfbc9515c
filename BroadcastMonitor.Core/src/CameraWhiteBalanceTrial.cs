/*
 * Searches a camera's temperature and tint for the setting that gives the lowest measured chroma
 * on a reference, using a coarse-to-fine search along one axis at a time. RunAsync snapshots every
 * camera parameter into original and expected, measures a baseline, and then for each phase steps
 * each axis one way or the other from the current best. It keeps a candidate only when chroma
 * drops by more than the measurement noise. Every write goes through Set, which updates expected
 * and polls readback, and each verified read is compared against expected so that any outside
 * change aborts the run. RestoreAsync puts written axes back unless someone else has since changed
 * them, and CopyAsync applies a finished result to another camera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BroadcastMonitor.Core;

public sealed class CameraWhiteBalanceTrial
{
    /// <summary>
    /// How long Set and RestoreAsync keep polling before they accept that the camera did not take a
    /// value.
    /// </summary>
    private static readonly TimeSpan ReadbackWindow = TimeSpan.FromSeconds(3);
    private ICameraControl camera; private Func<CancellationToken, Task<WhiteBalanceMeasurement>> measure;
    /// <summary>
    /// Budget counts every measured sample including the baseline; Target is the ceiling that both
    /// chroma and noise must meet for Reached.
    /// </summary>
    private const string Temperature = "temperature", Tint = "tint"; private const int Budget = 25; private const double Target = 0.004; private Dictionary<string, CameraParameter>? original;
    /// <summary>
    /// expected holds the raw value each parameter should currently read back, and Set changes it
    /// before writing; attempted records which axes were ever written, so RestoreAsync knows what
    /// to undo.
    /// </summary>
    private readonly Dictionary<string, ulong> expected; private readonly HashSet<string> attempted;

    public CameraWhiteBalanceTrial(ICameraControl camera, Func<CancellationToken, Task<WhiteBalanceMeasurement>> measure) { this.camera = camera; this.measure = measure; expected = new(StringComparer.Ordinal); attempted = new(StringComparer.Ordinal); }
    public async Task<WhiteBalanceResult> RunAsync(IProgress<string>? progress, CancellationToken token)
    {
        // An instance runs once: original is only ever assigned here and in CopyAsync.
        if (original is not null) throw new InvalidOperationException("This adjustment has already started.");
        original = await Read(token);
        var temperature = Axis(Temperature); var tint = Axis(Tint);
        // Values of all parameters, not only the two axes, are recorded, so Verify notices a
        // change to any other control.
        foreach (var (id, parameter) in original) expected.Add(id, Value(parameter));
        progress?.Report("Measuring the selected reference…");
        var baseline = await measure(token); await VerifyAsync(token);
        var best = baseline; var bestT = temperature; var bestI = tint; int count = 1; bool clippingLimited = false, readbackLimited = false;
        // Visited points are keyed by raw values so the same temperature/tint pair is never
        // measured twice across phases.
        var visited = new HashSet<(ulong, ulong)> { (Value(bestT), Value(bestI)) };
        // Each pair is a step divisor and a cumulative sample limit; with int.MaxValue the step
        // becomes a single unit. Because count starts at 1 for the baseline, the phases allow 10,
        // 6, 4 and 4 more samples.
        foreach (var (divisor, limit) in new[] { (8, 11), (24, 17), (72, 21), (int.MaxValue, Budget) })
        {
            bool improved;
            do
            {
                improved = false;
                foreach (var id in new[] { Temperature, Tint })
                {
                    var center = id == Temperature ? bestT : bestI;
                    foreach (int direction in new[] { -1, 1 })
                    {
                        if (Reached(best) || count >= limit) break;
                        var candidate = Candidate(center, divisor, direction);
                        if (candidate is null || candidate == Value(center)) continue;
                        // Only the axis being probed moves; the other stays at its best value.
                        var t = id == Temperature ? candidate.Value : Value(bestT); var i = id == Tint ? candidate.Value : Value(bestI);
                        if (!visited.Add((t, i))) continue;
                        count++;
                        progress?.Report($"Testing temperature and tint · sample {count} of up to {Budget}…");
                        // allowUnchanged makes a camera that keeps its old value a skip rather
                        // than an error.
                        if (!await Set(Temperature, t, token, allowUnchanged: true) || !await Set(Tint, i, token, allowUnchanged: true))
                        {
                            // A camera may publish a limit outside its settable step range. Never measure a setting the camera did not confirm.
                            readbackLimited = true;
                            progress?.Report("The camera kept its previous value. Skipping that setting…");
                            // Set returns at once for a value already equal to expected, so only
                            // the axis that moved is written back.
                            await Set(Temperature, Value(bestT), token); await Set(Tint, Value(bestI), token);
                            continue;
                        }
                        await Task.Delay(350, token); await VerifyAsync(token);
                        WhiteBalanceMeasurement candidateMeasurement;
                        // After clipping, the best setting is restored and measured again, and
                        // that measurement is discarded; it is taken so that the next candidate
                        // starts from the best state.
                        try { candidateMeasurement = await measure(token); } catch (WhiteBalanceClippingException) { clippingLimited = true; progress?.Report("That setting clipped the reference. Returning to the best setting before continuing…"); await VerifyAsync(token); await Set(Temperature, Value(bestT), token); await Set(Tint, Value(bestI), token); await Task.Delay(350, token); await measure(token); await VerifyAsync(token); continue; }
                        var verified = await ReadVerifiedAsync(token);
                        // A gain must beat the larger noise figure and 0.0007: best 0.010,
                        // candidate 0.008, noise 0.0005 gives 0.002 > 0.0007, so the candidate is
                        // accepted using the read-back axis values.
                        if (best.Chroma - candidateMeasurement.Chroma > Math.Max(0.0007, Math.Max(best.Noise, candidateMeasurement.Noise))) { best = candidateMeasurement; bestT = verified[Temperature]; bestI = verified[Tint]; improved = true; }
                    }
                }
            } while (improved && count < limit && !Reached(best));
            // Phases end early once the target is met or the whole budget is used.
            if (Reached(best) || count >= Budget) break;
        }
        // Leave the camera on the truly best verified candidate, then refresh the displayed evidence from that state.
        progress?.Report("Verifying the best setting…"); await Set(Temperature, Value(bestT), token); await Set(Tint, Value(bestI), token); await Task.Delay(350, token);
        best = await measure(token); await VerifyAsync(token);
        // The final state may be worse than the baseline only by the combined noise, and by at
        // least 0.002: a baseline of 0.010 with noise 0.0005 + 0.0005 allows up to 0.012.
        if (best.Chroma > baseline.Chroma + Math.Max(0.002, baseline.Noise + best.Noise)) throw new InvalidOperationException("The reference changed before the best result could be verified.");
        return new(bestT.DisplayValue, bestI.DisplayValue, baseline.Chroma, best.Chroma, Reached(best), Value(bestT), Value(bestI), best.U, best.V, clippingLimited, readbackLimited);
    }

    public async Task VerifyAsync(CancellationToken token) => await ReadVerifiedAsync(token);
    private async Task<Dictionary<string, CameraParameter>> ReadVerifiedAsync(CancellationToken token) { var now = await Read(token); Verify(now); return now; }
    private void Verify(Dictionary<string, CameraParameter> now, string? pending = null)
    {
        // Fails when the parameter count differs, when any expected parameter is missing or has
        // changed (except the axis currently being written, passed as pending), or when either
        // axis is no longer writable.
        if (now.Count != expected.Count || expected.Any(p => !now.TryGetValue(p.Key, out var live) || (p.Key != pending && Value(live) != p.Value)) || !now[Temperature].Writable || !now[Tint].Writable) throw new InvalidOperationException("Camera settings changed during Auto WB.");
    }

    public async Task RestoreAsync()
    {
        if (attempted.Count == 0) return;
        // The linked source gets its own 8-second limit, so a restore still runs after the
        // caller's token is cancelled.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None); timeout.CancelAfter(TimeSpan.FromSeconds(8));
        var failed = new List<string>();
        foreach (var id in new[] { Temperature, Tint }.Where(attempted.Contains))
        {
            try
            {
                var now = await Read(timeout.Token);
                var start = original![id];
                if (now.TryGetValue(id, out var live) && Value(live) == Value(start)) continue;
                // Another actor changed the temperature or white-balance mode; leave their chosen calibration untouched.
                if (live is null || Value(live) != expected[id] || (original.TryGetValue("white-balance", out var mode) && (!now.TryGetValue(mode.Id, out var liveMode) || liveMode.Value != mode.Value)))
                { failed.Add(start.Label); continue; }
                await camera.SetParameterAsync(id, Value(start), timeout.Token);
                // Cameras may briefly publish the commanded value ordinary reads. Wait for the original value before accepting failure.
                long restoreStarted = Stopwatch.GetTimestamp();
                while (true)
                {
                    now = await Read(timeout.Token);
                    if (now.TryGetValue(id, out live) && Value(live) == Value(start)) break;
                    // Failure is recorded only after a readback window with no original value
                    // seen; reads come every 100 ms.
                    if (Stopwatch.GetElapsedTime(restoreStarted) >= ReadbackWindow) { failed.Add(start.Label); break; }
                    await Task.Delay(100, timeout.Token);
                }
            }
            catch (Exception) { failed.Add(original![id].Label); }
        }
        if (failed.Count > 0) throw new InvalidOperationException("Could not verify restoration of " + string.Join(" and ", failed) + ". Check the camera controls.");
    }

    /// <summary>
    /// Applies a finished result to a different camera after checking that camera can represent
    /// both values; a failed write triggers a restore, and both error messages are combined.
    /// </summary>
    public static async Task CopyAsync(ICameraControl destination, WhiteBalanceResult result, CancellationToken token)
    {
        // This path only reads and sets, so measure is never called.
        var trial = new CameraWhiteBalanceTrial(destination, null!);
        trial.original = await trial.Read(token);
        var t = trial.Axis(CameraWhiteBalanceTrial.Temperature); var i = trial.Axis(CameraWhiteBalanceTrial.Tint);
        if (!Supports(t, result.TemperatureValue) || !Supports(i, result.TintValue)) throw new InvalidOperationException("This camera does not support the selected temperature and tint.");
        foreach (var pair in trial.original!) trial.expected.Add(pair.Key, Value(pair.Value));
        try { await trial.Set(Temperature, result.TemperatureValue, token); await trial.Set(Tint, result.TintValue, token); await trial.VerifyAsync(token); }
        catch (Exception error) { try { await trial.RestoreAsync(); } catch (Exception restoreError) { throw new InvalidOperationException($"{error.Message} {restoreError.Message}", error); } throw; }
    }

    /// <summary>
    /// Range parameters carry a signed Number, which is reinterpreted as ulong bits so both kinds
    /// of parameter compare as ulong.
    /// </summary>
    private static ulong Value(CameraParameter p) => p.IsRange ? unchecked((ulong)p.Number) : p.Value;
    private static bool Supports(CameraParameter axis, ulong raw)
    {
        // A range value must lie on the step grid: minimum 2000 and step 50 accept 5600, because
        // 3600 % 50 == 0.
        long signed = unchecked((long)raw); return axis.IsRange ? signed >= axis.Minimum && signed <= axis.Maximum && (signed - axis.Minimum) % axis.Step == 0 : axis.Choices.Any(c => c.Value == raw);
    }

    /// <summary>
    /// An axis qualifies only if it is writable and either a range with a positive step and a span,
    /// or a list of at least two choices.
    /// </summary>
    private CameraParameter Axis(string id) => original!.TryGetValue(id, out var p) && p.Writable && (p.IsRange && p.Step > 0 && p.Maximum > p.Minimum || p.Choices.Count > 1) ? p : throw new InvalidOperationException("Auto WB needs writable temperature and tint. Select a manual white balance mode on the camera and try again.");

    private async Task<bool> Set(string id, ulong value, CancellationToken token, bool allowUnchanged = false)
    {
        // A value already expected needs no write and counts as confirmed.
        var previous = expected[id]; if (value == previous) return true;
        // The current state is verified before writing, and expected is updated first so that
        // Verify(now, id) tolerates the pending axis.
        var current = await ReadVerifiedAsync(token); var setting = current[id]; attempted.Add(id); expected[id] = value;
        await camera.SetParameterAsync(id, value, token);
        var started = Stopwatch.GetTimestamp(); bool remainedUnchanged = true, retried = false;
        while (true)
        {
            var now = await Read(token); Verify(now, id);
            var p = now[id];
            var actual = Value(p); if (actual == value) return true;
            // Any read showing a third value means the camera moved rather than ignored the write,
            // so a timeout then throws instead of skipping.
            remainedUnchanged &= actual == previous;
            if (Stopwatch.GetElapsedTime(started) >= ReadbackWindow)
            {
                if (allowUnchanged && remainedUnchanged)
                {
                    // One retry covers a held burst while still failing closed if the camera keeps rejecting the value.
                    if (!retried) { retried = true; await camera.SetParameterAsync(id, value, token); started = Stopwatch.GetTimestamp(); continue; }
                    // expected is reverted so that later Verify calls match what the camera still
                    // reports.
                    expected[id] = previous;
                    return false;
                }
                // Ranges are shown as numbers, with " K" for temperature; choices are shown by
                // label, or by the raw value if no label matches.
                var requested = setting.IsRange ? unchecked((long)value) + (id == Temperature ? " K" : "") : setting.Choices.FirstOrDefault(c => c.Value == value)?.Label ?? value.ToString();
                throw new InvalidOperationException($"The camera did not confirm {setting.Label}. Requested {requested}; camera reported {p.DisplayValue}.");
            }
            await Task.Delay(150, token);
        }
    }

    private async Task<Dictionary<string, CameraParameter>> Read(CancellationToken token) => (await camera.ReadParametersAsync(token)).ToDictionary(p => p.Id, StringComparer.Ordinal);
    private static ulong? Candidate(CameraParameter axis, int divisor, int direction)
    {
        if (axis.IsRange)
        {
            long steps = (axis.Maximum - axis.Minimum) / axis.Step;
            long current = (axis.Number - axis.Minimum) / axis.Step;
            // Example: range 2500–10000, step 100, current 5600: steps 75, current index 31,
            // divisor 8 gives a move of 9, so +1 yields index 40, which is 6500. The result is
            // clamped to the ends of the range.
            long next = Math.Clamp(current + direction * Math.Max(1, steps / divisor), 0, steps);
            return unchecked((ulong)(axis.Minimum + next * axis.Step));
        }
        // Returns null when the current value is not among the choices, and the search then skips
        // it.
        var choices = axis.Choices.ToList(); int index = choices.FindIndex(c => c.Value == axis.Value);
        return index < 0 ? null : choices[Math.Clamp(index + direction * Math.Max(1, (choices.Count - 1) / divisor), 0, choices.Count - 1)].Value;
    }

    /// <summary>
    /// Both chroma and noise must be at or below Target.
    /// </summary>
    private static bool Reached(WhiteBalanceMeasurement value) => value.Chroma <= Target && value.Noise <= Target;
}
