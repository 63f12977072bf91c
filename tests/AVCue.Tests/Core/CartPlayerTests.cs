using AVCue.Core.Cues;
using AVCue.Core.Engine;

namespace AVCue.Tests.Core;

public sealed class CartPlayerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly FakeMediaSource _media = new() { Duration = TimeSpan.FromSeconds(30) };

    [Fact]
    public async Task PlayRunsTheCueUntilItsMediaEnds()
    {
        _media.Duration = TimeSpan.FromMilliseconds(30);
        await using var cart = new CartPlayer(_media);

        var playback = cart.Play(new AudioCue { Number = "1" });

        await playback.Completion.WaitAsync(Timeout);
        var session = Assert.Single(_media.Sessions);
        Assert.True(session.Finished);
        Assert.False(session.Stopped);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(20)]
    public async Task StopEndsTheVoiceThroughTheCuesFadeOut(int fadeMilliseconds)
    {
        await using var cart = new CartPlayer(_media);
        var cue = new AudioCue { Number = "1", FadeOut = TimeSpan.FromMilliseconds(fadeMilliseconds) };
        var playback = cart.Play(cue);
        await Poll.Until(() => _media.Sessions is [{ Playing: true }]);

        cart.Stop(cue);

        await playback.Completion.WaitAsync(Timeout);
        Assert.True(_media.Sessions[0].Stopped);
        Assert.Equal(fadeMilliseconds > 0 ? cue.FadeOut : null, _media.Sessions[0].FadedOut);
    }

    [Fact]
    public async Task AGroupChildThatFailsStopsItsSimultaneousSiblings()
    {
        await using var cart = new CartPlayer(_media);
        var sibling = new AudioCue { Number = "1.1", ContinueMode = ContinueMode.Simultaneous };
        var missing = new AudioCue { Number = "1.2", PreWait = TimeSpan.FromMilliseconds(20) };
        _media.Missing.Add(missing);

        var playback = cart.Play(new GroupCue { Number = "1", Children = [sibling, missing] });

        await playback.Completion.WaitAsync(Timeout);
        Assert.Equal("Media file not found.", playback.Error);
        Assert.True(_media.For(sibling).Finished);
    }

    [Fact]
    public async Task StopAllStopsEveryVoice()
    {
        await using var cart = new CartPlayer(_media);
        CartPlayback[] playbacks = [cart.Play(new AudioCue { Number = "1" }), cart.Play(new AudioCue { Number = "2" })];
        await Poll.Until(() => _media.Sessions.Count(session => session.Playing) == 2);

        cart.StopAll();

        await Task.WhenAll(playbacks.Select(playback => playback.Completion)).WaitAsync(Timeout);
        Assert.All(_media.Sessions, session => Assert.True(session.Stopped));
    }

    [Fact]
    public async Task VolumeCueChangesTheVoiceWithItsNumber()
    {
        await using var cart = new CartPlayer(_media);
        var target = new AudioCue { Number = "A1" };
        var other = new AudioCue { Number = "B1" };
        cart.Play(target);
        cart.Play(other);
        await Poll.Until(() => _media.Sessions.Count(session => session.Playing) == 2);

        await cart.Play(new VolumeCue { TargetCueNumber = " a1 ", Volume = 2 }).Completion.WaitAsync(Timeout);

        Assert.Equal(1, _media.For(target).Volume);
        Assert.Null(_media.For(other).Volume);
    }
}
