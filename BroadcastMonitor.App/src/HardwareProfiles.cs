using System.Diagnostics;
using System.IO;
using System.Text.Json;
using BroadcastMonitor.Scopes;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BroadcastMonitor.App;

/// <summary>
/// The hardware profile: each installed local model is timed on every device that can run it, and
/// Auto then opens the model on the fastest reliable device, or on the user's override, through
/// InferenceDevices. Trials are saved per model file, so a changed file is measured again.
/// </summary>
internal sealed class HardwareProfiles
{
    internal sealed record Entry(HardwareProfileModel Model, string Key);
    private sealed record Saved(Dictionary<string, HardwareTrial[]> Trials, Dictionary<string, string> Overrides);

    private const int Iterations = 20;
    private readonly string path;
    private readonly Func<IReadOnlyList<InferenceDevice>> discover;
    private readonly Func<IReadOnlyList<HardwareProfileModel>> models;
    private readonly Action? changed;
    private Saved saved = new([], []);

    internal IReadOnlyList<InferenceDevice> Devices { get; private set; } = [];
    internal IReadOnlyList<Entry> Entries { get; private set; } = [];

    /// <param name="identity">The hardware the trials belong to; by default the stable calibration identity.</param>
    /// <param name="changed">Raised after trials or overrides change.</param>
    /// <param name="clock">Stamps new trials; the system clock by default.</param>
    internal HardwareProfiles(string path, Func<IReadOnlyList<InferenceDevice>> discover, Func<string>? identity, Action? changed,
        Func<IReadOnlyList<HardwareProfileModel>> models, TimeProvider? clock)
    {
        (this.path, this.discover, this.models, this.changed) = (path, discover, models, changed);
        Identity = identity ?? (() => CalibrationProfiles.HardwareIdentity(stableProfile: true));
        Clock = clock ?? TimeProvider.System;
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) is { Trials: not null, Overrides: not null } loaded)
                saved = loaded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private Func<string> Identity { get; }
    private TimeProvider Clock { get; }

    /// <summary>Finds the devices and installed models, and opens models on their profiled device from now on.</summary>
    internal void Scan(IProgress<string>? progress)
    {
        progress?.Report("Finding devices and models…");
        Devices = discover();
        var identity = Identity();
        Entries = [.. models().Where(model => model.Assets.All(File.Exists)).Select(model => new Entry(model,
            string.Join('|', [model.Name, identity, .. model.Assets.Select(asset => $"{Path.GetFullPath(asset)}:{new FileInfo(asset).Length}:{File.GetLastWriteTimeUtc(asset).Ticks}")])))];
        InferenceDevices.Selection = Selected;
        InferenceDevices.MeasuredTrial = (model, device) => Trials(EntryFor(model)).FirstOrDefault(trial => trial.Device.Id == device.Id)!;
    }

    internal IReadOnlyList<HardwareTrial> Trials(Entry? entry) => entry is not null && saved.Trials.TryGetValue(entry.Key, out var trials) ? trials : [];
    internal string? Override(Entry entry) => saved.Overrides.GetValueOrDefault(entry.Model.Name);

    /// <summary>The user's device for this model, or the fastest reliable measured one; null keeps the model's own default.</summary>
    internal InferenceDevice? Chosen(Entry entry) =>
        Override(entry) is { } id && Devices.FirstOrDefault(device => device.Id == id) is { } forced ? forced : HardwareTrial.Fastest(Trials(entry))?.Device;

    internal void Remember(Entry entry, IReadOnlyList<HardwareTrial> trials)
    {
        saved.Trials[entry.Key] = [.. trials.Select(trial => trial with { MeasuredUtc = trial.MeasuredUtc ?? Clock.GetUtcNow() })];
        Save();
    }

    internal void SetOverride(Entry entry, string? deviceId)
    {
        if (deviceId is null) saved.Overrides.Remove(entry.Model.Name);
        else saved.Overrides[entry.Model.Name] = deviceId;
        Save();
    }

    private Entry? EntryFor(string model) => Entries.FirstOrDefault(entry =>
        string.Equals(Path.GetFullPath(entry.Model.Path), Path.GetFullPath(model), StringComparison.OrdinalIgnoreCase));

    private InferenceDevice Selected(string model) => (EntryFor(model) is { } entry ? Chosen(entry) : null)!;

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(saved));
        File.Move(path + ".tmp", path, true);
        changed?.Invoke();
    }

    /// <summary>
    /// Times the model on each device that supports it: in a worker process of the given executable
    /// (--hardware-profile), so a failing runtime only fails its trial, or in this process without one.
    /// </summary>
    internal static async Task<HardwareTrial[]> MeasureAsync(Entry entry, IReadOnlyList<InferenceDevice> devices, IProgress<string> progress,
        CancellationToken token, string? executable, Action<HardwareProfileUpdate>? update, TimeSpan? timeout)
    {
        List<HardwareTrial> trials = [];
        foreach (var device in devices.Where(entry.Model.Supports))
        {
            progress.Report($"Measuring {entry.Model.Name} on {device.Name}…");
            update?.Invoke(new(device, "Measuring"));
            HardwareTrial trial;
            try
            {
                trial = executable is null ? await Task.Run(() => Measure(entry.Model, device), token)
                    : await MeasureInWorkerAsync(executable, entry.Model, device, timeout ?? TimeSpan.FromMinutes(3), token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            { trial = new(device, null, ex.Message); }
            update?.Invoke(new(device, "Measured", trial));
            trials.Add(trial);
        }
        return [.. trials];
    }

    private static async Task<HardwareTrial> MeasureInWorkerAsync(string executable, HardwareProfileModel model, InferenceDevice device, TimeSpan timeout, CancellationToken token)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("--hardware-profile");
        start.ArgumentList.Add(JsonSerializer.Serialize((model, device), new JsonSerializerOptions { IncludeFields = true }));
        using var process = Process.Start(start) ?? throw new IOException("Could not start the hardware profile worker.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        using var kill = deadline.Token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        var output = process.StandardOutput.ReadToEndAsync(deadline.Token);
        var error = process.StandardError.ReadToEndAsync(deadline.Token);
        await process.WaitForExitAsync(deadline.Token);
        return process.ExitCode == 0 && JsonSerializer.Deserialize<HardwareTrial>(await output) is { } trial ? trial
            : throw new IOException((await error).Trim() is { Length: > 0 } message ? message : "The hardware profile worker failed.");
    }

    /// <summary>The --hardware-profile worker: times the requested model and device and writes the trial as JSON.</summary>
    internal static int RunWorker(string request)
    {
        var (model, device) = JsonSerializer.Deserialize<(HardwareProfileModel, InferenceDevice)>(request, new JsonSerializerOptions { IncludeFields = true });
        Console.Out.Write(JsonSerializer.Serialize(Measure(model, device)));
        return 0;
    }

    /// <summary>Opens the model on the device, then times one warm-up and twenty runs on a black input.</summary>
    internal static HardwareTrial Measure(HardwareProfileModel model, InferenceDevice device)
    {
        if (model.Whisper) throw new NotSupportedException("Whisper models are timed by the transcription calibration.");
        var setup = Stopwatch.StartNew();
        using var session = ProfiledModelSession.Open(model, device);
        var inputs = session.InputMetadata.Select(input => input.Value.ElementType == typeof(float)
            ? NamedOnnxValue.CreateFromTensor(input.Key, new DenseTensor<float>(Shape(input.Value.Dimensions, model)))
            : throw new NotSupportedException($"Input {input.Key} is not a float tensor.")).ToArray();
        using (session.Run(inputs)) { }
        var setupMs = setup.Elapsed.TotalMilliseconds;
        var times = new double[Iterations];
        for (var run = 0; run < Iterations; run++)
        {
            var timer = Stopwatch.StartNew();
            using (session.Run(inputs)) { }
            times[run] = timer.Elapsed.TotalMilliseconds;
        }
        Array.Sort(times);
        return new(device, new CalibrationTiming(setupMs, times[Iterations / 2], times[^1]), null)
        {
            TimingBoundary = "Model run", P95Ms = times[(int)Math.Ceiling(Iterations * .95) - 1], MeanMs = times.Average(),
            Iterations = Iterations, MeasuredUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>Free dimensions become the batch of one and the model's height and width (NCHW or NHWC).</summary>
    private static int[] Shape(int[] dimensions, HardwareProfileModel model) =>
        [.. dimensions.Select((size, axis) => size > 0 ? size : axis switch
        {
            1 when dimensions.Length == 4 && dimensions[3] == 3 => model.Height,
            2 when dimensions.Length == 4 => dimensions[3] == 3 ? model.Width : model.Height,
            3 => model.Width,
            _ => 1
        })];
}
