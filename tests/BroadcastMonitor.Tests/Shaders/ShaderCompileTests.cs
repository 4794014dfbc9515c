using System.Diagnostics;
using System.Text.RegularExpressions;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Shaders;

/// <summary>Skips when Debian's glslang-tools is absent (.ci/run installs it).</summary>
public sealed class GlslangFactAttribute : FactAttribute
{
    public GlslangFactAttribute()
    {
        if (ShaderCompileTests.Validator is null)
            Skip = "glslangValidator (Debian glslang-tools) is not installed; the HLSL front end is needed to compile the shaders.";
    }
}

public class ShaderCompileTests
{
    internal static readonly string? Validator = Environment.GetEnvironmentVariable("PATH")?
        .Split(Path.PathSeparator).Select(directory => Path.Combine(directory, "glslangValidator")).FirstOrDefault(File.Exists);

    // Every entry point the Direct3D renderers compile from <app>/Shaders, with the profile they ask
    // for, the constant buffers the C# binds (name:register:bytes) and the thread-group size its
    // Dispatch counts assume.
    private static readonly string[] EntryPoints =
    [
        "AudioHistory|FilterCS|cs_5_0|Plot:0:64|64,1",
        "AudioHistory|LineVS|vs_5_0|Plot:0:64,Colors:1:1072|",
        "AudioHistory|LinePS|ps_5_0|Plot:0:64|",
        "AudioRta|ScreenVS|vs_5_0||",
        "AudioRta|RtaPS|ps_5_0|Rta:0:1088|",
        "BitmapPresenter|VSMain|vs_4_0||",
        "BitmapPresenter|VSPictureViewport|vs_4_0|Viewport:0:16|",
        "BitmapPresenter|PSMain|ps_4_0|Inspection:1:16|",
        "BitmapPresenter|PSOutput|ps_4_0||",
        "BitmapPresenter|PSOutputOverlay|ps_4_0|Inspection:1:16|",
        "BitmapPresenter|PSInspection|ps_4_0|Inspection:1:16|",
        "BitmapPresenter|PSPictureGradeSplit|ps_4_0|Inspection:1:16,Comparison:2:32|",
        "IntelImageInput|Prepare|cs_5_0|Geometry:0:32|16,16",
        "LutProcess|CSMain|cs_5_0|Lut:0:64|16,16",
        "LutProcess|CSMain12|cs_5_0|Lut:0:64|16,16",
        "LutProcess|CSMain16|cs_5_0|Lut:0:64|16,16",
        "OutputLut|PSMain|ps_4_0|Lut:0:48|",
        "PictureHistory|PictureVS|vs_5_0|Slab:0:48|",
        "PictureHistory|PicturePS|ps_5_0|Slab:0:48|",
        "PictureHistory|BackgroundPS|ps_5_0||",
        "PictureProcess|CSMain|cs_5_0|Picture:0:176|16,16",
        "PictureProcess|CSComparison|cs_5_0|Picture:0:176|16,16",
        "ScopeColorEffect|Main|ps_2_0||",
        "TemporalHistory|TemporalVS|vs_5_0|Slice:0:64|",
        "TemporalHistory|TemporalPS|ps_5_0||",
        "VideoInspection|Analyze|cs_5_0|Inspection:0:288|256,1",
        "VideoInspection|ReduceStatistics|cs_5_0|Inspection:0:288|256,1",
        "VideoInspection|Resolve|cs_5_0|Inspection:0:288|16,16",
        "VolumeScope|VolumeTraceVS|vs_5_0|Reader:0:208,Camera:1:144|",
        "VolumeScope|VolumeMeshVS|vs_5_0|Camera:1:144|",
        "VolumeScope|VolumeTracePS|ps_5_0||",
        "VolumeScope|VolumeMeshPS|ps_5_0||",
        "VolumeScope|VolumeCompositePS|ps_5_0||",
        "ScopeTrace|TraceVS|vs_5_0|Trace:0:224,VectorLayout:6:48|",
        "ScopeTrace|ScreenVS|vs_5_0||",
        "ScopeTrace|TracePS|ps_5_0|Trace:0:224|",
        "ScopeTrace|CompositePS|ps_5_0|Trace:0:224,Contrast:7:16,VectorLayout:6:48|",
        "ScopeTrace|DensityPS|ps_5_0|Trace:0:224,Contrast:7:16,VectorLayout:6:48|",
        "ScopeTrace|TracePresentPS|ps_5_0|Persistence:1:16|",
        "ScopeTrace|ScalarTracePS|ps_5_0|Trace:0:224|",
        "ScopeTrace|ScalarCompositePS|ps_5_0|Trace:0:224,Contrast:7:16,VectorLayout:6:48|",
        "ScopeTrace|AccumulateCS|cs_5_0|Trace:0:224,VectorLayout:6:48|16,16",
        "ScopeTrace|PeakCS|cs_5_0||16,16",
        "ScopeTrace|PhaseVS|vs_5_0|Phase:2:64|",
        "ScopeTrace|PhaseHistoryPS|ps_5_0|Persistence:1:16|",
        "ScopeTrace|PhasePresentPS|ps_5_0|Phase:2:64|",
        "ScopeTrace|QuadVS|vs_5_0|Trace:0:224|",
        "ScopeTrace|QuadGS|gs_5_0|Trace:0:224|",
        "ScopeTrace|TiledWaveVS|vs_5_0|Trace:0:224,Tile:5:16,VectorLayout:6:48|",
        "ScopeTrace|WaveMaskedCompositePS|ps_5_0|Trace:0:224,Contrast:7:16|",
        "ScopeTrace|WaveMonoPS|ps_5_0|Trace:0:224|",
        "ScopeTrace|WavePairPS|ps_5_0|Trace:0:224|",
        "ScopeTrace|WaveMonoCompositePS|ps_5_0|Trace:0:224,Contrast:7:16|",
        "ScopeTrace|WavePairCompositePS|ps_5_0|Trace:0:224,Contrast:7:16|",
        "ScopeTrace|DiscardTracePS|ps_5_0|Trace:0:224|",
        "ScopeTrace|DiscardScalarTracePS|ps_5_0|Trace:0:224|",
        "ScopeTrace|PreparedTraceVS|vs_5_0|Trace:0:224,VectorLayout:6:48|",
        "ScopeTrace|PreparedTracePS|ps_5_0|Trace:0:224|",
        "ScopeTrace|PreparedScalarTracePS|ps_5_0|Trace:0:224|",
        "ScopeTrace|TraceStripVS|vs_5_0|Trace:0:224,VectorLayout:6:48|",
        "ScopeTrace|TracePointVS|vs_5_0|Trace:0:224,VectorLayout:6:48|",
        "ScopeTrace|TraceGS|gs_5_0|Trace:0:224|",
    ];

