using BroadcastMonitor.App;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Tests.App;

/// <summary>The program's providers as MainWindow builds its catalog: what each edition is given, and the optional adapters.</summary>
public sealed class ProgramProvidersTests
{
    [Fact]
    public async Task TheCatalogListsReferenceFramesCroppedSourcesAndOmtOnlyForAnEditionThatIncludesThem()
    {
        var edition = ProductEdition.Free;
        var providers = new ProgramProviders(() => edition, [], _ => null, []);
        Assert.Equal(["test", "reference", "crop", "tone-generator", "media", "ndi", "omt", "zenvarex", "sony"], providers.Inputs.Select(provider => provider.Id));
        using (var bars = TestPatternInputProvider.CreatePreview("bars", 64, 36))
            providers.References.SetFrames([ReferenceFrame.Capture(bars, "Baseline", "video", new Dictionary<string, string>())]);
        providers.Cropped.Register(new CroppedSourceRegistration { Id = "cell", InputId = "test:bars", Columns = 2, Rows = 2 });
        var catalog = new InputCatalog(providers.Inputs);

        await catalog.RefreshAsync();
        Assert.Contains(catalog.Inputs, input => input.Id == "test:bars");
        Assert.DoesNotContain(catalog.Inputs, input => input.ProviderId is "reference" or "crop");
        Assert.Empty(providers.OutputFor("omt:sender", () => []).Discover());
        Assert.Throws<InvalidOperationException>(() => providers.Media.Register("omt://127.0.0.1:6400"));

        edition = ProductEdition.Professional;
        await catalog.RefreshAsync();
        Assert.Contains(catalog.Inputs, input => input.ProviderId == "reference");
        Assert.Contains(catalog.Inputs, input => input.Id == "crop:cell");
        Assert.Single(providers.OutputFor("omt:sender", () => []).Discover());
        Assert.Equal("omt", providers.Media.Register("omt://127.0.0.1:6400").Location.Split(':')[0]);
    }

    [Fact]
    public void OptionalAdaptersLoadWhereInstalledAndAMissingOneIsLeftOutWithItsReason()
    {
        var providers = new ProgramProviders(() => ProductEdition.Free, [], _ => null,
            [.. ProgramProviders.OptionalAdapters, ("BroadcastMonitor.Missing.dll", "BroadcastMonitor.Missing.Provider")]);

        Assert.Equal(["aja", "decklink"], providers.Optional.Select(provider => provider.Id));
        Assert.Equal(["BroadcastMonitor.Missing.dll is not installed"], providers.OptionalFailures);
        Assert.Equal(["aja", "decklink"], providers.Inputs.TakeLast(2).Select(provider => provider.Id));
        Assert.Throws<ArgumentException>(() => providers.OutputFor("sdi:1", () => []));
        // Without the AJA bridge and Desktop Video the output dialog lists no cards.
        Assert.Empty(providers.OutputCards());
    }

    [Fact]
    public void AReopenedOutputKeepsItsDestinationAndACardSendsItsOwnModeOfTheFormat()
    {
        var zenvarex = new OutputConfiguration { DestinationId = "zenvarex:" + Guid.NewGuid().ToString("N") };
        Assert.True(zenvarex.IsDestination("zenvarex:sender"));
        Assert.False(zenvarex.IsDestination("ndi:sender"));

        VideoMode interlaced = new("1214854457", "HD 1080i 59.94", 1920, 1080, 1001, 30000, VideoScanType.Interlaced),
            progressive = new("1215312441", "HD 1080p 29.97", 1920, 1080, 1001, 30000);
        Assert.Same(interlaced, OutputConfiguration.Mode([interlaced, progressive], "1214854457"));
        Assert.Same(progressive, OutputConfiguration.Mode([interlaced, progressive], "1920x1080:30000/1001"));
        Assert.Null(OutputConfiguration.Mode([interlaced, progressive], "3840x2160:30000/1001"));
    }
}
