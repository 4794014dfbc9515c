using System.Text.Json.Nodes;
using BroadcastMonitor.App;
using BroadcastMonitor.Core;
using ErrorReporting;

namespace BroadcastMonitor.Tests.App;

/// <summary>The program's local files: workspaces, crash reports, release notes, launch links, model installs and the unlicensed edition.</summary>
public sealed class AppFilesTests : IDisposable
{
    private const string Cube = "TITLE \"Warm\"\nLUT_3D_SIZE 2\n0 0 0\n1 0 0\n0 1 0\n1 1 0\n0 0 1\n1 0 1\n0 1 1\n1 1 1\n";
    private readonly string directory = Directory.CreateTempSubdirectory("bm-app-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private static WorkspaceDocument Workspace() => new()
    {
        Workspaces = ["Studio", "Edit"],
        SelectedWorkspace = 1,
        WindowState = "Maximized",
        Scopes = [new() { OutputPaneId = "p1", ScopeId = "waveform", InputId = "test:bars", WorkspaceIndex = 1, Width = 640, Height = 360, Settings = new() { ["mode"] = "yrgb" } }],
        SourceLuts = new() { ["test:bars"] = new() { Name = "Warm", CubeText = Cube } }
    };

    [Fact]
    public async Task WorkspaceSavesLoadsAndKeepsFieldsItDoesNotKnow()
    {
        var path = Path.Combine(directory, "Show.bmworkspace");
        await WorkspaceFile.SaveAsync(path, Workspace());
        var loaded = await WorkspaceFile.LoadAsync(path);

        Assert.Equal(["Studio", "Edit"], loaded.Workspaces);
        Assert.Equal(1, loaded.SelectedWorkspace);
        var scope = Assert.Single(loaded.Scopes);
        Assert.Equal(("waveform", "test:bars", "yrgb"), (scope.ScopeId, scope.InputId, scope.Settings["mode"]));
        Assert.Equal("Warm", (await WorkspaceFile.ParseLutsAsync(loaded))["test:bars"].Name);

        // A field written by a newer version survives this version's load and save, and the
        // replaced file is kept as .bak.
        var json = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
        json["FutureSetting"] = 7;
        await File.WriteAllTextAsync(path, json.ToJsonString());
        var reloaded = await WorkspaceFile.LoadAsync(path);
        reloaded.SelectedWorkspace = 0;
        await WorkspaceFile.SaveAsync(path, reloaded);
        var saved = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
        Assert.Equal(7, saved["FutureSetting"]!.GetValue<int>());
        Assert.Equal(0, saved["SelectedWorkspace"]!.GetValue<int>());
        Assert.True(File.Exists(path + ".bak"));
    }

    [Fact]
    public async Task InvalidWorkspacesAreRefusedAndLeaveTheSavedFileAlone()
    {
        var path = Path.Combine(directory, "Show.bmworkspace");
        await WorkspaceFile.SaveAsync(path, Workspace());
        var before = await File.ReadAllTextAsync(path);

        var badState = Workspace(); badState.WindowState = "7";
        var badLut = Workspace(); badLut.SourceLuts!["test:bars"].CubeText = null!;
        var noTabs = Workspace(); noTabs.Workspaces = [];
        foreach (var workspace in new[] { badState, badLut, noTabs })
            await Assert.ThrowsAsync<InvalidDataException>(() => WorkspaceFile.SaveAsync(path, workspace));
        Assert.Equal(before, await File.ReadAllTextAsync(path));

        await File.WriteAllTextAsync(path, """{"Version":9,"Workspaces":["1"],"Scopes":[]}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => WorkspaceFile.LoadAsync(path));
        var (document, failure) = await WorkspaceFile.LoadStartupAsync(path, enabled: true);
        Assert.Null(document);
        Assert.IsType<InvalidDataException>(failure);
    }

    [Fact]
    public async Task APaneRemovedAfterTheRestoreIsNotSavedAgain()
    {
        var path = Path.Combine(directory, "Show.bmworkspace");
        var workspace = Workspace();
        workspace.Scopes = [.. new[] { "p1", "p2", "p3" }.Select(id => new WorkspaceScope { OutputPaneId = id, ScopeId = "waveform", WorkspaceIndex = 1 })];
        await WorkspaceFile.SaveAsync(path, workspace);
        var loaded = await WorkspaceFile.LoadAsync(path);

        // The restore added p1 and p2 (p3 was left out, as a scope this edition lacks is), then p2 was removed.
        await WorkspaceFile.SaveAsync(path, new WorkspaceDocument
        {
            Workspaces = loaded.Workspaces, WorkspaceIds = loaded.WorkspaceIds, Scopes = [loaded.Scopes[0]],
            RetainedJson = loaded.RetainedJson, RestoredPaneIds = ["p1", "p2"]
        });
        Assert.Equal(["p1", "p3"], (await WorkspaceFile.LoadAsync(path)).Scopes.Select(scope => scope.OutputPaneId));
    }

    [Fact]
    public void CrashReportIsKeptOrDeletedOnlyWhileItIsStillThePendingOne()
    {
        var store = new CrashReportStore(Path.Combine(directory, "Crashes", "pending-crash.json"));
        Assert.Null(store.ReadPending());
        var first = new CrashReport("1", DateTimeOffset.UnixEpoch, "1.0.0", "Renderer fault", "at Draw()");
        var second = first with { Id = "2" };

        store.Save(first);
        Assert.Equal(first, store.ReadPending());
        store.Save(second);
        store.Keep(first);
        Assert.Equal(second, store.ReadPending());
        Assert.False(File.Exists(store.KeptPath));

        store.Keep(second);
        Assert.Null(store.ReadPending());
        Assert.True(File.Exists(store.KeptPath));
        store.Delete(first);
        Assert.True(File.Exists(store.KeptPath));
        store.Delete(second);
        Assert.False(File.Exists(store.KeptPath));

        // A damaged pending file is never treated as the report being kept.
        File.WriteAllText(store.PendingPath, "{ not json");
        store.Keep(second);
        Assert.True(File.Exists(store.PendingPath));
    }

    [Fact]
    public void AProblemReportKeepsTodaysLogWholePastTheRedactionCap()
    {
        // Log lines were redacted when written; only the report's own text is redacted again.
        var log = string.Concat(Enumerable.Range(0, 400).Select(line => $"{{\"Category\":\"Render\",\"Message\":\"frame {line} presented\"}}\n"));
        var body = SupportDiagnostics.Report(new CrashReport("1", DateTimeOffset.UnixEpoch, "1.0.0", "Problem report", "password=hunter2"), log);

        Assert.True(log.Length > 8192);
        Assert.EndsWith(log + Environment.NewLine, body);
        Assert.DoesNotContain("hunter2", body);
    }

    [Fact]
    public void ReleaseNotesListTheSkippedVersionsNewestFirst()
    {
        var markdown = $"""
            {UpdateReleaseNotes.Marker}
            ## Version 1.0.1
            - Old fix
            ## Version 1.0.2
            - Faster **waveform** with [notes](https://example.invalid/notes)
              across two lines
            ## Version 1.0.3
            - Vectorscope `zoom`
            """;
        var notes = UpdateReleaseNotes.Between("1.0.1", "1.0.3", markdown);
        Assert.Null(notes.Notice);
        Assert.Equal(["1.0.3", "1.0.2"], notes.Releases.Select(release => release.Version));
        Assert.Equal("Faster waveform with notes across two lines", Assert.Single(notes.Releases[1].Items));
        Assert.Equal("Vectorscope zoom", notes.Releases[0].Items[0]);

        Assert.Equal(["1.0.2"], UpdateReleaseNotes.Between("1.0.1", "1.0.2", markdown).Releases.Select(release => release.Version));
        Assert.NotNull(UpdateReleaseNotes.Between("1.0.1", "1.0.4", markdown).Notice);
        var plain = UpdateReleaseNotes.Between("1.0.1", "1.0.4", "- Only the latest\n");
        Assert.Equal("1.0.4", Assert.Single(plain.Releases).Version);
        Assert.NotNull(plain.Notice);
    }

    [Theory]
    [InlineData("1.0.3", "1.0.3")]
    [InlineData("banana", "1.0.3")]
    public void ReleaseNotesWithoutANewerVersionAreEmpty(string installed, string target)
    {
        var notes = UpdateReleaseNotes.Between(installed, target, "- Change\n");
        Assert.Empty(notes.Releases);
        Assert.False(string.IsNullOrEmpty(notes.Notice));
    }

    [Fact]
    public void MalformedReleaseHistoryIsDroppedNotThrown()
    {
        var repeated = $"{UpdateReleaseNotes.Marker}\n## Version 1.0.2\n- A\n## Version 1.0.2\n- B\n";
        var orphan = $"{UpdateReleaseNotes.Marker}\n- Before any version\n## Version 1.0.2\n- A\n";
        foreach (var markdown in new[] { repeated, orphan, new string('x', UpdateReleaseNotes.MaximumBytes + 1) })
            Assert.Empty(UpdateReleaseNotes.Between("1.0.1", "1.0.2", markdown).Releases);
    }

    [Fact]
    public void LaunchUrlTakesOnlyTheExactRegistrationLink()
    {
        Assert.Equal("DJPMONITOR://register/?code=1", LaunchUrl.FromArguments(["--smoke-test", "https://register", "DJPMONITOR://register/?code=1"]));
        foreach (var link in new[] { "djpmonitor://register/other", "djpmonitor://user@register", "djpmonitor://register:80", "djpmonitor://register#x", "djpmonitor://settings", "register" })
            Assert.Equal("", LaunchUrl.FromArguments([link]));
    }

    [Fact]
    public async Task ModelInstallsPublishTheModelWithTheNoticesShippedBesideTheProgram()
    {
        var http = new HttpClient(new ModelFiles());
        var folder = await ObjectSelectionModelDownload.InstallAsync(directory, "profile", [new("encoder.onnx", "https://models.invalid/encoder.onnx", 3)],
            http, (_, _) => Task.CompletedTask, ObjectSelectionModelDownload.Notices, null, CancellationToken.None);
        Assert.Equal(["MODEL-SOURCE.txt", "MobileSAM-LICENSE.txt", "TinyViT-LICENSE.txt", "encoder.onnx"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Contains("Apache", File.ReadAllText(Path.Combine(folder, "MobileSAM-LICENSE.txt")));

        var sapiens = Directory.CreateDirectory(Path.Combine(directory, "sapiens")).FullName;
        AutoSelectPausedModel.WriteNotices(sapiens);
        Assert.Contains(AutoSelectPausedModel.LicensePage, File.ReadAllText(Path.Combine(sapiens, "Sapiens2-LICENSE.md")));
        Assert.True(File.Exists(Path.Combine(sapiens, "MODEL-SOURCE.txt")));
    }

    [Fact]
    public async Task NvidiaRuntimeReinstallRemovesTheInstallItReplaced()
    {
        var zip = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry("bin/runtime.dll").Open()) entry.WriteByte(1);
        var asset = new NvidiaRuntimeInstallation.Asset("Runtime 1.0", "https://runtimes.invalid/runtime.whl",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(zip.ToArray())), zip.Length, "Runtime");
        var target = Path.Combine(directory, "acceleration");
        for (int install = 0; install < 2; install++)
            await NvidiaRuntimeInstallation.InstallAsync(target, new Progress<string>(), CancellationToken.None,
                new HttpClient(new ModelFiles(zip.ToArray())), [asset]);

        Assert.Equal([target], Directory.GetDirectories(directory));
        Assert.True(File.Exists(Path.Combine(target, "Runtime", "runtime.dll")));
    }

    /// <summary>Answers every download with the given bytes, by default three bytes of the declared length.</summary>
    private sealed class ModelFiles(byte[]? body = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body ?? [1, 2, 3]) });
    }

    [Fact]
    public async Task WithoutALicenceTheEditionIsFree()
    {
        await AppLicensing.CheckAuthorizationAsync();
        Assert.Equal(ProductEdition.Free, AppLicensing.Edition);
        Assert.False(AppLicensing.CanOutput);
        Assert.Null(AppLicensing.ReportContact);
    }
}
