using System.Numerics;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Core;

public class LutAndReferenceFileTests
{
    private const string Invert = """
        TITLE "invert"
        LUT_3D_SIZE 2
        # red fastest, then green, then blue
        1 1 1
        0 1 1
        1 0 1
        0 0 1
        1 1 0
        0 1 0
        1 0 0
        0 0 0
        """;

    [Fact]
    public void CubeLutIsParsedSampledAndWrittenBack()
    {
        var lut = CubeLut.Parse(Invert, "invert");
        Assert.Equal(new Vector3(.75f, .5f, .0f), lut.Sample(new Vector3(.25f, .5f, 1f)));

        // Inverting twice is the identity; the baked table goes out as .cube text and parses back.
        var twice = CubeLut.Parse(lut.Then(lut, 3, "twice").CubeText, "twice");
        Assert.Equal(3, twice.Size);
        var sample = twice.Sample(new Vector3(.2f, .4f, .9f));
        Assert.True(Vector3.Distance(new Vector3(.2f, .4f, .9f), sample) < 1e-5f);
    }

    [Theory]
    [InlineData("LUT_3D_SIZE 2\n0 0 0\n")]                     // too few rows
    [InlineData("0 0 0\nLUT_3D_SIZE 2\n")]                     // rows before the size
    [InlineData("LUT_3D_SIZE 1\n0 0 0\n")]                     // size out of range
    [InlineData("LUT_3D_SIZE 2\nDOMAIN_MIN 1 0 0\nDOMAIN_MAX 0 1 1\n")] // empty domain
    public void MalformedCubeIsRefused(string text)
    {
        Assert.Throws<InvalidDataException>(() => CubeLut.Parse(text, "bad"));
    }

    private static ReferenceFrame Frame() => new()
    {
        Id = Guid.NewGuid(), Name = "Bars", Width = 2, Height = 2, RowBytes = 8, PixelFormat = VideoPixelFormat.Bgra8,
        ColorSpace = VideoColorSpace.Rec709, HasSignal = true, FramesPerSecond = 50, Settings = new() { ["scope"] = "waveform" },
        Pixels = [1, 2, 3, 255, 4, 5, 6, 255, 7, 8, 9, 255, 10, 11, 12, 255]
    };

    [Fact]
    public void ReferenceFrameIsSavedToAndLoadedFromItsZipFile()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmref");
        try
        {
            var frame = Frame();
            ReferenceFrameFile.Save(path, [new ReferenceFrameCollection { Name = "Set", Frames = [frame] }], ReferenceFrameStorage.NativeZip);

            var loaded = Assert.Single(Assert.Single(ReferenceFrameFile.Load(path)).Frames);
            Assert.Equal(frame.Id, loaded.Id);
            Assert.Equal(frame.Pixels, loaded.Pixels);
            Assert.Equal("waveform", loaded.Settings["scope"]);
            using var restored = loaded.CreateFrame();
            Assert.Equal((2, 2, VideoColorSpace.Rec709), (restored.Width, restored.Height, restored.ColorSpace));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ExportedFrameImportedIntoItsCollectionIsAddedAsACopy()
    {
        var frame = Frame();
        var id = frame.Id;
        var collection = new ReferenceFrameCollection { Frames = [frame] };

        collection.Import(collection.ExportFrame(frame), Guid.Empty);

        Assert.Equal(2, collection.Frames.Count);
        Assert.Same(frame, collection.Frames[0]);
        Assert.Equal(id, frame.Id);
        Assert.NotSame(frame, collection.Frames[1]);
        Assert.NotEqual(id, collection.Frames[1].Id);
        Assert.Equal(frame.Pixels, collection.Frames[1].Pixels);
    }

    [Fact]
    public void LutSavedToTheLibraryIsListedAfterARestart()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var saved = new LutLibraryStore(path).Save(CubeLut.Parse(Invert, "Look"));
            var reloaded = Assert.Single(new LutLibraryStore(path).Loaded);
            Assert.Equal(("Look", saved.CubeText), (reloaded.Name, reloaded.CubeText));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LutsSavedEarlierAreKeptWhenTheLibraryWasBusyAtFirstLoad()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var look = new LutLibraryStore(path).Save(CubeLut.Parse(Invert, "Look"));
            var store = new LutLibraryStore(path);
            // Another program holds the library open while the menus first load.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) _ = store.Loaded;
            store.Save(look.Then(look, 2, "Identity"));
            Assert.Equal(["Look", "Identity"], new LutLibraryStore(path).Loaded.Select(lut => lut.Name));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void TruncatedReferenceFileIsRefused()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmref");
        try
        {
            ReferenceFrameFile.Save(path, [new ReferenceFrameCollection { Frames = [Frame()] }], ReferenceFrameStorage.NativeZip);
            var bytes = File.ReadAllBytes(path);
            File.WriteAllBytes(path, bytes[..(bytes.Length / 2)]);
            Assert.Throws<InvalidDataException>(() => ReferenceFrameFile.Load(path));
        }
        finally { File.Delete(path); }
    }
}
