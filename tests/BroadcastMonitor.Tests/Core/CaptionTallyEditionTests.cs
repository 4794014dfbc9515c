using System.Collections.Immutable;
using System.Numerics;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.Tests.Core;

public class CaptionTallyEditionTests
{
    private static byte Odd(int value) => (byte)((BitOperations.PopCount((uint)value) & 1) == 1 ? value : value | 0x80);

    [Fact]
    public void Cea608BytesDecodeToText()
    {
        // Field 0 (bit 7 of the first byte set): resume caption loading, "HI", end of caption.
        byte[] payload = [0x80, Odd(0x14), Odd(0x20), 0x80, Odd('H'), Odd('I'), 0x80, Odd(0x14), Odd(0x2F)];
        var decoder = new CaptionTextDecoder();

        decoder.Decode(new VideoCaptionData(VideoCaptionFormat.Cea608, payload));

        Assert.Equal("HI", decoder.GetText("608 CC1").Trim());
    }

    [Fact]
    public void Cea608PairWithBadParityIsDropped()
    {
        var decoder = new CaptionTextDecoder();
        decoder.Decode(new VideoCaptionData(VideoCaptionFormat.Cea608, [0x80, 0x14, Odd(0x20)]));
        Assert.Equal("CEA-608 parity error", decoder.Status);
    }

    [Fact]
    public void DtvccSequenceGapClearsShown708Text()
    {
        var decoder = new CaptionTextDecoder();
        // Service 1: define visible window 0, then "HI".
        var shown = decoder.Decode(new VideoCaptionData(VideoCaptionFormat.Cea708, [0x98, 0x20, 0, 0, 0, 0, 0, (byte)'H', (byte)'I'], serviceNumber: 1));
        Assert.Contains(shown, caption => caption.Channel == "708 Service 1" && caption.Text.Trim() == "HI");

        // A CDP whose second DTVCC packet starts while the first is still incomplete.
        byte[] cdp = [0x96, 0x69, 19, 0x4F, 0x43, 0x00, 0x01, 0x72, 0xE2, 0xFF, 0x02, 0x00, 0xFF, 0x42, 0x00, 0x74, 0x00, 0x01, 0];
        cdp[^1] = (byte)-cdp.Sum(value => value);
        var cleared = decoder.Decode(new VideoCaptionData(VideoCaptionFormat.CaptionDistributionPacket, cdp));

        Assert.Equal("DTVCC sequence gap · services reset", decoder.Status);
        Assert.Contains(new DecodedCaption("708 Service 1", string.Empty), cleared);
    }

    private static SwitcherInput Input(long id, bool program, bool preview) =>
        new(id, SwitcherPortType.External, $"C{id}", $"Camera {id}", false, default, default, default, program, preview);

    [Fact]
    public void TallyIsResolvedFromSwitcherState()
    {
        var tally = new SourceTallyService();
        tally.Set("media:cam1", new SourceTallySettings(SwitcherAssignmentKind.Input, 1, ShowBorder: true));
        tally.Set("media:cam2", new SourceTallySettings(SwitcherAssignmentKind.Output, 10, ShowBorder: true));
        tally.Set("media:cam3", new SourceTallySettings(SwitcherAssignmentKind.Input, 2));
        tally.Update(SwitcherState.Empty("switcher") with
        {
            Connected = true,
            Inputs = [Input(1, true, false), Input(2, false, true)],
            AuxOutputs = [new SwitcherAuxOutput(10, 2, default)]
        });

        Assert.Equal(new SourceTallyStatus(true, true, false), tally.Resolve("media:cam1"));
        // An output follows its routed source, here input 2 on preview.
        Assert.Equal(new SourceTallyStatus(true, false, true), tally.Resolve("media:cam2"));
        // A hidden border and an unassigned source give no tally.
        Assert.Same(SourceTallyStatus.Unavailable, tally.Resolve("media:cam3"));
        Assert.Same(SourceTallyStatus.Unavailable, tally.Resolve("media:other"));
    }

    [Fact]
    public void ASourceAssignedAsItsDialogOffersLightsItsTallyAndKeepsItsOutputDisplay()
    {
        var tally = new SourceTallyService();
        tally.Restore(new Dictionary<string, SourceTallySettings> { ["decklink:a"] = new(OutputDisplay: OutputSourceDisplayMode.ShowSource) });

        Assert.True(tally.Assign("decklink:a", "Input 2", showBorder: true, useAncillaryTally: true));
        tally.UpdateAncillary("decklink:a", new EmbeddedTallyData([VideoTallyFlags.None, VideoTallyFlags.Program]));

        Assert.Equal(new SourceTallyStatus(true, true, false), tally.Resolve("decklink:a"));
        Assert.Equal(OutputSourceDisplayMode.ShowSource, tally.Get("decklink:a").OutputDisplay);
        // Text that names no choice leaves the assignment as it was.
        Assert.False(tally.Assign("decklink:a", "Camera", true, false));
        Assert.Equal(2, tally.Get("decklink:a").Id);
    }

    [Fact]
    public void EditionGatesFreeAndPaid()
    {
        Assert.Equal(ProductEdition.Free, EditionPolicy.Resolve(false, "anything", allEditions: true));
        Assert.True(EditionPolicy.AllowsScope(ProductEdition.Free, "video"));
        Assert.False(EditionPolicy.AllowsScope(ProductEdition.Free, "waveform"));
        Assert.False(EditionPolicy.AllowsOutput(ProductEdition.Free));
        Assert.False(EditionPolicy.AllowsFullPicture(ProductEdition.Free));

        Assert.True(EditionPolicy.AllowsScope(ProductEdition.Express, "waveform"));
        Assert.False(EditionPolicy.AllowsOutput(ProductEdition.Express));
        Assert.True(EditionPolicy.AllowsOutput(ProductEdition.Professional));
        Assert.True(EditionPolicy.AllowsScope(ProductEdition.Professional, "comparison"));
    }
}
