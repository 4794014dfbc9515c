using System.Text.RegularExpressions;
using BroadcastMonitor.App;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.App;

/// <summary>The website capture's bundled plan and notes, and the run's refusals before it writes anything.</summary>
public sealed class WebsiteCaptureTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("bm-capture-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private static string Resource(string name)
    {
        using var stream = typeof(WebsiteCaptureRunner).Assembly.GetManifestResourceStream(name);
        Assert.NotNull(stream);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public async Task BundledPlanNamesOnlyScenesScopesAndSamplesTheCaptureHas()
    {
        var plan = WebsiteCapturePlan.Parse(Resource("WebsiteCaptureRecipes.json"));
        var source = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(source.FullName, "BroadcastMonitor.App"))) source = source.Parent!;
        var scenesCode = File.ReadAllText(Path.Combine(source.FullName, "BroadcastMonitor.App", "src", "WebsiteCaptureScenes.cs"));
        foreach (var scene in plan.Recipes.Select(recipe => recipe.Scene).OfType<string>())
            Assert.Contains($"\"{scene}\"", scenesCode);
        var scopes = BuiltInScopes.All.Select(module => module.Id).ToHashSet();
        Assert.All(plan.Recipes.SelectMany(recipe => recipe.Panes), pane => Assert.Contains(pane.Scope!, scopes));

        List<VideoInputDescriptor> inputs = [];
        foreach (var provider in new IVideoInputProvider[] { new TestPatternInputProvider(), new WebsiteCaptureFixtureProvider(), new WebsiteCaptureMediaProvider(directory) })
            inputs.AddRange(await provider.DiscoverAsync());
        foreach (var sample in plan.Samples.Values.Select(sample => sample.InputId!))
            Assert.True(inputs.Any(input => input.Id == sample) || Regex.IsMatch(sample, "^(crop:website-[a-d]|tone-generator:website-tone)$"), sample);
    }

    [Fact]
    public void RetainedNotesFeedTheUpdateAndReleaseHistoryScenes()
    {
        var notes = Resource("WebsiteRetainedNotes.md");
        var update = UpdateReleaseNotes.Between("0.9.22", "0.9.23", notes);
        Assert.Null(update.Notice);
        Assert.Equal("0.9.23", Assert.Single(update.Releases).Version);
        Assert.Equal(["0.9.23", "0.9.22", "0.9.21"], UpdateReleaseNotes.Between("0.9.20", "0.9.23", notes).Releases.Select(release => release.Version));
    }

    [Fact]
    public async Task TranscriptionWaitTakesTheFirstSpokenCaptionAndStopsWhenNoneCanCome()
    {
        using var hub = new VideoFrameHub();
        var transcriber = new Transcriber();
        var source = new SharedFrameSource(hub, _ => transcriber);
        var waiting = WebsiteCaptureTranscription.WaitAsync(source, CancellationToken.None);
        Assert.Equal(1, transcriber.Requests);
        source.PublishDerivedAncillary(new(captions: [new(VideoCaptionFormat.Cea708, "Embedded"u8, 1, "en")]), TimeSpan.Zero);
        source.PublishDerivedAncillary(new(captions: [new(VideoCaptionFormat.AudioTranscription, " "u8, 1, "en")]), TimeSpan.Zero);
        source.PublishDerivedAncillary(new(captions: [new(VideoCaptionFormat.AudioTranscription, "Please take your seats."u8, 1, "en")]), TimeSpan.FromSeconds(2));
        Assert.Contains("\"text\":\"Please take your seats.\"", System.Text.Json.JsonSerializer.Serialize(await waiting.WaitAsync(TimeSpan.FromSeconds(10))));

        source.PublishDerivedAncillary(new(captions: [new(VideoCaptionFormat.AudioTranscription, ""u8, 1, "en")]), TimeSpan.Zero);
        transcriber.Status = "Download a Whisper model or choose a local ggml model file";
        Assert.Equal(transcriber.Status, (await Assert.ThrowsAsync<InvalidOperationException>(() => WebsiteCaptureTranscription.WaitAsync(source, CancellationToken.None))).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => WebsiteCaptureTranscription.WaitAsync(new SharedFrameSource(hub), CancellationToken.None));
    }

    private sealed class Transcriber : ISourceTranscriptionProvider
    {
        public int Requests;
        public SpeechTranscriptionSettings Settings { get; private set; } = new();
        public string Status { get; set; } = "Loading local Whisper model";
        public void Configure(SpeechTranscriptionSettings settings) => Settings = settings;
        public IDisposable Request() { Requests++; return new MemoryStream(); }
        public void Dispose() { }
    }
}
