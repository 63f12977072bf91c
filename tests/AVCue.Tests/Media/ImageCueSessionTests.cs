/*
 * Drives an image cue session with a hand-moved clock and a fake display that records each opacity
 * it is given. StartAsync primes the session against a start gate on that clock and then starts
 * PlayAsync. Each test then advances time, fades out, panic stops or preempts, and checks the
 * opacities seen and how the play task ends. A panic stop or a fade-out must end play with
 * cancellation, while preemption by the display must end it without an exception.
 */
using System.Collections.Concurrent;
using AVCue.Core.Engine;
using AVCue.Core.Video;
using AVCue.Media.Video;
using AVCue.Tests.Core;

namespace AVCue.Tests.Media;

public sealed class ImageCueSessionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly FakeOutput _output = new();
    private readonly ManualTime _time = new();

    [Fact]
    public async Task FadeInRisesWithTheTimeSinceTheGateReleased()
    {
        var (session, play) = await StartAsync(TimeSpan.FromSeconds(1));

        // With a one-second fade-in, 0, 500 and 1000 ms give opacities of 0, 0.5 and 1.
        foreach (var (at, expected) in new[] { (0, 0f), (500, 0.5f), (1000, 1f) })
        {
            _time.Now = TimeSpan.FromMilliseconds(at).Ticks;
            // Time moves only when the test sets it, so each expected opacity can appear only
            // after its step.
            await Poll.Until(() => _output.Opacities.Contains(expected));
        }

        float[] seen = [.. _output.Opacities];
        // Opacity must never drop during the fade-in, so the recorded sequence must equal its
        // sorted copy.
        Assert.Equal(seen.Order(), seen);
        session.PanicStop();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => play.WaitAsync(Timeout));
    }

    [Fact]
    public async Task FadeOutFallsToZeroAndStops()
    {
        var (session, play) = await StartAsync(TimeSpan.Zero);
        await Poll.Until(() => _output.Opacities.Contains(1f));

        await session.FadeOutAsync(TimeSpan.FromMilliseconds(200), CancellationToken.None).WaitAsync(Timeout);

        // At least one value strictly between 0 and 1 shows that the fade-out ramped down instead
        // of jumping to zero.
        Assert.Contains(_output.Opacities, opacity => opacity is > 0f and < 1f);
        Assert.Equal(0f, _output.Opacities.Last());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => play.WaitAsync(Timeout));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PanicStopEndsPlayAndPreemptionEndsItQuietly(bool preempted)
    {
        var (session, play) = await StartAsync(TimeSpan.Zero);
        // The test waits until the session has set an opacity, so the stop or preemption lands on
        // running playback.
        await Poll.Until(() => !_output.Opacities.IsEmpty);

        if (preempted)
        {
            _output.Preempt();
            await play.WaitAsync(Timeout);
        }
        else
        {
            session.PanicStop();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => play.WaitAsync(Timeout));
        }
    }

    private async Task<(ImageCueSession Session, Task Play)> StartAsync(TimeSpan fadeIn)
    {
        // The session gets a one-pixel frame with four bytes of data, no duration, fit scaling and
        // the given fade-in.
        var session = new ImageCueSession(new VideoFrame(new byte[4], 1, 1, TimeSpan.Zero), [_output],
            duration: null, VideoScalingMode.Fit, fadeIn);
        await session.PrimeAsync(new CueStartGate(1, _time), CancellationToken.None);
        return (session, session.PlayAsync(CancellationToken.None));
    }

    /// <summary>The gate's clock, moved by hand.</summary>
    private sealed class ManualTime : TimeProvider
    {
        public long Now;
        /// <summary>
        /// With a frequency of TicksPerSecond, one timestamp unit equals one TimeSpan tick, so
        /// tests can set Now from TimeSpan.Ticks directly.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        /// <summary>
        /// A volatile read is used because the test thread writes Now while the session reads it.
        /// </summary>
        public override long GetTimestamp() => Volatile.Read(ref Now);
    }

    /// <summary>Stands in for a display: records every opacity the session sets.</summary>
    private sealed class FakeOutput : IVideoOutputSession
    {
        /// <summary>
        /// A concurrent queue is used because the session may set opacity from a thread other than
        /// the test's.
        /// </summary>
        public ConcurrentQueue<float> Opacities { get; } = new();
        public event EventHandler? Preempted;
        public VideoScalingMode ScalingMode { get; set; }
        /// <summary>
        /// The setter stores the value in the backing field and also appends it to Opacities.
        /// </summary>
        public float Opacity { get; set { field = value; Opacities.Enqueue(value); } }
        public void Preempt() => Preempted?.Invoke(this, EventArgs.Empty);
        public void Present(VideoFrame frame) { }
        public void Clear() { }
        public void Dispose() { }
    }
}
