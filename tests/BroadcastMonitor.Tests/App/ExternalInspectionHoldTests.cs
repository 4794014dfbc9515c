using BroadcastMonitor.App;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.App;

/// <summary>A pane's remote inspection hold: one control session owns it until that session releases it.</summary>
public sealed class ExternalInspectionHoldTests
{
    private static readonly ExternalInspectionOptions Red = new(VideoChannelView.Red);

    [Fact]
    public void AHeldInspectionBelongsToItsSessionUntilReleased()
    {
        var hold = new ExternalInspectionHold();
        var owner = new ExternalInspectionSession();
        var other = new ExternalInspectionSession();
        var id = Guid.NewGuid();

        Assert.Equal("ok", hold.Begin(owner, id, Red));
        Assert.Same(Red, hold.Active);
        Assert.Equal("inspection-busy", hold.Begin(other, Guid.NewGuid(), Red));
        Assert.False(hold.Release(other));
        Assert.False(hold.Release(owner, Guid.NewGuid()));
        Assert.True(hold.Release(owner, id));
        Assert.Null(hold.Active);
        Assert.Equal("ok", hold.Begin(other, Guid.NewGuid(), Red));
    }

    [Fact]
    public void RepeatingAHoldIsIdempotentOnlyWithEqualOptions()
    {
        var hold = new ExternalInspectionHold();
        var session = new ExternalInspectionSession();
        var id = Guid.NewGuid();
        Assert.Equal("ok", hold.Begin(session, id, Red));

        Assert.Equal("ok", hold.Begin(session, id, new ExternalInspectionOptions(VideoChannelView.Red)));
        Assert.Equal("invalid-arguments", hold.Begin(session, id, Red with { Monochrome = true }));
        Assert.Same(Red, hold.Active);
        // Closing a session drops its hold without knowing the hold id.
        Assert.True(hold.Release(session));
    }

    [Fact]
    public void AClosedSessionOrAnEmptyHoldIdCannotTakeAHold()
    {
        var hold = new ExternalInspectionHold();
        var closed = new ExternalInspectionSession();
        closed.Close();

        Assert.Equal("invalid-arguments", hold.Begin(closed, Guid.NewGuid(), Red));
        Assert.Equal("invalid-arguments", hold.Begin(new ExternalInspectionSession(), Guid.Empty, Red));
        Assert.Null(hold.Active);
    }
}
