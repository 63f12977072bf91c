using AVCue.Core.Audio;
using AVCue.Core.Cues;

namespace AVCue.Tests.Core;

public sealed class AudioRoutingTests
{
    [Fact]
    public void TryResolveClampsChannelsAndGainAndFallsBackToTheDefaultDevice()
    {
        var route = new AudioRoute { SourceChannelStart = 5, SourceChannelCount = 4, DestinationChannelStart = 1, Gain = 2 };

        Assert.True(AudioRouting.TryResolve(route, 2, 8, "default", 0.5, out var resolved));

        Assert.Equal(new ResolvedAudioRoute("default", 1, 1, 1, 0.5), resolved);
    }

    [Theory]
    [InlineData(0, 2, 2)]
    [InlineData(2, 0, 2)]
    [InlineData(2, 2, 0)]
    public void TryResolveRefusesARouteWithoutChannels(int routeChannels, int sourceChannels, int destinationChannels) =>
        Assert.False(AudioRouting.TryResolve(
            new AudioRoute { SourceChannelCount = routeChannels }, sourceChannels, destinationChannels, "default", 1, out _));

    [Fact]
    public void DefaultRouteTakesTheCommonChannelsAndSilencesABadGain() =>
        Assert.Equal(new ResolvedAudioRoute("out", 0, 2, 0, 0), AudioRouting.Default(6, 2, "out", double.NaN));

    [Fact]
    public void GainRampStepsToItsTargetAndHolds()
    {
        var ramp = new GainRamp();

        ramp.RampTo(1, sampleRate: 4, seconds: 1);
        Assert.Equal([0.25f, 0.5f, 0.75f, 1f, 1f], Enumerable.Range(0, 5).Select(_ => ramp.Next()));

        ramp.RampTo(0, sampleRate: 4, seconds: 0.5);
        Assert.Equal([0.5f, 0f, 0f], Enumerable.Range(0, 3).Select(_ => ramp.Next()));
    }

    [Theory]
    [InlineData(3f, 1f)]
    [InlineData(float.NaN, 0f)]
    public void GainRampClampsAndJumpsWithoutTime(float gain, float expected)
    {
        var ramp = new GainRamp();

        ramp.RampTo(gain, 48000, 0);

        Assert.Equal((expected, expected, 0f), (ramp.Current, ramp.Target, ramp.StepPerFrame));
    }
}
