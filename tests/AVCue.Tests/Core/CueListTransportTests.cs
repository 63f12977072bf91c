using AVCue.Core.Cues;
using AVCue.Core.Engine;
using AVCue.Core.Show;

namespace AVCue.Tests.Core;

public sealed class CueListTransportTests
{
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(30);
    private readonly FakeMediaSource _media = new();

    private static AudioCue Audio(string number, ContinueMode mode = ContinueMode.Manual) =>
        new() { Number = number, ContinueMode = mode };

    private CueListTransport Transport(params Cue[] cues) => new(new CueList { Cues = [.. cues] }, _media);

    private Task Idle(CueListTransport transport, int playhead) =>
        Poll.Until(() => transport.State == CueState.Idle && transport.NextCueIndex == playhead);

    [Fact]
    public async Task WaitCueRunsForItsDurationThenStops()
    {
        var wait = new WaitCue { Number = "1", Duration = TimeSpan.FromMilliseconds(40) };
        using var transport = Transport(wait, Audio("2"));

        transport.Go();
        Assert.Equal((CueState.Running, wait), (transport.State, transport.CurrentCue));

        await Idle(transport, 1);
        Assert.Empty(_media.Sessions);
    }

    [Theory]
    [InlineData(ContinueMode.Auto)]
    [InlineData(ContinueMode.Simultaneous)]
    public async Task AutoRunsTheNextCueAfterwardsAndSimultaneousThroughTheSameGate(ContinueMode mode)
    {
        var first = Audio("1", mode);
        var second = Audio("2");
        using var transport = Transport(first, second, Audio("3"));

        transport.Go();

        await Idle(transport, 2);
        Assert.Equal([first, second], _media.Sessions.Select(session => session.Cue));
        Assert.Equal(mode == ContinueMode.Simultaneous, _media.For(first).Gate == _media.For(second).Gate);
    }

    [Fact]
    public async Task GroupWaitsAtAManualChildUntilGo()
    {
        var first = Audio("1.1");
        var second = Audio("1.2");
        using var transport = Transport(new GroupCue { Number = "1", Children = [first, second] }, Audio("2"));

        transport.Go();
        await Poll.Until(() => transport.State == CueState.Paused);
        Assert.Equal([first], _media.Sessions.Select(session => session.Cue));

        transport.Go();
        await Idle(transport, 1);
        Assert.Equal([first, second], _media.Sessions.Select(session => session.Cue));
    }

    [Fact]
    public async Task PausedMediaHoldsBackTheCrossFadeToTheGroupsNextChild()
    {
        _media.Duration = TimeSpan.FromSeconds(1);
        var first = Audio("1.1", ContinueMode.Auto);
        var next = new AudioCue { Number = "1.2", Transition = CueTransition.CrossFade, TransitionDuration = TimeSpan.FromMilliseconds(900) };
        using var transport = Transport(new GroupCue { Number = "1", Children = [first, next] }, Audio("2"));
        transport.Go();
        await Poll.Until(() => _media.Sessions is [{ Playing: true }]);

        transport.PauseMedia();
        await Task.Delay(300);

        Assert.Equal([first], _media.Sessions.Select(session => session.Cue));
    }

    [Theory]
    [InlineData("panic", 1)]
    [InlineData("reset", 0)]
    [InlineData("dispose", 1)]
    public async Task PanicStopsEverythingResetAlsoRewindsAndDisposePanics(string action, int playhead)
    {
        using var transport = Transport(Audio("1"), Audio("2"), Audio("3"));
        transport.Go();
        await Idle(transport, 1);
        _media.Duration = Long;
        transport.Go();
        await Poll.Until(() => _media.Sessions is [_, { Playing: true }]);

        if (action == "reset") transport.Reset();
        else if (action == "dispose") transport.Dispose();
        else transport.Panic();

        Assert.True(_media.Sessions[1].Stopped);
        Assert.Equal((CueState.Idle, null, playhead), (transport.State, transport.CurrentCue, transport.NextCueIndex));
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    public async Task GoToTheRunningCueRestartsItOnlyWhenAsked(bool restart, int opened)
    {
        _media.Duration = Long;
        var cue = Audio("1");
        using var transport = Transport(cue, Audio("2"));
        transport.Go();
        await Poll.Until(() => _media.Sessions is [{ Playing: true }]);

        transport.GoTo(cue, restart);

        await Poll.Until(() => _media.Sessions.Count == opened && _media.Sessions[0].Stopped == restart);
        Assert.True(_media.Sessions[^1].Playing);
        Assert.Same(cue, transport.CurrentCue);
        Assert.NotNull(transport.GetPosition(cue));
    }

    [Fact]
    public async Task StopCueWithATargetStopsOnlyThatCue()
    {
        _media.Duration = Long;
        var target = Audio("1", ContinueMode.Simultaneous);
        var other = Audio("2");
        var stop = new StopCue { Number = "3", TargetCueNumber = "1" };
        using var transport = Transport(target, other, stop);
        transport.Go();
        await Poll.Until(() => _media.Sessions.Count(session => session.Playing) == 2);

        transport.GoTo(stop);

        await Poll.Until(() => _media.For(target).Finished);
        Assert.True(_media.For(target).Stopped);
        Assert.False(_media.For(other).Stopped);
    }

    [Fact]
    public async Task VolumeCueChangesItsTargetWithoutBecomingCurrent()
    {
        _media.Duration = Long;
        var target = Audio("1");
        using var transport = Transport(target, new VolumeCue { Number = "2", TargetCueNumber = "1", Volume = 0.5 }, Audio("3"));
        transport.Go();
        await Poll.Until(() => _media.Sessions is [{ Playing: true }]);

        transport.GoTo(transport.CueList.Cues[1]);

        await Poll.Until(() => _media.For(target).Volume == 0.5);
        Assert.Equal((target, 2), (transport.CurrentCue, transport.NextCueIndex));
        Assert.False(_media.For(target).Stopped);
    }

    [Fact]
    public async Task GoToCueJumpsToItsTarget()
    {
        var target = Audio("3");
        using var transport = Transport(new GotoCue { Number = "1", TargetCueNumber = "3" }, Audio("2"), target);

        transport.Go();

        await Idle(transport, 3);
        Assert.Equal([target], _media.Sessions.Select(session => session.Cue));
    }
}
