using BroadcastMonitor.Atem;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.Tests.Atem;

public class AtemSessionTests
{
    /// <summary>A test's own switcher: three external inputs, one aux output and one mix effect.</summary>
    private sealed class FakeSwitcher : IAtemConnection
    {
        public AtemCallback? Callback { get; set; }
        public long Aux { get; set; } = 1;
        public long Program { get; set; } = 1;
        public List<string> Calls { get; } = [];
        public bool Disposed { get; private set; }

        private static SwitcherInput Input(long id, SwitcherAvailability availability) => new(id, SwitcherPortType.External, $"CAM{id}", $"Camera {id}", true,
            SwitcherConnector.Sdi | SwitcherConnector.Hdmi, SwitcherConnector.Sdi, availability, false, false);

        public SwitcherState ReadState() => new("", "ATEM Test", true, 0,
            [Input(1, SwitcherAvailability.MixEffect1 | SwitcherAvailability.Aux), Input(2, SwitcherAvailability.MixEffect1 | SwitcherAvailability.Aux), Input(3, SwitcherAvailability.MixEffect1)],
            [new(8001, Aux, SwitcherAvailability.Aux)], [new(0, Program, 2, SwitcherAvailability.MixEffect1)], true, null);
        public void SetShortName(long id, string name) => Calls.Add($"short {id} {name}");
        public void SetLongName(long id, string name) => Calls.Add($"long {id} {name}");
        public void ResetNames(long id) => Calls.Add($"reset {id}");
        public void SetInputConnector(long id, SwitcherConnector connector) => Calls.Add($"connector {id} {connector}");
        public void SetAuxSource(long id, long source) { Calls.Add($"aux {id} {source}"); Aux = source; }
        public void SetProgramSource(int index, long source) { Calls.Add($"program {index} {source}"); Program = source; }
        public void SetPreviewSource(int index, long source) => Calls.Add($"preview {index} {source}");
        public void Cut(int index) => Calls.Add($"cut {index}");
        public void AutoTransition(int index) => Calls.Add($"auto {index}");
        public void Dispose() => Disposed = true;
    }

    private static Task<AtemSession> Connect(FakeSwitcher switcher) =>
        AtemSession.ConnectAsync("127.0.0.1", changed => { switcher.Callback = new AtemCallback(changed); return switcher; });

    private static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 1000 && !condition(); attempt++) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task CommandsReachTheSwitcherAndTheRereadStateIsPublished()
    {
        var switcher = new FakeSwitcher();
        await using var session = await Connect(switcher);
        Assert.Equal(("127.0.0.1", "ATEM Test", true, 3), (session.State.Address, session.State.ProductName, session.State.Connected, session.State.SourceCount));
        var changes = new List<SwitcherStateChangedEventArgs>();
        session.StateChanged += (_, change) => { lock (changes) changes.Add(change); };

        await session.SetAuxSourceAsync(8001, 2);
        // Subscribers get the newest state (older queued ones are coalesced), so each change is awaited before the next command.
        await Until(() => { lock (changes) return changes.Any(change => change.Previous.AuxOutputs.FirstOrDefault()?.SourceId == 1 && change.Current.AuxOutputs[0].SourceId == 2); });
        await session.CutAsync(0);
        await session.SelectOutputSourceAsync(new(session.State.ConnectionId, 8001, 2, 1));

        Assert.Equal(["aux 8001 2", "cut 0", "aux 8001 1"], switcher.Calls);
        Assert.Equal(1, session.State.AuxOutputs[0].SourceId);
    }

    [Fact]
    public async Task InvalidCommandsAreRefusedBeforeTheSwitcherSeesThem()
    {
        var switcher = new FakeSwitcher();
        await using var session = await Connect(switcher);
        var id = session.State.ConnectionId;

        await Assert.ThrowsAsync<ArgumentException>(() => session.SetAuxSourceAsync(8001, 3));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.SetAuxSourceAsync(8002, 1));
        await Assert.ThrowsAsync<ArgumentException>(() => session.SetInputConnectorAsync(1, SwitcherConnector.Sdi | SwitcherConnector.Hdmi));
        await Assert.ThrowsAsync<ArgumentException>(() => session.SetInputConnectorAsync(1, SwitcherConnector.Component));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.SetProgramSourceAsync(1, 1));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.SetShortNameAsync(99, "X"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SelectOutputSourceAsync(new(id, 8001, 2, 2)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SelectOutputSourceAsync(new(Guid.NewGuid(), 8001, 1, 2)));
        Assert.Empty(switcher.Calls);

        await session.SetInputConnectorAsync(1, SwitcherConnector.Hdmi);
        Assert.Equal(["connector 1 Hdmi"], switcher.Calls);
    }

    [Fact]
    public async Task NativeNotificationsRereadStateAndADisconnectEndsTheSession()
    {
        var switcher = new FakeSwitcher();
        await using var session = await Connect(switcher);

        switcher.Program = 3;
        switcher.Callback!.Notify(0x70726F67);
        await Until(() => session.State.MixEffects[0].ProgramSourceId == 3);

        switcher.Callback.Notify(0x73656469, 0);
        await Until(() => !session.State.Connected);
        Assert.Equal("The switcher disconnected.", session.State.Error);
        await Until(() => switcher.Disposed);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.CutAsync(0));
    }

    [Fact]
    public async Task AFailedConnectThrowsAndADisposedSessionRefusesCommands()
    {
        await Assert.ThrowsAsync<AtemConnectionException>(() => AtemSession.ConnectAsync("127.0.0.1",
            _ => throw new AtemConnectionException("The ATEM did not respond.", AtemConnectionFailure.NoResponse)));

        var switcher = new FakeSwitcher();
        var session = await Connect(switcher);
        await session.DisposeAsync();
        Assert.True(switcher.Disposed);
        Assert.False(session.State.Connected);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => session.CutAsync(0));
    }
}