    // The comparison shaders are named after ComparisonDisplay (GreenMagenta takes the bare name).
    private static readonly string[] ComparisonDisplays =
    [
        "Mix", "", "BlueYellow", "RedCyan", "Difference", "Split", "AmberBlue", "RoseTeal", "GreenMagentaChannels",
        "BlueYellowChannels", "RedCyanChannels", "Source1", "Source2", "SideBySide",
    ];

    private static string ShaderDirectory()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var shaders = Path.Combine(directory.FullName, "BroadcastMonitor.Scopes", "Shaders");
            if (Directory.Exists(shaders)) return shaders;
        }
        throw new DirectoryNotFoundException("BroadcastMonitor.Scopes/Shaders not found above the test output.");
    }

    private static (int Exit, string Output) Compile(string file, string entry, string profile)
    {
        var stage = profile[..2] switch { "vs" => "vert", "ps" => "frag", "gs" => "geom", _ => "comp" };
        var start = new ProcessStartInfo(Validator!, ["-D", "-V", "-q", "-e", entry, "-S", stage, file, "-o", Path.Combine(Path.GetTempPath(), "shader-test.spv")])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    [GlslangFact]
    public void EveryEntryPointTheRenderersLoadCompilesWithTheBindingsTheyUse()
    {
        var directory = ShaderDirectory();
        var rows = EntryPoints.Concat(ComparisonDisplays.SelectMany(display => new[]
        {
            $"BitmapPresenter|PSComparison{display}|ps_4_0|Inspection:1:16|",
            $"BitmapPresenter|PSPictureComparison{display}|ps_4_0|Inspection:1:16|",
        }));
        var failures = new List<string>();
        foreach (var row in rows)
        {
            var parts = row.Split('|');
            var (exit, output) = Compile(Path.Combine(directory, parts[0] + ".hlsl"), parts[1], parts[2]);
            var where = $"{parts[0]}.hlsl {parts[1]} ({parts[2]})";
            if (exit != 0) { failures.Add($"{where}: {output}"); continue; }
            // Reflection lists each constant buffer as "Name: offset -1, type ..., size N, index I, binding B".
            foreach (var expected in parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = expected.Split(':');
                var block = Regex.Match(output, $@"^{fields[0]}: offset -1, type \w+, size (\d+), index \d+, binding (\d+)", RegexOptions.Multiline);
                if (!block.Success || block.Groups[1].Value != fields[2] || block.Groups[2].Value != fields[1])
                    failures.Add($"{where}: constant buffer {fields[0]} is not b{fields[1]} of {fields[2]} bytes");
            }
            if (parts[4].Length > 0)
            {
                // Reflection prints only the dimensions above 1.
                string Local(char axis) => Regex.Match(output, $@"Local size {axis}: (\d+)") is { Success: true } local ? local.Groups[1].Value : "1";
                if ($"{Local('X')},{Local('Y')}" != parts[4])
                    failures.Add($"{where}: thread group is {Local('X')},{Local('Y')}, not {parts[4]}");
            }
        }
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    [Fact]
    public void TracePlotKindFollowsTheScopeThatAsks()
    {
        // As a component waveform, ChannelVsChannelView and ChannelPlotView (Color Balance Plot) send them.
        var waveform = new GpuTraceSettings(false, false, false, false, false, false, 1, 100, Density: true);
        Assert.Equal(0, GpuTraceProcessor.PlotKind(waveform with { XChannel = 2 }));
        Assert.Equal(3, GpuTraceProcessor.PlotKind(waveform with { XChannel = 2, YChannel = 3 }));
        Assert.Equal(6, GpuTraceProcessor.PlotKind(waveform with { ChannelPlot = true }));
    }

    [Fact]
    public void TraceLevelOfYCbCrIsTheCodeOverItsScaleAsOnTheCpu()
    {
        // LumaWaveformMode and the guides put v210 black (code 64) at 64 / 1023, not at 0.
        var shader = File.ReadAllText(Path.Combine(ShaderDirectory(), "ScopeTrace.hlsl"));
        Assert.Matches(@"if \(s\.Yuv\)\s*\{\s*s\.Level = \(float\)s\.Codes\.x / s\.Scale;", shader);
        Assert.Matches(@"float Level\(SourceSample s\)\s*\{[^}]*return s\.Level;\s*\}", shader);
    }
}
